using System;
using System.Collections.Generic;
using System.IO;
using HexEncoding;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace VELSAFEN.Web.Scraper.PDF
{
	/// <summary>
	/// Reads the page contents of a PDF file: the xref table and trailer found through startxref
	/// (or a scan for "n g obj" when they are missing or wrong), then Root, the page tree and each
	/// page's content streams, FlateDecode ones inflated.
	/// </summary>
	public class PdfDocument
	{
		private readonly byte[] data;

		private readonly Dictionary<int, int> offsets = new Dictionary<int, int>();

		private readonly Dictionary<string, object> trailer = new Dictionary<string, object>();

		private readonly List<byte[]> pages = new List<byte[]>();

		// Page tree nodes already read, so a loop in Kids cannot run forever.
		private readonly HashSet<int> visited = new HashSet<int>();

		public PdfDocument(byte[] data)
		{
			this.data = data;
		}

		public void Parse()
		{
			offsets.Clear();
			trailer.Clear();
			pages.Clear();
			visited.Clear();
			if (data == null || !Matches("%PDF-", 0))
			{
				throw new PDFParseException("Not a PDF file: the %PDF- header is missing");
			}
			bool xrefRead;
			try
			{
				xrefRead = ReadXref();
			}
			catch (PDFParseException)
			{
				xrefRead = false;
			}
			if (!xrefRead)
			{
				ScanObjects();
			}
			Dictionary<string, object> root = Resolve(Get(trailer, "Root")) as Dictionary<string, object>;
			if (root == null)
			{
				throw new PDFParseException("The document catalog (Root) is missing");
			}
			Dictionary<string, object> tree = Resolve(Get(root, "Pages")) as Dictionary<string, object>;
			if (tree == null)
			{
				throw new PDFParseException("The page tree (Pages) is missing");
			}
			AddPages(tree);
		}

		/// <summary>The content of each page in page order, decoded; the streams of one page are joined.</summary>
		public IList<byte[]> GetPageContents()
		{
			return pages.AsReadOnly();
		}

		// Reads the xref sections from startxref back through /Prev; false when a section is
		// missing or an offset does not point at its object.
		private bool ReadXref()
		{
			int pos = LastIndexOf("startxref");
			if (pos < 0)
			{
				return false;
			}
			pos += 9;
			int section = ReadInt(ref pos);
			HashSet<int> seen = new HashSet<int>();
			while (section >= 0 && seen.Add(section))
			{
				pos = section;
				if (!Matches("xref", pos))
				{
					return false;
				}
				pos += 4;
				PDFContentReader.SkipSpace(data, ref pos);
				while (!Matches("trailer", pos))
				{
					int first = ReadInt(ref pos);
					int count = ReadInt(ref pos);
					if (first < 0 || count < 0)
					{
						return false;
					}
					for (int i = 0; i < count; i++)
					{
						int offset = ReadInt(ref pos);
						int generation = ReadInt(ref pos);
						PDFContentReader.SkipSpace(data, ref pos);
						if (offset < 0 || generation < 0 || pos >= data.Length)
						{
							return false;
						}
						// Newer sections come first, so an object's first entry is its latest.
						if (data[pos++] == 'n' && !offsets.ContainsKey(first + i))
						{
							offsets[first + i] = offset;
						}
					}
					PDFContentReader.SkipSpace(data, ref pos);
				}
				pos += 7;
				Dictionary<string, object> dictionary = PDFContentReader.ReadToken(data, ref pos, PDFContentReader.Latin1) as Dictionary<string, object>;
				if (dictionary == null)
				{
					return false;
				}
				AddToTrailer(dictionary);
				section = ToInt(Get(dictionary, "Prev"));
			}
			foreach (KeyValuePair<int, int> entry in offsets)
			{
				int at = entry.Value;
				if (ReadObjectHeader(ref at) != entry.Key)
				{
					return false;
				}
			}
			return trailer.ContainsKey("Root");
		}

		// Finds every "n g obj" in the file, a later copy of an object winning as in an updated
		// file; the trailer is the last one, or else Root is the object of /Type /Catalog.
		private void ScanObjects()
		{
			offsets.Clear();
			for (int i = 0; i < data.Length; i++)
			{
				int pos = i;
				if (data[i] >= '0' && data[i] <= '9' && (i == 0 || data[i - 1] < '0' || data[i - 1] > '9'))
				{
					int number = ReadObjectHeader(ref pos);
					if (number >= 0)
					{
						offsets[number] = i;
					}
				}
			}
			int at = LastIndexOf("trailer");
			if (!trailer.ContainsKey("Root") && at >= 0)
			{
				at += 7;
				AddToTrailer(PDFContentReader.ReadToken(data, ref at, PDFContentReader.Latin1) as Dictionary<string, object>);
			}
			foreach (int number in offsets.Keys)
			{
				if (trailer.ContainsKey("Root"))
				{
					break;
				}
				try
				{
					if (IsWord(Get(Resolve(new PdfReference(number)) as Dictionary<string, object>, "Type"), "Catalog"))
					{
						trailer["Root"] = new PdfReference(number);
					}
				}
				catch (PDFParseException)
				{
					// An unreadable object elsewhere does not matter here.
				}
			}
		}

		// Walks the page tree in order: a node with Kids lists pages or more nodes, any other is a page.
		private void AddPages(Dictionary<string, object> node)
		{
			List<object> kids = Resolve(Get(node, "Kids")) as List<object>;
			if (kids == null)
			{
				pages.Add(ReadContents(Get(node, "Contents")));
				return;
			}
			foreach (object kid in kids)
			{
				PdfReference reference = kid as PdfReference;
				if (reference != null && !visited.Add(reference.Number))
				{
					throw new PDFParseException("The page tree loops through object " + reference.Number);
				}
				Dictionary<string, object> child = Resolve(kid) as Dictionary<string, object>;
				if (child == null)
				{
					throw new PDFParseException("A page tree entry is not a dictionary");
				}
				AddPages(child);
			}
		}

		// Gives a page's content stream, or its streams joined in order with a line break between.
		private byte[] ReadContents(object contents)
		{
			object value;
			byte[] stream = StreamOf(contents, out value);
			if (stream != null)
			{
				return stream;
			}
			if (value == null)
			{
				return new byte[0];
			}
			List<object> parts = value as List<object>;
			if (parts == null)
			{
				throw new PDFParseException("Page contents are neither a stream nor an array");
			}
			MemoryStream joined = new MemoryStream();
			foreach (object part in parts)
			{
				stream = StreamOf(part, out value);
				if (stream == null)
				{
					throw new PDFParseException("A page contents entry is not a stream");
				}
				if (joined.Length > 0)
				{
					joined.WriteByte((byte)'\n');
				}
				joined.Write(stream, 0, stream.Length);
			}
			return joined.ToArray();
		}

		// Reads the object a reference points to: gives its decoded stream, or null and its value.
		private byte[] StreamOf(object reference, out object value)
		{
			value = reference;
			PdfReference target = reference as PdfReference;
			if (target == null)
			{
				return null;
			}
			int pos;
			value = ReadObject(target.Number, out pos);
			Dictionary<string, object> dictionary = value as Dictionary<string, object>;
			if (dictionary == null || !IsWord(PDFContentReader.ReadToken(data, ref pos, PDFContentReader.Latin1), "stream"))
			{
				return null;
			}
			// The data starts after the end of line that follows the stream keyword.
			if (pos < data.Length && data[pos] == '\r')
			{
				pos++;
			}
			if (pos < data.Length && data[pos] == '\n')
			{
				pos++;
			}
			int length = ToInt(Resolve(Get(dictionary, "Length")));
			if (length < 0 || length > data.Length - pos)
			{
				throw new PDFParseException("Object " + target.Number + " has a bad stream /Length");
			}
			int end = pos + length;
			PDFContentReader.SkipSpace(data, ref end);
			if (!Matches("endstream", end))
			{
				throw new PDFParseException("Object " + target.Number + " has a bad stream /Length: endstream does not follow");
			}
			byte[] stream = new byte[length];
			Array.Copy(data, pos, stream, 0, length);
			object filter = Get(dictionary, "Filter");
			List<object> filters = filter as List<object> ?? new List<object> { filter };
			foreach (object name in filters)
			{
				if (name == null)
				{
					continue;
				}
				if (!IsWord(name, "FlateDecode"))
				{
					throw new PDFParseException("Object " + target.Number + " has the unsupported filter " + name);
				}
				try
				{
					MemoryStream output = new MemoryStream();
					using (InflaterInputStream input = new InflaterInputStream(new MemoryStream(stream)))
					{
						input.CopyTo(output);
					}
					stream = output.ToArray();
				}
				catch (Exception ex)
				{
					throw new PDFParseException("Object " + target.Number + " has a bad FlateDecode stream", ex);
				}
			}
			return stream;
		}

		private object Resolve(object value)
		{
			PdfReference reference = value as PdfReference;
			int end;
			return reference == null ? value : ReadObject(reference.Number, out end);
		}

		// Reads object number's value; end is set after it. A missing object is null, as in PDF.
		private object ReadObject(int number, out int end)
		{
			int offset;
			end = 0;
			if (!offsets.TryGetValue(number, out offset))
			{
				return null;
			}
			end = offset;
			if (ReadObjectHeader(ref end) != number)
			{
				throw new PDFParseException("Object " + number + " is not at offset " + offset);
			}
			object value = PDFContentReader.ReadToken(data, ref end, PDFContentReader.Latin1);
			if (value == null || IsWord(value, "endobj"))
			{
				throw new PDFParseException("Object " + number + " is empty or cut off");
			}
			return value;
		}

		// Reads "n g obj" at pos and gives n, or -1 when something else is there.
		private int ReadObjectHeader(ref int pos)
		{
			int number = ReadInt(ref pos);
			int generation = ReadInt(ref pos);
			PDFContentReader.SkipSpace(data, ref pos);
			if (number < 0 || generation < 0 || !Matches("obj", pos))
			{
				return -1;
			}
			pos += 3;
			return number;
		}

		// Reads an unsigned integer after white space, or gives -1 when there is none.
		private int ReadInt(ref int pos)
		{
			PDFContentReader.SkipSpace(data, ref pos);
			int start = pos;
			while (pos < data.Length && data[pos] >= '0' && data[pos] <= '9')
			{
				pos++;
			}
			int value = HexConverter.ParseDecimalRange(data, pos, start);
			return pos == start || pos - start > 10 || value < 0 ? -1 : value;
		}

		private void AddToTrailer(Dictionary<string, object> dictionary)
		{
			if (dictionary == null)
			{
				return;
			}
			foreach (KeyValuePair<string, object> entry in dictionary)
			{
				if (!trailer.ContainsKey(entry.Key))
				{
					trailer[entry.Key] = entry.Value;
				}
			}
		}

		private bool Matches(string keyword, int pos)
		{
			return HexConverter.MatchesAtOffset(data, PDFContentReader.Latin1.GetBytes(keyword), pos);
		}

		private int LastIndexOf(string keyword)
		{
			byte[] pattern = PDFContentReader.Latin1.GetBytes(keyword);
			for (int i = data.Length - pattern.Length; i >= 0; i--)
			{
				if (HexConverter.MatchesAtOffset(data, pattern, i))
				{
					return i;
				}
			}
			return -1;
		}

		private static object Get(Dictionary<string, object> dictionary, string key)
		{
			object value;
			return dictionary != null && dictionary.TryGetValue(key, out value) ? value : null;
		}

		private static int ToInt(object value)
		{
			return value is double ? (int)(double)value : -1;
		}

		private static bool IsWord(object token, string text)
		{
			PdfWord word = token as PdfWord;
			return word != null && word.Text == text;
		}
	}
}
