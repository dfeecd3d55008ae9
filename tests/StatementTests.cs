using System;
using System.Globalization;
using System.Linq;
using VELSAFEN.Net;
using VELSAFEN.Net.Swift;
using Xunit;

namespace Tests
{
	public class StatementTests
	{
		private static BACTransaction Run(PortalScraper scraper, DateTime start = default(DateTime), DateTime end = default(DateTime), string account = "1234567890")
		{
			BACMessage message = new BACMessage();
			BACTransaction t = new BACTransaction(message, new BACSegment("HKKAZ", 7))
			{
				Account = new BACAccount { AccountNumber = account, BankCode = "12030000" }, StartDate = start, EndDate = end
			};
			scraper.Dispatch(message);
			return t;
		}

		private static object[] Column(BACSwiftStatement s, Func<BACSwiftStatementLine, object> field)
		{
			return s.StatementLines.Select(field).ToArray();
		}

		private static void AssertWarning(BACTransaction t)
		{
			Assert.Equal("Warning", t.Acknowledgement["HIRMS", 0]);
			Assert.Empty(t.ResponseSegments);
		}

		[Fact]
		public void CsvDownloadGivesReversedLinesAfterPostingAccountAndPeriod()
		{
			PortalScraper scraper = new PortalScraper("statement/start.html");
			BACTransaction t = Run(scraper, new DateTime(2024, 3, 5), new DateTime(2024, 3, 28));

			BACSegment hikaz = Assert.Single(t.ResponseSegments);
			Assert.Equal(new object[] { "HIKAZ", (short)7 }, new object[] { hikaz.Code, hikaz.Version });
			BACSwiftStatement s = (BACSwiftStatement)hikaz["KTV", 1];
			// The closing balance is the first CSV row's; the lines run in reverse CSV order.
			Assert.Equal(new object[] { "12030000/1234567890", 1204.10m, "EUR", 0m }, new object[] { s.AccountIdentificationCode, s.ClosingBalanceAmount, s.ClosingBalanceCurrencyCode, s.OpeningBalanceAmount });
			Assert.Equal(new object[] { new DateTime(2024, 3, 6), new DateTime(2024, 3, 12), new DateTime(2024, 3, 20) }, Column(s, l => l.EntryDate));
			Assert.Equal(new object[] { new DateTime(2024, 3, 6), new DateTime(2024, 3, 11), new DateTime(2024, 3, 21) }, Column(s, l => l.ValidityDate));
			Assert.Equal(new object[] { "Abschluss", "Gutschrift", "Lastschrift" }, Column(s, l => l.BusinessTransactionText));
			Assert.Equal(new object[] { 0m, 1250m, -45.90m }, Column(s, l => l.Amount));
			Assert.Equal(new object[] { 51, 51, 20 }, Column(s, l => l.BusinessTransactionCode));
			Assert.Equal(new object[] { 0, 1, 2 }, Column(s, l => l.PurposeLines.Count));
			Assert.Equal(new[] { "Gehalt" }, s.StatementLines[1].PurposeLines);
			Assert.Equal(new[] { "Stadtwerke", "Abschlag 03" }, s.StatementLines[2].PurposeLines);

			// The wrong preselected account is re-posted, then the period, then the download form.
			Assert.Equal(new[] { "GET /statement/start.html", "GET /statement/print.html", "POST /statement/period.html", "POST /statement/download.html", "POST /statement/umsaetze.csv" },
				scraper.Portal.Requests.Select(r => r.Method + " " + r.Path));
			Assert.Equal("K2", scraper.Portal.Requests[2].Fields["accsel"]);
			var period = scraper.Portal.Requests[3].Fields;
			Assert.Equal(new[] { "DATE", "5", "3", "2024", "28", "3", "2024" },
				new[] { "bewegungszeitraum", "anfangDatumTag", "anfangDatumMonat", "anfangDatumJahr", "endeDatumTag", "endeDatumMonat", "endeDatumJahr" }.Select(n => period[n]));

			// An account the select does not list is refused before anything is posted.
			PortalScraper unknown = new PortalScraper("statement/start.html");
			BACSegment refused = Run(unknown, account: "1111111111").Acknowledgement;
			Assert.Equal(new object[] { "Internal", "Konto nicht gefunden " }, new[] { refused["HIRMS", 0], refused["Text", 0] });
			Assert.DoesNotContain(unknown.Portal.Requests, r => r.Method == "POST");
		}

		[Fact]
		public void StatementsWithoutBookingsGiveWarnings()
		{
			// CSV with the header line only; without dates the last-14-days preset is posted.
			PortalScraper empty = new PortalScraper("statement/leer-start.html");
			AssertWarning(Run(empty));
			var fields = empty.Portal.Requests.Single(r => r.Method == "POST").Fields;
			Assert.Equal(new[] { "LAST", "14" }, new[] { fields["bewegungszeitraum"], fields["count"] });
			Assert.Equal("/statement/leer.csv", empty.Portal.Requests.Last().Path);

			// The print view's "keine Umsätze" feedback.
			AssertWarning(Run(new PortalScraper("statement/fehler-start.html")));

			// Consumer path: the disposition dialog lacks "Insgesamt", so only the period is
			// posted, and the result's message says there are no bookings.
			PortalScraper none = new PortalScraper("statement/keine.html");
			AssertWarning(Run(none, new DateTime(2024, 3, 1)));
			Assert.Equal(new[] { "/statement/keine-ergebnis.html" }, none.Portal.Requests.Where(r => r.Method == "POST").Select(r => r.Path));
		}

