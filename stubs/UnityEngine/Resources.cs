// Stand-in for UnityEngine's Resources: loads text files from the Resources folder next to the program.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	public static class Resources
	{
		// "settings" finds Resources/settings.json; "Data/settings" looks in Resources/Data.
		public static Object Load(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return null;
			}
			string root = Path.Combine(AppContext.BaseDirectory, "Resources");
			string exact = Path.Combine(root, path);
			if (File.Exists(exact))
			{
				return new TextAsset(File.ReadAllText(exact));
			}
			string folder = Path.GetDirectoryName(exact);
			string name = Path.GetFileName(exact);
			if (!Directory.Exists(folder))
			{
				return null;
			}
			// Sorted so the choice is stable when several extensions exist.
			string file = Directory.EnumerateFiles(folder)
				.Where(f => Path.GetFileNameWithoutExtension(f) == name)
				.OrderBy(f => f, StringComparer.Ordinal)
				.FirstOrDefault();
			return file == null ? null : new TextAsset(File.ReadAllText(file));
		}
	}
}
