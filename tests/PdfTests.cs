using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression;
using VELSAFEN.Web.Scraper.PDF;
using Xunit;

namespace Tests
{
	public class PdfTests
	{
		/// <summary>
		/// Code page 28591 maps each byte to one char, so deflated bytes survive the trip through a
		/// string.
		/// </summary>
		private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		/// <summary>
		/// One string holds escaped parentheses, unescaped nested ones, \n, \\ and an octal escape.
		/// </summary>
		private const string Page1 = "BT /F1 12 Tf 72.5 -14.25 Td (a\\(b\\) (nested)\\n\\\\ \\344) Tj ET";

		/// <summary>
		/// This page has a number with a leading dot, a hex string with spaces, and a TJ array.
		/// </summary>
		private const string Page2 = "BT -3 .5 Td <48 65 6C6C6F> Tj [(x) -5 (y)] TJ ET";

		// Writes objects 1..n with an xref table; shift moves every xref offset off its object.
		private static byte[] BuildPdf(int shift, params string[] objects)
		{
			MemoryStream pdf = new MemoryStream();
			List<long> offsets = new List<long>();
			Write(pdf, "%PDF-1.4\n");
			foreach (string body in objects)
			{
				offsets.Add(pdf.Position);
				Write(pdf, offsets.Count + " 0 obj\n" + body + "\nendobj\n");
			}
			long xref = pdf.Position;
			// Entry 0 is the free head of the table, so n objects need n + 1 entries.
			Write(pdf, "xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
			foreach (long offset in offsets)
			{
				Write(pdf, (offset + shift).ToString("D10") + " 00000 n \n");
			}
			Write(pdf, "trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
			return pdf.ToArray();
		}

		private static void Write(MemoryStream stream, string text)
		{
			byte[] bytes = Latin1.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}

		private static string Deflate(string text)
		{
			Deflater deflater = new Deflater();
			deflater.SetInput(Latin1.GetBytes(text));
			deflater.Finish();
			byte[] buffer = new byte[1000];
			return Latin1.GetString(buffer, 0, deflater.Deflate(buffer));
		}

		[Fact]
		public void ReadsPagesInOrderAndTheirOperators()
		{
			string flate = Deflate(Page2);
			// With shift 3 every xref offset misses its object, and the pages must still come out
			// the same.
			foreach (int shift in new[] { 0, 3 })
			{
				// Page 4 sits under a nested Pages node. Object 6 takes its Length from object 8,
				// and object 7 has CRLF after "stream". Pages come out in Kids order, depth first.
				PdfDocument document = new PdfDocument(BuildPdf(shift,
					"<< /Type /Catalog /Pages 2 0 R >>",
					"<< /Type /Pages /Kids [3 0 R 5 0 R] /Count 2 >>",
					"<< /Type /Page /Parent 2 0 R /Contents 6 0 R >>",
					"<< /Type /Page /Parent 5 0 R /Contents [7 0 R] >>",
					"<< /Type /Pages /Parent 2 0 R /Kids [4 0 R] /Count 1 >>",
					"<< /Length 8 0 R >>\nstream\n" + Page1 + "\nendstream",
					"<< /Length " + flate.Length + " /Filter /FlateDecode >>\nstream\r\n" + flate + "\nendstream",
					Page1.Length.ToString()));
				document.Parse();
				Assert.Equal(new[] { Page1, Page2 }, document.GetPageContents().Select(Latin1.GetString));
			}

			List<PDFOperator> page1 = PDFContentReader.ParseContent(Latin1.GetBytes(Page1), "utf-8", null, false).ToList();
			Assert.Equal(new[] { "BT", "Tf", "Td", "Tj", "ET" }, page1.Select(op => op.Operator));
			Assert.Equal("F1", page1[1].Argument<string>(0));
			Assert.Equal(72.5, page1[2].Argument<double>(0));
			Assert.Equal(-14.25, page1[2].Argument<double>(1));
			Assert.Equal("a(b) (nested)\n\\ \u00e4", page1[3].Argument<string>(0));

			// Only the listed operators come out. BT, ET and the TJ array are skipped.
			List<PDFOperator> page2 = PDFContentReader.ParseContent(Latin1.GetBytes(Page2), "utf-8", new[] { "Td", "Tj" }, true).ToList();
			Assert.Equal(new[] { "Td", "Tj" }, page2.Select(op => op.Operator));
			Assert.Equal(-3.0, page2[0].Argument<double>(0));
			Assert.Equal(0.5, page2[0].Argument<double>(1));
			Assert.Equal("Hello", page2[1].Argument<string>(0));
		}

		[Fact]
		public void MalformedFilesThrow()
		{
			string catalog = "<< /Type /Catalog /Pages 2 0 R >>";
			string pages = "<< /Type /Pages /Kids [3 0 R] >>";
			string page = "<< /Type /Page /Contents 4 0 R >>";
			// The files are: no header; no xref or trailer; a catalog without Pages; a Length past
			// the data; FlateDecode over data that is not deflated; a stray parenthesis in a
			// dictionary. Each must end in PDFParseException.
			byte[][] files =
			{
				Latin1.GetBytes("Hello, world"),
				Latin1.GetBytes("%PDF-1.4\n1 0 obj\n<< /Type /Pages /Kids [] >>\nendobj\n"),
				BuildPdf(0, "<< /Type /Catalog >>"),
				BuildPdf(0, catalog, pages, page, "<< /Length 99 >>\nstream\nBT ET\nendstream"),
				BuildPdf(0, catalog, pages, page, "<< /Length 3 /Filter /FlateDecode >>\nstream\nabc\nendstream"),
				BuildPdf(0, catalog, pages, "<< /Type /Page /Contents ) >>"),
			};
			foreach (byte[] file in files)
			{
				Assert.Throws<PDFParseException>(() => new PdfDocument(file).Parse());
			}
		}
	}
}