		[Fact]
		public void WithoutPrintViewTheConsumerTableIsRead()
		{
			PortalScraper scraper = new PortalScraper("statement/konto.html");
			BACTransaction t = Run(scraper, new DateTime(2024, 3, 1));

			BACSwiftStatement s = (BACSwiftStatement)Assert.Single(t.ResponseSegments)["KTV", 1];
			// The first row's balance replaces the kontostand cell's; lines keep page order. The
			// rows come from the result table's own tbody, not the pending table's before it.
			Assert.Equal(new object[] { 5012.50m, "EUR", 5200m }, new object[] { s.ClosingBalanceAmount, s.ClosingBalanceCurrencyCode, s.OpeningBalanceAmount });
			Assert.Equal(new object[] { new DateTime(2024, 3, 15), new DateTime(2024, 3, 10) }, Column(s, l => l.EntryDate));
			Assert.Equal(Column(s, l => l.EntryDate), Column(s, l => l.ValidityDate));
			Assert.Equal(new object[] { "Zinsgutschrift", "Lastschrift" }, Column(s, l => l.BusinessTransactionText));
			Assert.Equal(new object[] { 12.50m, -200m }, Column(s, l => l.Amount));
			Assert.Equal(new object[] { 51, 20 }, Column(s, l => l.BusinessTransactionCode));
			Assert.Equal(new[] { "Zinsen", "Q1" }, s.StatementLines[0].PurposeLines);
			Assert.Empty(s.StatementLines[1].PurposeLines);

			// "Insgesamt" is chosen in the account's own dialog, not the one before it, then the
			// start date goes to both fields.
			var posts = scraper.Portal.Requests.Where(r => r.Method == "POST").ToList();
			Assert.Equal(new[] { "/statement/konto-zeitraum.html", "/statement/konto-umsaetze.html" }, posts.Select(r => r.Path));
			Assert.Equal("ALL", posts[0].Fields["ansicht"]);
			Assert.Equal(new[] { "01.03.2024", "01.03.2024" }, new[] { posts[1].Fields["abfrage_zeitraumvon"], posts[1].Fields["abfrage_zeitraumvoneingeben"] });

			// A booking whose amount does not parse is named by its number; header rows do not count.
			InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => Run(new PortalScraper("statement/offen.html"), new DateTime(2024, 3, 1)));
			Assert.Equal("Fehler beim Parsen der Transaktion 2", e.Message);
		}

		[Fact]
		public void IbanAccountIsSwitchedToThenItsTableIsRead()
		{
			PortalScraper scraper = new PortalScraper("statement/iban-start.html");
			BACTransaction t = Run(scraper, new DateTime(2024, 3, 1), account: "DE02120300000000202051");

			BACSwiftStatement s = (BACSwiftStatement)Assert.Single(t.ResponseSegments)["KTV", 1];
			Assert.Equal(new object[] { "12030000/DE02120300000000202051", 2 }, new object[] { s.AccountIdentificationCode, s.StatementLines.Count });
			// The account row's link, the switch link, then the page the switch leaves has no print view.
			Assert.Equal(new[] { "GET /statement/iban-start.html", "GET /statement/iban-konto.html", "GET /statement/iban-switch.html", "POST /statement/konto-zeitraum.html", "POST /statement/konto-umsaetze.html" },
				scraper.Portal.Requests.Select(r => r.Method + " " + r.Path));
		}

		[Fact]
		public void SavingsAccountOptionReadsTheBookingTables()
		{
			BACTransaction t = Run(new PortalScraper("statement/spar-start.html"));

			BACSegment hikaz = Assert.Single(t.ResponseSegments);
			Assert.Equal(new object[] { "HIKAZ", (short)7 }, new object[] { hikaz.Code, hikaz.Version });
			BACSwiftStatement s = (BACSwiftStatement)hikaz["BookedTransactions", 1];
			Assert.Equal(new object[] { 3000m, "EUR", 2325m, "1/1" }, new object[] { s.ClosingBalanceAmount, s.ClosingBalanceCurrencyCode, s.OpeningBalanceAmount, s.StatementNumber });
			// A line per booking table, in the reverse of page order.
			Assert.Equal(new[] { "05.04.2024 Gutschrift Miete 700,00 EUR 51 SCOR", "02.04.2024 Zinsen & Bonus Zinsen Q1 -25,00 EUR 20 SCOR" }, s.StatementLines.Select(l =>
				string.Join(" ", l.EntryDate.ToString("dd.MM.yyyy"), l.BusinessTransactionText, l.Purpose, l.Amount.ToString("N2", new CultureInfo("de-DE")), l.CurrencyCode, l.BusinessTransactionCode, l.TransactionType)));
		}
	}
}
