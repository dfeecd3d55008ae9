using System.Text;

namespace JUHFuIGoRE8AtSPFyo
{
	/// <summary>
	/// The bytes of a zlib preset dictionary, taken from its text.
	/// </summary>
	internal class PresetDictionary
	{
		public readonly byte[] Bytes;

		public PresetDictionary(string text)
		{
			Bytes = Encoding.UTF8.GetBytes(text);
		}
	}
}
