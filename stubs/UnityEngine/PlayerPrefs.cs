// Stand-in for UnityEngine's PlayerPrefs: in-memory values saved to PlayerPrefs.json in Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		// On-disk shape: one map per kind, so each value keeps its kind across a save.
		sealed class Store
		{
			public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
			public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
			public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
		}

		const string FileName = "PlayerPrefs.json";

		static Store store;
		static string loadedFrom;

		public static bool HasKey(string key)
		{
			Store s = Current();
			return s.ints.ContainsKey(key) || s.floats.ContainsKey(key) || s.strings.ContainsKey(key);
		}

		public static int GetInt(string key)
		{
			return GetInt(key, 0);
		}

		public static int GetInt(string key, int defaultValue)
		{
			int value;
			return Current().ints.TryGetValue(key, out value) ? value : defaultValue;
		}

		public static float GetFloat(string key)
		{
			return GetFloat(key, 0f);
		}

		public static float GetFloat(string key, float defaultValue)
		{
			float value;
			return Current().floats.TryGetValue(key, out value) ? value : defaultValue;
		}

		public static string GetString(string key)
		{
			return GetString(key, "");
		}

		public static string GetString(string key, string defaultValue)
		{
			string value;
			return Current().strings.TryGetValue(key, out value) ? value : defaultValue;
		}

		public static void SetInt(string key, int value)
		{
			Remove(key);
			store.ints[key] = value;
		}

		public static void SetFloat(string key, float value)
		{
			Remove(key);
			store.floats[key] = value;
		}

		public static void SetString(string key, string value)
		{
			Remove(key);
			store.strings[key] = value ?? "";
		}

		public static void Save()
		{
			File.WriteAllText(Path.Combine(loadedFrom, FileName), JsonSerializer.Serialize(Current()));
		}

		// A key holds one kind of value at a time.
		static void Remove(string key)
		{
			Store s = Current();
			s.ints.Remove(key);
			s.floats.Remove(key);
			s.strings.Remove(key);
		}

		// Loads the file on first use and again whenever persistentDataPath has changed; unsaved values are dropped then.
		static Store Current()
		{
			string folder = Application.persistentDataPath;
			if (folder != loadedFrom)
			{
				loadedFrom = folder;
				string path = Path.Combine(folder, FileName);
				store = File.Exists(path) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(path)) : new Store();
			}
			return store;
		}
	}
}
