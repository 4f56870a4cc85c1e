// Stand-in for UnityEngine's Object, TextAsset and MonoBehaviour: just enough for scene registration and text assets.
namespace UnityEngine
{
	public class Object
	{
		public static void Destroy(Object obj)
		{
			// Unity defers this to the end of the frame; here the behaviour simply leaves the loop at once.
			if (obj is MonoBehaviour behaviour)
			{
				PlayerLoop.Unregister(behaviour);
			}
		}
	}

	public class TextAsset : Object
	{
		public TextAsset(string text)
		{
			this.text = text;
		}

		public string text { get; }
	}

	public class MonoBehaviour : Object
	{
		public MonoBehaviour()
		{
			PlayerLoop.Register(this);
		}
	}
}
