// Stand-in for the vendor localization library (Zenmetor.Localization): a lookup table filled from an optional "locale" resource.
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Zenmetor.Localization
{
	public static class Strings
	{
		internal static readonly Dictionary<string, string> Table = new Dictionary<string, string>();

		public static string GetParticularString(string context, string text)
		{
			return Translate(text);
		}

		public static string GetString(string text)
		{
			return Translate(text);
		}

		private static string Translate(string text)
		{
			string translation;
			if (text != null && Table.TryGetValue(text, out translation))
			{
				return translation;
			}
			return text;
		}
	}

	public class Locales
	{
		// Lines are "source=translation", split at the first '='; "\n" and "\\" in either side are unescaped.
		public void ReloadLocales()
		{
			Strings.Table.Clear();
			TextAsset asset = Resources.Load("locale") as TextAsset;
			if (asset == null || asset.text == null)
			{
				return;
			}
			using (StringReader reader = new StringReader(asset.text))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					int split = line.IndexOf('=');
					if (split <= 0)
					{
						continue;
					}
					Strings.Table[Unescape(line.Substring(0, split))] = Unescape(line.Substring(split + 1));
				}
			}
		}

		private static string Unescape(string text)
		{
			if (text.IndexOf('\\') < 0)
			{
				return text;
			}
			StringBuilder result = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (c == '\\' && i + 1 < text.Length && (text[i + 1] == 'n' || text[i + 1] == '\\'))
				{
					i++;
					result.Append(text[i] == 'n' ? '\n' : '\\');
				}
				else
				{
					result.Append(c);
				}
			}
			return result.ToString();
		}
	}
}
