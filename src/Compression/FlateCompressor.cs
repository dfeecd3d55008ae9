/*
 * Runs a byte array through a ZlibOutputStream over a MemoryStream, with a preset dictionary built
 * from the given text, and returns the bytes written.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using I7pa6sNGPNfrupXRv8;
using JUHFuIGoRE8AtSPFyo;

namespace Compression
{
	internal class FlateCompressor
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static byte[] Compress(byte[] data, string dictionaryText)
		{
			MemoryStream memoryStream = new MemoryStream();
			try
			{
				ZlibOutputStream zlibStream = new ZlibOutputStream(memoryStream);
				zlibStream.yDRK5S6cv8(5);
				PresetDictionary dictionary = new PresetDictionary(dictionaryText);
				zlibStream.xbrKmPSYDJ(dictionary);
				zlibStream.Write(data, 0, data.Length);
				zlibStream.Finish();
				zlibStream.Close();
			}
			catch (Exception)
			{
				// On failure the buffer is closed and the original exception is rethrown
				// unchanged.
				memoryStream.Close();
				throw;
			}
			// A MemoryStream still returns its contents from ToArray after being closed.
			return memoryStream.ToArray();
		}
	}
}
