using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using JUHFuIGoRE8AtSPFyo;

namespace I7pa6sNGPNfrupXRv8
{
	/// <summary>
	/// A zlib stream (RFC 1950): SharpZipLib's Deflater writes the header, with FDICT and the
	/// dictionary's Adler-32 once a preset dictionary is set, the deflate data and the trailer.
	/// </summary>
	internal class ZlibOutputStream : DeflaterOutputStream
	{
		public ZlibOutputStream(Stream output) : base(output, new Deflater())
		{
		}

		/// <summary>Sets the compression level, 0 to 9.</summary>
		public void yDRK5S6cv8(int level)
		{
			deflater_.SetLevel(level);
		}

		/// <summary>Sets the preset dictionary; must come before the first Write.</summary>
		public void xbrKmPSYDJ(PresetDictionary dictionary)
		{
			deflater_.SetDictionary(dictionary.Bytes);
		}
	}
}
