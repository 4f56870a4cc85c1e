// Stand-in for the vendor storage helper (Zenmetor.StorageManager): reads a file from this machine's disk.
using System.IO;

namespace Zenmetor
{
	public static class StorageManager
	{
		public static byte[] ReadFromLocation(string path)
		{
			return File.ReadAllBytes(path);
		}
	}
}
