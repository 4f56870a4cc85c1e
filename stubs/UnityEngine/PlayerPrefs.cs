// Stand-in for UnityEngine's PlayerPrefs: in-memory values saved to PlayerPrefs.json in Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		// On-disk shape: one map per kind, so each value keeps its kind across a save.
		sealed class Store
		{
			public Dictionary<string, int> ints { get; set; }
			public Dictionary<string, float> floats { get; set; }
			public Dictionary<string, string> strings { get; set; }
		}

		const string FileName = "PlayerPrefs.json";

		static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
		{
			WriteIndented = true,
			NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
		};

		static readonly object gate = new object();
		// Values are boxed int, float or string.
		static readonly Dictionary<string, object> values = new Dictionary<string, object>();
		static string loadedFrom;

		public static bool HasKey(string key)
		{
			lock (gate)
			{
				return Current().ContainsKey(key);
			}
		}

		public static int GetInt(string key)
		{
			return GetInt(key, 0);
		}

		public static int GetInt(string key, int defaultValue)
		{
			lock (gate)
			{
				return Current().TryGetValue(key, out object value) && value is int i ? i : defaultValue;
			}
		}

		public static float GetFloat(string key)
		{
			return GetFloat(key, 0f);
		}

		public static float GetFloat(string key, float defaultValue)
		{
			lock (gate)
			{
				return Current().TryGetValue(key, out object value) && value is float f ? f : defaultValue;
			}
		}

		public static string GetString(string key)
		{
			return GetString(key, "");
		}

		public static string GetString(string key, string defaultValue)
		{
			lock (gate)
			{
				return Current().TryGetValue(key, out object value) && value is string s ? s : defaultValue;
			}
		}

		public static void SetInt(string key, int value)
		{
			Set(key, value);
		}

		public static void SetFloat(string key, float value)
		{
			Set(key, value);
		}

		public static void SetString(string key, string value)
		{
			Set(key, value ?? "");
		}

		public static void DeleteKey(string key)
		{
			lock (gate)
			{
				Current().Remove(key);
			}
		}

		public static void DeleteAll()
		{
			lock (gate)
			{
				Current().Clear();
			}
		}

		public static void Save()
		{
			lock (gate)
			{
				Current();
				Store store = new Store
				{
					ints = new Dictionary<string, int>(),
					floats = new Dictionary<string, float>(),
					strings = new Dictionary<string, string>()
				};
				foreach (KeyValuePair<string, object> pair in values)
				{
					switch (pair.Value)
					{
						case int i:
							store.ints[pair.Key] = i;
							break;
						case float f:
							store.floats[pair.Key] = f;
							break;
						case string s:
							store.strings[pair.Key] = s;
							break;
					}
				}
				// Write a temporary file first so a crash never leaves a half-written file.
				string path = Path.Combine(loadedFrom, FileName);
				string temporary = path + ".tmp";
				File.WriteAllText(temporary, JsonSerializer.Serialize(store, jsonOptions));
				File.Move(temporary, path, true);
			}
		}

		static void Set(string key, object value)
		{
			lock (gate)
			{
				Current()[key] = value;
			}
		}

		// Loads the file on first use and again whenever persistentDataPath has changed; unsaved values are dropped then.
		static Dictionary<string, object> Current()
		{
			string folder = Application.persistentDataPath;
			if (folder == loadedFrom)
			{
				return values;
			}
			values.Clear();
			loadedFrom = folder;
			string path = Path.Combine(folder, FileName);
			if (!File.Exists(path))
			{
				return values;
			}
			Store store;
			try
			{
				store = JsonSerializer.Deserialize<Store>(File.ReadAllText(path), jsonOptions);
			}
			catch (JsonException e)
			{
				Debug.LogWarning("PlayerPrefs: ignoring unreadable " + path + ": " + e.Message);
				return values;
			}
			if (store == null)
			{
				return values;
			}
			Copy(store.ints);
			Copy(store.floats);
			Copy(store.strings);
			return values;
		}

		static void Copy<T>(Dictionary<string, T> source)
		{
			if (source == null)
			{
				return;
			}
			foreach (KeyValuePair<string, T> pair in source)
			{
				if (pair.Value != null)
				{
					values[pair.Key] = pair.Value;
				}
			}
		}
	}
}
