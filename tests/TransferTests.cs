using System;
using System.Collections.Generic;
using System.Linq;
using Portal;
using VELSAFEN.Net;
using VELSAFEN.Web.Scraper.Bank;
using Xunit;

namespace Tests
{
	/// <summary>SEPA transfers through the host's dispatch: the form filled and posted, the TAN asked
	/// through the host's dialog provider (a test one here, restored afterwards) and posted.</summary>
	public class TransferTests : IDisposable
	{
		/// <summary>
		/// Records each challenge and answers with a fixed TAN, which is set on the contact rather
		/// than returned.
		/// </summary>
		private class TanProvider : BACDialogDataProvider
		{
			public readonly List<string> Challenges = new List<string>();

			public override BACDialogResults QueryTAN(IntPtr owner, BACContact contact, BACChallengeResponseData challenge, BACTwoStepProcedure method, BACSegment order)
			{
				Challenges.Add(challenge.Challenge);
				contact.Tan = new BACSecureString("123456");
				return BACDialogResults.OK;
			}
		}

		/// <summary>
		/// Field initializers run before the constructor body, so this holds the host's provider
		/// before the test one replaces it, and Dispose puts it back. Swapping the static provider
		/// relies on the assembly running tests one at a time.
		/// </summary>
		private readonly BACDialogDataProvider hostProvider = BACBanking.DialogDataProvider;
		private readonly TanProvider provider = new TanProvider();
		private static readonly BACAccount Giro = new BACAccount { AccountNumber = "0000202051", BankCode = "12030000" };

		public TransferTests()
		{
			BACBanking.DialogDataProvider = provider;
		}

		public void Dispose()
		{
			BACBanking.DialogDataProvider = hostProvider;
		}

		private static PortalScraper Scraper(string startPage)
		{
			PortalScraper scraper = new PortalScraper("transfer/" + startPage);
			scraper.contact.ActiveTanMethod = new BACTwoStepProcedure { ID = "944" };
			return scraper;
		}

		/// <summary>
		/// A null amount drives the missing-cents path.
		/// </summary>
		private static BACSepaMessage Sepa(string recipient, decimal? amount = 250.5m)
		{
			BACSepaMessage sepa = new BACSepaMessage { ExecutionDate = new DateTime(2024, 3, 5) };
			sepa.Orders.Add(new BACSepaOrder { Amount = amount, Purpose = "Miete M\u00e4rz", ToAccount = new BACAccount { NameEins = recipient, IBAN = "DE89370400440532013000", BIC = "COBADEFFXXX" } });
			return sepa;
		}

		private static PortalRequest Post(PortalScraper scraper, string page)
		{
			// Exactly one POST to the page is expected, so a repeated post fails the test.
			return Assert.Single(scraper.Portal.Requests, r => r.Method == "POST" && r.Path == "/transfer/" + page);
		}

		[Fact]
		public void SepaTransferIsFilledPostedAndConfirmedWithTheTan()
		{
			PortalScraper scraper = Scraper("start.html");
			BACTransaction t = scraper.Run("HKCCS", Giro, Sepa("Max Mustermann"));

			// the preselected debit account differs: the matching option is selected and reposted with Cmd
			PortalRequest account = Post(scraper, "form2.html");
			Assert.Equal(new[] { "2", "Konto" }, new[] { account.Fields["F_cta_pais_origen"], account.Fields["Cmd"] });

			PortalRequest form = Post(scraper, "tan.html");
			// 250.5 is posted as euro 250 and cents 50.
			Assert.Equal(new[] { "002", "DE89370400440532013000", "250", "50", "Miete M\u00e4rz", "ITAN", "Enviar" },
				new[] { "F_PAIS_DESTINO", "B_CTA_MOSTRADO_DESTINO", "F_PTE_IMP_ENT", "F_PTE_IMP_DEC", "F_PTE_TITULO", "SEC_MECHANI", "B_ENVIAR" }.Select(f => form.Fields[f]));
			Assert.Equal("Max Mustermann", form.Fields["B_BANCO_DESTINO_MOSTRADO"]);
			// a single execution on the message's date
			Assert.Equal(new[] { "1", "5", "3", "2024" }, new[] { "F_UNA_VEZ", "F_dia", "F_mes", "F_ano" }.Select(f => form.Fields[f]));

			// The provider is asked exactly once, with the challenge from the portal.
			Assert.Equal(new[] { "12" }, provider.Challenges);
			PortalRequest tan = Post(scraper, "done.html");
			Assert.Equal(new[] { "123456", "2" }, new[] { tan.Fields["TAN"], tan.Fields["step"] });

			// The text is the panel's own desc, not the notice before the panel.
			Assert.Equal(new object[] { "DKKKS", "INTERNAL_ERROR", "Auftrag \u00fcbermittelt: 4711" }, new[] { t.Acknowledgement["Code", 1], t.Acknowledgement["HIRMS", 0], t.Acknowledgement["Text", 0] });
			// The message's own acknowledgement is set apart from the transaction's.
			Assert.Equal(new object[] { "INTERNAL_ERROR", "EXECUTED" }, new[] { t.Message.Acknowledgement["HIRMS", 0], t.Message.Acknowledgement["Text", 0] });
			Assert.Empty(t.ResponseSegments);
		}

