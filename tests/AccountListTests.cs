using System.Linq;
using VELSAFEN.Net;
using Xunit;

namespace Tests
{
	public class AccountListTests
	{
		[Fact]
		public void AccountListGivesUserParametersAndBalances()
		{
			PortalScraper scraper = new PortalScraper("accounts/start.html");
			BACTransaction t = scraper.Run("HKVVB");

			Assert.Equal(new[] { "HIUPA", "HIUPD", "HIUPD", "HIUPD" }, t.ResponseSegments.Select(s => s.Code));
			BACSegment giro = t.ResponseSegments[1];
			Assert.Equal(new object[] { " DE02120300000000202051", "BYLADEM1001", "Girokonto", "Erika Mustermann" }, new[] { giro["iaccount", "0"], giro["iaccount", "2"], giro["AccNameCust", 1], giro["AccountOwner", 1] });
			// Slot 3 must stay empty, so the giro account gets exactly two codes.
			Assert.Equal(new object[] { "DAUE_DC_HKVVB", "SEPA_DC_HKVVB", null }, new[] { giro["AllowedTransactions", 1], giro["AllowedTransactions", 2], giro["AllowedTransactions", 3] });
			BACSegment payments = t.ResponseSegments[2];
			Assert.Equal(new object[] { "12030000", "DAUE_DC_HKVVB", null }, new[] { payments["iaccount", "2"], payments["AllowedTransactions", 1], payments["AllowedTransactions", 2] });
			Assert.Equal("CKAU_DC_HKCAUD", t.ResponseSegments[3]["AllowedTransactions", 3]);
			Assert.Contains(scraper.Portal.Requests, r => r.Path == "/accounts/detail.html");

			// Amounts are expected unsigned, with debit or credit in Sign; a zero balance counts
			// as credit.
			Assert.Equal(new object[] { 1234.56m, 100m, 0m }, scraper.Climbs.Select(c => c["Balance", "Amount"]));
			Assert.Equal(new object[] { "D", "C", "C" }, scraper.Climbs.Select(c => c["Balance", "Sign"]));
			// The null at index 1 checks that only one row was written.
			Assert.Equal(new object[] { "3010", null }, new[] { t.Acknowledgement["HIRMS", 0], t.Acknowledgement["HIRMS", 1] });
		}

		[Fact]
		public void AccountListWithoutRowsIsRefused()
		{
			BACTransaction t = new PortalScraper("accounts/empty.html").Run("HKVVB");
			Assert.Equal("15020", t.Acknowledgement["HIRMS", 0]);
			// Only the first segment may come back, with no account segment after it.
			Assert.Empty(t.ResponseSegments.Skip(1));
		}
	}
}
