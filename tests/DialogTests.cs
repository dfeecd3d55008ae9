using System;
using System.Linq;
using HtmlAgilityPack;
using VELSAFEN.Net;
using Xunit;

namespace Tests
{
	public class DialogTests
	{
		/// <summary>
		/// The requested number 1234567 must pick the segment stored as 001234567, so leading zeros
		/// do not count. 7654321 must not match.
		/// </summary>
		[Fact]
		public void BalanceComesFromTheMatchingCamtSegmentWithoutGiroOption()
		{
			PortalScraper scraper = new PortalScraper("dialog/balance.html");
			foreach (string account in new[] { "7654321", "001234567" })
			{
				BACSegment camt = new BACSegment("HIDCAMT", 1);
				camt["HIDCAMT", "BankCode"] = "12030000";
				camt["HIDCAMT", "AccountNumber"] = account;
				// Each field carries its account number, so the asserted values show which segment
				// the response was built from.
				foreach (string field in new[] { "CamtMessageVELSAFENOriginal", "CamtMessageVELSAFEN", "CamtMessagePlain", "CamtStructuredMessage" })
				{
					camt["HIDCAMTES1", field] = field + " " + account;
				}
				scraper.Camt.Add(camt);
			}
			BACTransaction t = scraper.Run("DKKKS", new BACAccount { AccountNumber = "1234567", BankCode = "12030000" });

			Assert.Null(t.Acknowledgement);
			BACSegment seg = Assert.Single(t.ResponseSegments);
			// Only the plain and structured messages are checked in the response. The user ID is
			// the contact's, set in PortalScraper.
			Assert.Equal(new object[] { "CamtMessagePlain 001234567", "CamtStructuredMessage 001234567", "1234567", "4711" },
				new[] { seg["HICAZZES1", "CamtMessagePlain"], seg["HICAZZES1", "CamtStructuredMessage"], seg["AccountNumber", 1], seg["UserID", 1] });
			// The balance is answered from the preloaded segments without posting to the portal.
			Assert.DoesNotContain(scraper.Portal.Requests, r => r.Method == "POST");

			// An account that no segment matches gives an Internal acknowledgement instead of an
			// exception.
			t = scraper.Run("DKKKS", new BACAccount { AccountNumber = "999", BankCode = "12030000" });
			Assert.Equal("Internal", t.Acknowledgement["HIRMS", 0]);
		}

		[Fact]
		public void LogoutPostsTheLogoutElement()
		{
			PortalScraper scraper = new PortalScraper("dialog/balance.html");
			scraper.Run("HKXXX");
			scraper.EndDialog();
			var post = Assert.Single(scraper.Portal.Requests, r => r.Method == "POST");
			Assert.Equal(new[] { "/dialog/bye.html", "Abmelden" }, new[] { post.Path, post.Fields["logout"] });

			// A page without the logout element ends the dialog without any POST.
			scraper = new PortalScraper("dialog/plain.html");
			scraper.Run("HKXXX");
			scraper.EndDialog();
			Assert.DoesNotContain(scraper.Portal.Requests, r => r.Method == "POST");
		}

		[Fact]
		public void ErrorPagesAreRecognisedInTheirOrder()
		{
			// Each page holds markers for more than one check, and the expected code and text show
			// which check wins. The PIN-change and TAN-list dialogs are checked before the error
			// pages, so they win over login_err.
			var cases = new[]
			{
				Tuple.Create("<span id='login_err'>gesperrt</span><div id='loginAccessCodePinError'/>", "KUNDENPROZESS_FEHLERHAFT", "Error during login: gesperrt"),
				Tuple.Create("<div id='loginAccessCodePinError'/><div class='box st_error quotfull'/>", "COMMON_ERROR", "PIN wrong or blocked"),
				Tuple.Create("<div id='accessCodeOrRedirectInformation' class='dialogCommon g-boxShadow myst_dialog_scraper'/>", "COMMON_ERROR", "PIN wrong or blocked"),
				Tuple.Create("<p class='desc'>Wartung</p><div><div class='box st_error quotfull'/><p class='desc'>Code 17 &amp; mehr</p></div>", "COMMON_ERROR", "Fehler beim Kundenlogin: Code 17 & mehr"),
				Tuple.Create("<input id='submitCodeUserId' class='validationErrorInput'>", "KUNDENPROZESS_FEHLERHAFT", "AnmeldeName oder Passwort falsch"),
				Tuple.Create("<div id='personalMessage'>Message Sperre</div>", "FALSCH_KENNUNG", "Sperre"),
				Tuple.Create("<div id='personalMessage'>Dienst<ul><li>momentan nicht verfügbar</li></ul></div>", "KURZFRISTIG_GESPERRT", "Dienstmomentan nicht verfügbar\nmomentan nicht verfügbar"),
				Tuple.Create("<ul><li>Sperre aufheben</li></ul><div id='personalMessage'>Unbekannt</div>", "COMMON_ERROR", "Unbekannt"),
				Tuple.Create("<div id='personalMessage'>TAN angefordert</div><b class='errorText'>Es dergibt sich ein Konflikt!</b>", "COMMON_ERROR", "PIN wrong or 24 hours timeout concluded. Please change your PIN with internet browser before using the scraper."),
				Tuple.Create("<div id='scratchPinForm_dialogChangePin'/><span id='login_err'/>", "KUNDENPROZESS_FEHLERHAFT", "PIN has expired and must be changed, use VELSAFEN.exe UnblockPin option for this"),
				Tuple.Create("<div id='scratchActivationCodeForm_dialogActivateScratchList'/><span id='login_err'/>", "KUNDENPROZESS_FEHLERHAFT", "Password list cannot be activated"),
			};
			foreach (var c in cases)
			{
				ScrapeException e = Assert.Throws<ScrapeException>(() => PortalScraper.CheckPage(Page(c.Item1)));
				Assert.Equal(c.Item2 + " " + c.Item3, e.Code + " " + e.Message);
			}
			// Pages that only resemble error pages must come back as the very same instance.
			foreach (string passes in new[] { "<div id='personalMessage'>Anmeldung erfolgt</div><b class='errorText'>dergibt sich ein Konflikt!</b>", "<div id='submitCodeUserId'/><b class='errorText'>Konflikt</b>" })
			{
				HtmlDocument page = Page(passes);
				Assert.Same(page, PortalScraper.CheckPage(page));
			}
		}

		private static HtmlDocument Page(string body)
		{
			HtmlDocument page = new HtmlDocument();
			// Fragments are wrapped in html and body so every case is parsed as a whole document.
			page.LoadHtml("<html><body>" + body + "</body></html>");
			return page;
		}
	}
}
