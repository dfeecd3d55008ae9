using System;
using System.IO;
using System.Text;
using App.Xml;
using Compression;
using HexEncoding;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip.Compression;
using VELSAFEN.Net;
using VELSAFEN.Web.Scraper;
using VELSAFEN.Web.Scraper.PDF;
using Xunit;

namespace Tests
{
	public class HelperTests
	{
		[Fact]
		public void HexConverterReadsDigitsAndKeywords()
		{
			// Hex digits are read in either case, two per byte.
			Assert.Equal(new byte[] { 0x4F, 0x0A, 0xFF }, HexConverter.HexToBytes("4F0aFf"));
			// ToHexDigit gives the uppercase ASCII digit for a nibble.
			Assert.Equal((byte)'9', HexConverter.ToHexDigit(9));
			Assert.Equal((byte)'B', HexConverter.ToHexDigit(11));
			byte[] data = Encoding.ASCII.GetBytes("12 0 obj");
			// The keyword must start exactly at the offset. One byte earlier or later fails.
			Assert.True(HexConverter.MatchesAtOffset(data, Encoding.ASCII.GetBytes("obj"), 5));
			Assert.False(HexConverter.MatchesAtOffset(data, Encoding.ASCII.GetBytes("obj"), 4));
			Assert.False(HexConverter.MatchesAtOffset(data, Encoding.ASCII.GetBytes("obj"), 6));
			// This reads the leading "12" of the data. ParseDecimal starts at the given index, so
			// "12" read from index 1 gives 2.
			Assert.Equal(12, HexConverter.ParseDecimalRange(data, 2, 0));
			Assert.Equal(2, HexConverter.ParseDecimal(Encoding.ASCII.GetBytes("12"), 1));
			// A non-hex digit raises PDFParseException.
			Assert.Throws<PDFParseException>(() => HexConverter.HexToBytes("4G"));
		}

		[Fact]
		public void FlateCompressorWritesZlibWithPresetDictionary()
		{
			byte[] data = Encoding.UTF8.GetBytes("Kontoauszug Kontoauszug Saldo 1.234,56 EUR");
			byte[] compressed = FlateCompressor.Compress(data, "Kontoauszug Saldo EUR");

			// The output must start with a zlib header. The first byte is 0x78, the second has the
			// preset-dictionary flag 0x20, and the two bytes together are a multiple of 31. The
			// next four bytes are the dictionary's Adler-32, big-endian.
			Assert.Equal(0x78, compressed[0]);
			Assert.NotEqual(0, compressed[1] & 0x20);
			Assert.Equal(0, (compressed[0] * 256 + compressed[1]) % 31);
			Adler32 dictionaryId = new Adler32();
			dictionaryId.Update(Encoding.UTF8.GetBytes("Kontoauszug Saldo EUR"));
			Assert.Equal(dictionaryId.Value, (long)(uint)(compressed[2] << 24 | compressed[3] << 16 | compressed[4] << 8 | compressed[5]));

			Inflater inflater = new Inflater();
			inflater.SetInput(compressed);
			byte[] output = new byte[200];
			// Without the dictionary the inflater yields nothing and reports that it needs one.
			Assert.Equal(0, inflater.Inflate(output));
			Assert.True(inflater.IsNeedingDictionary);
			inflater.SetDictionary(Encoding.UTF8.GetBytes("Kontoauszug Saldo EUR"));
			int length = inflater.Inflate(output);
			Assert.True(inflater.IsFinished);
			Assert.Equal(data, new ArraySegment<byte>(output, 0, length));
		}

		[Fact]
		public void PooledNameTableReturnsOneInstancePerName()
		{
			PooledNameTable table = new PooledNameTable();
			// Separately built strings of equal text come back as one instance. This also holds
			// for a slice of a char array, here offset 1 and length 5 of "xSaldox".
			string first = table.GetOrAdd(new string("Saldo".ToCharArray()));
			Assert.Same(first, table.GetOrAdd(new string("Saldo".ToCharArray())));
			Assert.Same(first, table.Add("xSaldox".ToCharArray(), 1, 5));
			Assert.Same(first, table.Get("Saldo".ToCharArray(), 0, 5));
		}

		[Fact]
		public void OrderSplitsAmountAndPurpose()
		{
			BACSepaOrder sepa = new BACSepaOrder { Amount = 1234.05m, Purpose = "Miete Mai", ToAccount = new BACAccount { NameEins = "Erika", IBAN = "DE02120300000000202051", BIC = "BYLADEM1001" } };
			Order order = new Order(sepa, new DateTime(2026, 5, 1));
			// 1234.05 splits into "1234" and "05".
			Assert.Equal(new[] { "1234", "05" }, new[] { order.AmountIntegralPart, order.AmountFractionalPart });
			Assert.Equal(new[] { "Erika", "DE02120300000000202051", "BYLADEM1001", "Miete Mai", "Miete Mai" }, new[] { order.RecipientName, order.Iban, order.Bic, order.Purpose, order.PurposeLines[0] });
			Assert.True(order.IsSepaTransaction);

			BACSegment segment = new BACSegment("HKCCS", 1);
			segment["BTG", "Wert"] = 12.5m;
			segment["CdtrNm", 1] = "Max";
			segment["RmtInf", "Ustrd1"] = "Rechnung ";
			segment["RmtInf", "Ustrd2"] = "4711";
			// From a segment, 12.5 gives "50" as the two-digit fraction. The Ustrd lines are
			// joined as they stand, keeping the trailing space of the first.
			order = new Order(new BACTransaction(new BACMessage(), segment));
			Assert.Equal(new[] { "12", "50", "Max", "Rechnung 4711" }, new[] { order.AmountIntegralPart, order.AmountFractionalPart, order.RecipientName, order.Purpose });
			Assert.False(order.IsSepaTransaction);

			// A missing amount stays null for the callers' own check.
			segment["BTG", "Wert"] = null;
			order = new Order(new BACTransaction(new BACMessage(), segment));
			Assert.Equal(new object[] { null, null, null }, new object[] { order.Amount, order.AmountIntegralPart, order.AmountFractionalPart });
		}
	}
}
