using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using HexEncoding;

namespace VELSAFEN.Web.Scraper.PDF
{
	/// <summary>
	/// Reads PDF tokens: the operators of a page content stream, and the objects PdfDocument reads.
	/// </summary>
	public static class PDFContentReader
	{
		internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		private static readonly byte[] EndImage = Latin1.GetBytes("EI");

		/// <summary>
		/// Reads the operators of a content stream, each with the operands written before it.
		/// </summary>
		/// <param name="content">The (already decoded) content stream.</param>
		/// <param name="encodingName">The encoding of string operands, a name Encoding.GetEncoding knows.</param>
		/// <param name="operators">When not null, only these operators are returned; the others are read and dropped.</param>
		/// <param name="decodeStrings">When false, strings are read as ISO-8859-1 instead of encodingName.</param>
		public static IEnumerable<PDFOperator> ParseContent(byte[] content, string encodingName, ICollection<string> operators, bool decodeStrings)
		{
			Encoding encoding = decodeStrings ? Encoding.GetEncoding(encodingName) : Latin1;
			List<object> operands = new List<object>();
			int pos = 0;
			object token;
			while ((token = ReadToken(content, ref pos, encoding)) != null)
			{
				PdfWord word = token as PdfWord;
				if (word == null || word.IsName)
				{
					operands.Add(token);
					continue;
				}
				if (word.Text == "]" || word.Text == ">>")
				{
					throw new PDFParseException("Unbalanced " + word.Text + " in a content stream");
				}
				if (word.Text == "ID")
				{
					// Inline image data is binary: it runs from one byte after ID up to EI between white space.
					pos++;
					while (pos < content.Length && !(HexConverter.MatchesAtOffset(content, EndImage, pos) && IsSpace(content[pos - 1]) && (pos + 2 == content.Length || IsSpace(content[pos + 2]))))
					{
						pos++;
					}
				}
				if (operators == null || operators.Contains(word.Text))
				{
					yield return new PDFOperator(word.Text, operands.ToArray());
				}
				operands.Clear();
			}
		}