		[Fact]
		public void RecipientMismatchStopsAndDeferredConsentReturnsTheChallenge()
		{
			PortalScraper scraper = Scraper("prefilled.html");
			BACTransaction t = scraper.Run("HKCCS", Giro, Sepa("Erika Mustermann"));
			// The recipient prefilled on the page differs from the order's, so the transfer stops
			// before rejected-tan.html is requested.
			Assert.Equal(AbstractBankScraper.ERROR_IMPLEMENTATION_BREAK, t.Acknowledgement["HIRMS", 0]);
			Assert.DoesNotContain(scraper.Portal.Requests, r => r.Path == "/transfer/rejected-tan.html");
			t = Scraper("prefilled.html").Run("HKCCS", Giro, Sepa("Max Mustermann", null));
			Assert.Equal(new object[] { AbstractBankScraper.ERROR_IMPLEMENTATION_BREAK, "INSTANT_PAYMENT_REQUIRES_CENTS_SPECIFIED_BUT_NOT_AVAILABLE" }, new[] { t.Acknowledgement["HIRMS", 0], t.Acknowledgement["Text", 0] });

			scraper = Scraper("start.html");
			// With this contact value the challenge comes back as HISPA and the provider is not
			// asked. The form is still posted, but done.html never is.
			scraper.contact["selectedRegionLanguage"] = "WECHSELN";
			t = scraper.Run("HKCCS", Giro, Sepa("Max Mustermann"));
			BACSegment hispa = Assert.Single(t.ResponseSegments);
			Assert.Equal(new object[] { "HISPA", 4, "iTAN-NICHT-GEBRAUCHT", "12" }, new[] { hispa.Code, hispa["SecMethodID", 1], hispa["Challenge", 1], hispa["SCA_Signature", 1] });
			Assert.Equal(new object[] { "20", "0010" }, new[] { t.Acknowledgement["Code", 1], t.Acknowledgement["HIRMS", 0] });
			Assert.Empty(provider.Challenges);
			Post(scraper, "tan.html");
			Assert.DoesNotContain(scraper.Portal.Requests, r => r.Path == "/transfer/done.html");
		}

		[Fact]
		public void ScheduledTransferInFsContextReturnsTheChallengeAsHitanThenTheTanListCompletesIt()
		{
			PortalScraper scraper = Scraper("scheduled.html");
			// In the FS context the challenge is returned as HITAN instead of asking the provider.
			// The TAN arrives later through FinishTwoStepTransaction.
			scraper.contact["BID.context"] = "FS";
			BACTransaction t = scraper.Run("HKCSE", Giro, Sepa("Max Mustermann", 99.05m));

			// the preselected account differs: the option is selected in the form that is posted
			Assert.Equal(2, scraper.Portal.Requests.Count(r => r.Method == "GET" && r.Path == "/transfer/scheduled-form.html"));
			Assert.Equal("2", Post(scraper, "scheduled-daten.html").Fields["konto"]);
			PortalRequest form = Post(scraper, "scheduled-tan.html");
			// 99.05 splits into "99" and "05", and the cents keep two digits.
			Assert.Equal(new[] { "DE89370400440532013000", "COBADEFFXXX", "99", "05", "Miete M\u00e4rz", "Weiter" },
				new[] { "iban", "bic", "euro", "cent", "zweck", "weiter" }.Select(f => form.Fields[f]));

			BACSegment hitan = Assert.Single(t.ResponseSegments);
			Assert.Equal(new object[] { "HITAN", 4, "0482", "34" }, new[] { hitan.Code, hitan["Ta2", 1], hitan["AZTAN", 1], hitan["HTTAN", 1] });
			Assert.Equal(new object[] { "20", "3090" }, new[] { t.Acknowledgement["Code", 1], t.Acknowledgement["HIRMS", 0] });
			Assert.Empty(provider.Challenges);

			// the host's later step brings the TAN, which goes into the TAN-list dialog's field
			scraper.FinishTwoStepTransaction(t.Message, new BACSecureString("654321"));
			Assert.Equal("654321", Post(scraper, "scheduled-done.html").Fields["TAN"]);
			Assert.Equal(new object[] { "DKKKS", "INTERNAL_ERROR", "UNBEKANNT" }, new[] { t.Acknowledgement["Code", 1], t.Acknowledgement["HIRMS", 0], t.Acknowledgement["Text", 0] });
		}

		[Fact]
		public void TanPageWithErrorsTableFailsTheTransfer()
		{
			// The TAN is posted once. The errors table on the result page then fails the
			// transaction's acknowledgement and leaves the message's null.
			PortalScraper scraper = Scraper("prefilled.html");
			BACTransaction t = scraper.Run("HKCCS", Giro, Sepa("Max Mustermann"));

			Assert.Equal(new[] { "7" }, provider.Challenges);
			Assert.Equal("123456", Post(scraper, "rejected.html").Fields["TAN"]);
			Assert.Equal(new object[] { "KUNDENPROZESS_FEHLERHAFT", "TAN ung\u00fcltig" }, new[] { t.Acknowledgement["HIRMS", 0], t.Acknowledgement["Text", 0] });
			Assert.Null(t.Message.Acknowledgement);
		}
	}
}
