/*
 * Converts between hex text and bytes, and works on raw ASCII byte arrays: HexToBytes pairs
 * characters through HexValue, and ParseDecimal delegates to ParseDecimalRange.
 */
using VELSAFEN.Web.Scraper.PDF;
using JUHFuIGoRE8AtSPFyo;
using System.Runtime.CompilerServices;

namespace HexEncoding
{
	internal static class HexConverter
	{
		/// <summary>
		/// Values 0–9 map to ASCII '0'–'9' and larger ones to uppercase letters, e.g. 11 + 55 = 66,
		/// 'B'.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static byte ToHexDigit(int value)
		{
			if (value <= 9)
			{
				return (byte)(value + 48);
			}
			return (byte)(value + 55);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static byte[] HexToBytes(string hex)
		{
			if ((hex.Length & 1) != 0)
			{
				// Odd-length input gets a string appended so the characters can be read in pairs.
				hex += StringTable.StringLookup.I2bUn9i30u(19686);
			}
			byte[] array = new byte[hex.Length / 2];
			int num = 0;
			int num2 = 0;
			while (num < array.Length)
			{
				// num2 takes the high nibble, ++num2 the low one, and num2++ moves to the next
				// pair; "4F" gives 4*16+15 = 79.
				array[num] = (byte)(HexValue((int)hex[num2]) * 16 + HexValue((int)hex[++num2]));
				num++;
				num2++;
			}
			return array;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static int HexValue(int character)
		{
			// Accepts '0'–'9', 'A'–'F' and 'a'–'f'; any other code throws with the character in
			// the message.
			if (48 <= character && character <= 57)
			{
				return character - 48;
			}
			if (65 <= character && character <= 70)
			{
				return character - 55;
			}
			if (97 <= character && character <= 102)
			{
				return character - 87;
			}
			throw new PDFParseException(string.Concat(new object[]
			{
				StringTable.StringLookup.I2bUn9i30u(45616),
				character,
				StringTable.StringLookup.I2bUn9i30u(6106)
			}));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool MatchesAtOffset(byte[] data, byte[] pattern, int offset = 0)
		{
			// A pattern that would run past the end of data returns false instead of indexing out
			// of range.
			if (data.Length < pattern.Length + offset)
			{
				return false;
			}
			for (int j = pattern.Length - 1; j >= 0; j--)
			{
				if (data[j + offset] != pattern[j])
				{
					return false;
				}
			}
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static int ParseDecimal(byte[] data, int start = 0)
		{
			return ParseDecimalRange(data, data.Length, start);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static int ParseDecimalRange(byte[] data, int end, int start)
		{
			int num = 0;
			// Reads data[start..end) as ASCII digits, e.g. '4','2' gives 4, then 4*10+2 = 42; an
			// empty range returns 0.
			while (start < end)
			{
				num = num * 10 + (int)(data[start] - 48);
				start++;
			}
			return num;
		}
	}
}
