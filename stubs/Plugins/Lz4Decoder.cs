// Stand-in for the vendor LZ4 decoder (Compression.Lz4Decoder): decodes an LZ4 frame stream with K4os.Compression.LZ4.Streams.
using System.IO;
using K4os.Compression.LZ4.Streams;

namespace Compression
{
	public static class Lz4Decoder
	{
		public static byte[] Decode(Stream input)
		{
			using (Stream decoder = LZ4Stream.Decode(input))
			using (MemoryStream output = new MemoryStream())
			{
				decoder.CopyTo(output);
				return output.ToArray();
			}
		}
	}
}