		/// <summary>
		/// Reads the token at pos: a double, a string, a PdfWord (name, keyword or operator), a List
		/// for an array, a Dictionary for a dictionary, or null at the end of the data. "n g R" in
		/// an array or dictionary becomes a PdfReference.
		/// </summary>
		internal static object ReadToken(byte[] data, ref int pos, Encoding encoding)
		{
			SkipSpace(data, ref pos);
			if (pos >= data.Length)
			{
				return null;
			}
			byte c = data[pos];
			bool doubled = pos + 1 < data.Length && data[pos + 1] == c;
			switch (c)
			{
				case (byte)'(':
					return ReadLiteral(data, ref pos, encoding);
				case (byte)'<':
					if (doubled)
					{
						pos += 2;
						return ToDictionary(ReadItems(data, ref pos, encoding, ">>"));
					}
					return ReadHex(data, ref pos, encoding);
				case (byte)'>':
					if (!doubled)
					{
						throw new PDFParseException("Unexpected > at offset " + pos);
					}
					pos += 2;
					return new PdfWord(">>", false);
				case (byte)'[':
					pos++;
					return ReadItems(data, ref pos, encoding, "]");
				case (byte)']':
				case (byte)'{':
				case (byte)'}':
					pos++;
					return new PdfWord(((char)c).ToString(), false);
				case (byte)')':
					throw new PDFParseException("Unexpected ) at offset " + pos);
			}
			bool isName = c == '/';
			if (isName)
			{
				pos++;
			}
			StringBuilder text = new StringBuilder();
			for (; pos < data.Length && !IsSpace(data[pos]) && "()<>[]{}/%".IndexOf((char)data[pos]) < 0; pos++)
			{
				// In a name #xx stands for the byte with hex code xx.
				if (isName && data[pos] == '#' && pos + 2 < data.Length)
				{
					text.Append((char)(HexConverter.HexValue(data[pos + 1]) * 16 + HexConverter.HexValue(data[pos + 2])));
					pos += 2;
				}
				else
				{
					text.Append((char)data[pos]);
				}
			}
			double number;
			if (!isName && "+-.0123456789".IndexOf((char)c) >= 0 && double.TryParse(text.ToString(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
			{
				return number;
			}
			return new PdfWord(text.ToString(), isName);
		}

		/// <summary>Skips white space and comments.</summary>
		internal static void SkipSpace(byte[] data, ref int pos)
		{
			while (pos < data.Length && (IsSpace(data[pos]) || data[pos] == '%'))
			{
				if (data[pos] == '%')
				{
					while (pos < data.Length && data[pos] != '\n' && data[pos] != '\r')
					{
						pos++;
					}
				}
				else
				{
					pos++;
				}
			}
		}

		private static bool IsSpace(byte c)
		{
			return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32;
		}

		// Reads the items of an array or dictionary up to its closing token.
		private static List<object> ReadItems(byte[] data, ref int pos, Encoding encoding, string close)
		{
			List<object> items = new List<object>();
			while (true)
			{
				object item = ReadToken(data, ref pos, encoding);
				if (item == null)
				{
					throw new PDFParseException("Unterminated " + (close == "]" ? "array" : "dictionary"));
				}
				PdfWord word = item as PdfWord;
				if (word != null && !word.IsName)
				{
					if (word.Text == close)
					{
						return items;
					}
					if (word.Text == "]" || word.Text == ">>")
					{
						throw new PDFParseException("Unbalanced " + word.Text + " at offset " + pos);
					}
					int count = items.Count;
					if (word.Text == "R" && count >= 2 && items[count - 2] is double && items[count - 1] is double)
					{
						items[count - 2] = new PdfReference((int)(double)items[count - 2]);
						items.RemoveAt(count - 1);
						continue;
					}
				}
				items.Add(item);
			}
		}

		private static Dictionary<string, object> ToDictionary(List<object> items)
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			for (int i = 0; i < items.Count; i += 2)
			{
				PdfWord key = items[i] as PdfWord;
				if (key == null || !key.IsName || i + 1 == items.Count)
				{
					throw new PDFParseException("A dictionary key is not a name or has no value");
				}
				dictionary[key.Text] = items[i + 1];
			}
			return dictionary;
		}

		// Reads (...) with its escapes; balanced parentheses inside need no backslash.
		private static string ReadLiteral(byte[] data, ref int pos, Encoding encoding)
		{
			MemoryStream bytes = new MemoryStream();
			int depth = 0;
			pos++;
			while (true)
			{
				if (pos >= data.Length)
				{
					throw new PDFParseException("Unterminated literal string");
				}
				byte c = data[pos++];
				if (c == '(')
				{
					depth++;
				}
				else if (c == ')' && depth-- == 0)
				{
					break;
				}
				else if (c == '\\' && pos < data.Length)
				{
					c = data[pos++];
					int index = "nrtbf".IndexOf((char)c);
					if (index >= 0)
					{
						c = (byte)"\n\r\t\b\f"[index];
					}
					else if (c >= '0' && c <= '7')
					{
						// Up to three octal digits: \101 is 'A'.
						int value = c - '0';
						for (int n = 1; n < 3 && pos < data.Length && data[pos] >= '0' && data[pos] <= '7'; n++)
						{
							value = value * 8 + data[pos++] - '0';
						}
						c = (byte)value;
					}
					else if (c == '\r' || c == '\n')
					{
						// A backslash at the end of a line continues the string on the next one.
						if (c == '\r' && pos < data.Length && data[pos] == '\n')
						{
							pos++;
						}
						continue;
					}
					// Any other escaped byte, ( ) and \ among them, stands for itself.
				}
				bytes.WriteByte(c);
			}
			return encoding.GetString(bytes.ToArray());
		}

		// Reads <...>; white space inside is ignored and the digits go to HexConverter.HexToBytes.
		private static string ReadHex(byte[] data, ref int pos, Encoding encoding)
		{
			int end = Array.IndexOf(data, (byte)'>', pos);
			if (end < 0)
			{
				throw new PDFParseException("Unterminated hex string");
			}
			StringBuilder hex = new StringBuilder();
			for (int i = pos + 1; i < end; i++)
			{
				if (!IsSpace(data[i]))
				{
					hex.Append((char)data[i]);
				}
			}
			pos = end + 1;
			return encoding.GetString(HexConverter.HexToBytes(hex.ToString()));
		}
	}

	/// <summary>A bare word: a name such as /Type (IsName, Text without the slash), or a keyword or operator such as obj, R or Tj.</summary>
	internal sealed class PdfWord
	{
		public readonly string Text;

		public readonly bool IsName;

		public PdfWord(string text, bool isName)
		{
			Text = text;
			IsName = isName;
		}

		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>A reference "n g R" to indirect object n.</summary>
	internal sealed class PdfReference
	{
		public readonly int Number;

		public PdfReference(int number)
		{
			Number = number;
		}
	}
}
