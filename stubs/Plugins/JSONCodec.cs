// Stand-in for the vendor JSON codec (Zenmetor.JSON): hands on to Newtonsoft.Json with one shared set of settings.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zenmetor.JSON
{
	public static class JSONCodec
	{
		private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
		{
			TypeNameHandling = TypeNameHandling.Auto,
			Converters = { new StringEnumConverter() }
		};

		public static T Decode<T>(string json)
		{
			return JsonConvert.DeserializeObject<T>(json, Settings);
		}

		public static string Encode(object obj)
		{
			return JsonConvert.SerializeObject(obj, Settings);
		}
	}
}
