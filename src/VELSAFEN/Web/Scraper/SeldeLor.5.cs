/*
 * Submits TANs, detects known error pages and builds response segments for a scraper that works on
 * the shared currentDoc HTML page. Most steps read currentDoc, write values into inputs, post a
 * form and replace currentDoc with the response, so each later lookup sees the page returned by
 * the last post. HandleErrors checks a returned page for known error markers and throws
 * ScrapeException, or returns the page unchanged. ExecuteDKKKS first tries to select an account
 * option in a page dialog, and otherwise fills its result segment from a matching entry in
 * CamtSegments.
 */
using System;
using System.Collections.Specialized;
using VELSAFEN.Net;

namespace VELSAFEN.Web.Scraper {
	public partial class SeldeLor : BACWebScraper {

		// The texts of this part are already plain.
		private static string __(string s) {
			return s;
			}

		/// <summary>
		/// Handles two page layouts. If an input_transactionTan field exists, the TAN goes into it
		/// and the login form is posted. Otherwise the TAN goes into either the push-TAN fields or
		/// the waiting TAN-list input, and the element FormFieldPrefix + "_2" is posted. Both paths
		/// acknowledge only message.Transactions[0], then derive the message acknowledgement from
		/// message.Evaluate().
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override BACMessage FinishTwoStepTransactionImpl(BACMessage message, BACSecureString sTan) {
			HtmlAgilityPack.HtmlNode node = currentDoc.GetElementbyId(__("input_transactionTan"));
			if (node != null) {
				// The TAN is written into the input's value attribute before the form's fields are
				// collected from the same document.
				node.SetAttributeValue("value", sTan.GetPlainString());
				HtmlAgilityPack.HtmlNode form = HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectSingleNode(currentDoc, __("//form[@id='login']"));
				Uri uri = extractFormAction(form);
				NameValueCollection fields = collectFormFields(form);
				// currentDoc now holds the response, so the panel lookups below search the result
				// page, not the TAN page.
				currentDoc = Post(fields, uri.AbsoluteUri);

				HtmlAgilityPack.HtmlNode errorsPanel = currentDoc.DocumentNode.SelectSingleNode(__("//div[@class='box st_error quot']"));
				// The 'box st_error quot' panel is the panel the confirmation description is read
				// from below, so its absence counts as failure. The text of the errors table, if
				// present, becomes the exception detail; otherwise the detail is "Kein Fehler
				// gemeldet".
				if (errorsPanel == null) {
					string errors = __("Kein Fehler gemeldet");
					HtmlAgilityPack.HtmlNode errorsNode = currentDoc.DocumentNode.SelectSingleNode(__("//table[@class='errors substitute']"));
					if (errorsNode != null) {
						errors = Utilities.HtmlDecode(errorsNode.InnerText.Trim());
						// Each "\no" becomes a newline and every carriage return is dropped, so
						// "a\r\nb" ends up as "a\nb".
						errors = errors.Replace("\no", "\n");
						errors = errors.Replace("\r", "");
						}
					throw new ScrapeException(__("KUNDENPROZESS_FEHLERHAFT"), errors);
					}

				HtmlAgilityPack.HtmlNode panelConfirmationInfo = errorsPanel.SelectSingleNode(__(".//div[@class='desc']"));
				// Stays "UNBEKANNT" when the panel has no desc div.
				string confirmationInfo = __("UNBEKANNT");
				if (panelConfirmationInfo != null) {
					confirmationInfo = Utilities.HtmlDecode(panelConfirmationInfo.InnerText.Trim());
					confirmationInfo = confirmationInfo.Replace("\no", "\n");
					confirmationInfo = confirmationInfo.Replace("\r", "");
					}

				BACTransaction trans = message.Transactions[0];
				// With a recipient warning, the acknowledgement is a two-row table: the
				// confirmation code, then the RecipientWarning/RecipientError pair. Without one,
				// it is a single entry.
				if (RecipientWarning != null)
					trans.Acknowledgement = Acknowledgement(__("DKKKS"), new string[,] { { __("Bestätigungscode"), confirmationInfo }, { RecipientWarning, RecipientError } });
				else
					trans.Acknowledgement = Acknowledgement(__("DKKKS"), __("INTERNAL_ERROR"), confirmationInfo);
				}
			else {
				// Push-TAN layout. The TAN goes into input_confirmPushTAN and into the submit
				// button's own value, and TanMethodId goes into input_confirmCode.
				node = currentDoc.DocumentNode.SelectSingleNode(__("//input[@id='twoStepPushSubmit']"));
				if (node != null) {
					HtmlAgilityPackExtensions.HtmlWebScraper.SafeGetElementById(currentDoc, __("input_confirmPushTAN")).SetAttributeValue("value", sTan.GetPlainString());
					HtmlAgilityPackExtensions.HtmlWebScraper.SafeGetElementById(currentDoc, __("input_confirmCode")).SetAttributeValue("value", TanMethodId);
					node.SetAttributeValue("value", sTan.GetPlainString());
					}
				else {
					// Otherwise the TAN goes into the waiting input of the TAN-list dialog, and
					// that input is marked with MarkTanInputField.
					node = HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectSingleNode(currentDoc, __("//div[@id='dialogTwoStepTanList']//input[@class='waiting']"));
					node.SetAttributeValue("value", sTan.GetPlainString());
					HtmlAgilityPackExtensions.HtmlWebScraper.MarkTanInputField(node);
					}
				// base.Post calls the base class implementation. Its response passes through
				// HandleErrors before it replaces currentDoc.
				currentDoc = HandleErrors(base.Post(HtmlAgilityPackExtensions.HtmlWebScraper.SafeGetElementById(currentDoc, FormFieldPrefix + __("_2")), null));

				// check whether transaction was really executed
				if (currentDoc.DocumentNode.SelectSingleNode(__("//div[@id='messageContainerUnbounded_display']")) == null &&
					currentDoc.DocumentNode.SelectSingleNode(__("//div[@id='messageContainerUnbounded_displayPortal']")) == null &&
					RetrieveMessage(currentDoc) == "") {
					// Success is recognized only by one of the two message containers or a
					// non-empty RetrieveMessage result. When none of these is found, the method
					// throws instead of acknowledging.
					throw new ScrapeException(__("KUNDENPROZESS_FEHLERHAFT"),
						__("Cannot determine whether transaction was executed"),
						__("Change a transaction, e. g. make it appear in \"Part. Erled.\" and then delete it again"));
					}

				// This path never reads a confirmation code from the page, so "UNBEKANNT" is
				// reported.
				BACTransaction trans = message.Transactions[0];
				if (RecipientWarning != null)
					trans.Acknowledgement = Acknowledgement(__("DKKKS"), new string[,] { { __("Bestätigungscode"), __("UNBEKANNT") }, { RecipientWarning, RecipientError } });
				else
					trans.Acknowledgement = Acknowledgement(__("DKKKS"), __("INTERNAL_ERROR"), __("UNBEKANNT"));
				}

			// The message acknowledgement is derived from the overall status code: below 3000 is
			// executed, below 9000 a warning, and 9000 or above an aborted dialog.
			BACEvaluateResult res = message.Evaluate();
			// Evaluate runs once and its status code is tested against both thresholds in order.
			// For example, 3010 fails the first test and passes the second, which gives the
			// warning acknowledgement.
			if (res.GetStatusCode() < 3000)
				message.Acknowledgement = Acknowledgement(__("COMMON"), __("INTERNAL_ERROR"), __("EXECUTED"));
			else if (res.GetStatusCode() < 9000)
				message.Acknowledgement = Acknowledgement(__("COMMON"), __("ORDER_EXECUTION_WARNING"), __("TAN_OR_ASYNCHRONOUS_PROCESS_INVOLVED"));
			else
				message.Acknowledgement = Acknowledgement(__("COMMON"), __("COMMON_ERROR"), __("DIALOG_ABORTED"));

			// The same message instance is returned, carrying the acknowledgements set above.
			return message;
			}

		/// <summary>
		/// Checks currentDoc. The errors table is tested first and its trimmed text is used without
		/// HTML decoding. A page with only an errormessage list item gets a fixed text.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void CheckDocumentErrors() {
			HtmlAgilityPack.HtmlNode errorsPanel = currentDoc.DocumentNode.SelectSingleNode(__("//table[@class='errors substitute']"));
			if (errorsPanel != null) {
				string errorsInfo = errorsPanel.InnerText.Trim();
				throw new ScrapeException(__("KUNDENPROZESS_FEHLERHAFT"), errorsInfo);
				}
			if (currentDoc.DocumentNode.SelectSingleNode(__("//li[@class='errormessage']")) != null) {
				throw new ScrapeException(__("KUNDENPROZESS_FEHLERHAFT"), __("Überweisung wurde nicht durchgeführt"));
				}
			}

		/// <summary>
		/// Reads the named input's value ("" when the attribute is missing) and compares it with
		/// accountNumber through AreEqualAccountNumbers. A mismatch throws with the caller's
		/// message. fieldName is placed inside a single-quoted XPath literal.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void VerifyAccountNumber(String fieldName, String accountNumber, String errorMessage) {
			// error check
			if (!BACAccount.AreEqualAccountNumbers(HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectSingleNode(currentDoc, __("//input[@name='") + fieldName + __("']")).GetAttributeValue("value", ""), accountNumber))
				throw new ScrapeException(__("KUNDENPROZESS_FEHLERHAFT"), errorMessage);
			}

		/// <summary>
		/// Uses the same XPath lookup as VerifyAccountNumber, and returns "" when the input has no
		/// value attribute.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private String ReadAccountField(String fieldName) {
			return HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectSingleNode(currentDoc, __("//input[@name='") + fieldName + __("']")).GetAttributeValue("value", "");
			}

		/// <summary>
		/// Passes all arguments unchanged to ProcessSepaOrderDirectAndConsumer.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		protected override void ExecuteHKCCS(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, BACSepaMessage sepaMessage) {
			ProcessSepaOrderDirectAndConsumer(bpdSegment, executingAccount, transaction, sepaMessage);
			}

		/// <summary>
		/// Passes all arguments unchanged to ProcessSepaOrderDirect.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		protected override void ExecuteHKCSE(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, BACSepaMessage sepaMessage) {
			ProcessSepaOrderDirect(bpdSegment, executingAccount, transaction, sepaMessage);
			}

		/// <summary>
		/// Works on the given doc, not on currentDoc. The markers are checked in a fixed order and
		/// the first match throws. A personal message that reports success returns early, so the
		/// later errorText check is skipped.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		protected static HtmlAgilityPack.HtmlDocument HandleErrors(HtmlAgilityPack.HtmlDocument doc) {
			HtmlAgilityPack.HtmlNode errorNode = doc.GetElementbyId(__("login_err"));
			if (errorNode != null)
				throw new ScrapeException(__("KUNDENPROZESS_FEHLERHAFT"), __("Error during login: ") + errorNode.InnerText);

			errorNode = doc.DocumentNode.SelectSingleNode(__("//div[@id='loginAccessCodePinError']"));
			if (errorNode != null)
				throw new ScrapeException(__("COMMON_ERROR"), __("PIN wrong or blocked"), __("Use VELSAFEN.exe UnblockPin option for this situation"));

			errorNode = doc.DocumentNode.SelectSingleNode(__("//div[@id='accessCodeOrRedirectInformation'][@class='dialogCommon g-boxShadow myst_dialog_scraper']"));
			if (errorNode != null)
				throw new ScrapeException(__("COMMON_ERROR"), __("PIN wrong or blocked"), __("Use VELSAFEN.exe UnblockPin option for this situation"));

			errorNode = doc.DocumentNode.SelectSingleNode(__("//div[@class='box st_error quotfull']"));
			HtmlAgilityPack.HtmlNode nd1; 
			if (errorNode != null) {
				string msg = __("Unbekannter Fehler");
				// The desc element is searched from the error box's parent, not from the box
				// itself. Without it the message stays "Unbekannter Fehler".
				HtmlAgilityPack.HtmlNode info = errorNode.ParentNode.SelectSingleNode(__(".//*[@class='desc']"));
				if (info != null)
					msg = Utilities.HtmlDecode(info.InnerText.Trim());
				throw new ScrapeException(__("COMMON_ERROR"), __("Fehler beim Kundenlogin: ") + msg, __("Falls es sich um einen unbekannten Returncode handelt, kontaktieren Sie den Autor."));
				}

			errorNode = doc.DocumentNode.SelectSingleNode(__("//*[@id='submitCodeUserId']"));
			// The class attribute must equal "validationErrorInput" exactly. A class list with
			// further entries does not match.
			if ((errorNode != null) && (errorNode.GetAttributeValue(__("class"), "") == __("validationErrorInput")))
				throw new ScrapeException(__("KUNDENPROZESS_FEHLERHAFT"), __("AnmeldeName oder Passwort falsch"));

			nd1 = doc.DocumentNode.SelectSingleNode(__("//div[@id='personalMessage']"));
			if (nd1 != null) {
				string txtMsg = "";
				txtMsg = nd1.InnerText.Trim();
				// The texts of the list items are appended, each on its own line, only when the
				// div's own trimmed text is non-empty.
				if (!String.IsNullOrEmpty(txtMsg)) {
					// The list items inside the message div are appended.
					HtmlAgilityPack.HtmlNodeCollection nds = nd1.SelectNodes(__(".//ul//li"));
					if (nds != null) {
						foreach (HtmlAgilityPack.HtmlNode nd in nds) {
							txtMsg = txtMsg + "\n" + nd.InnerText.Trim();
							}
						}
					}
				// "Message" has seven characters, so "Message  Sperre aktiv" becomes "Sperre
				// aktiv".
				if (txtMsg.StartsWith(__("Message")))
					txtMsg = txtMsg.Substring(7).Trim();
				// Order matters here. "erfolgt" or "Authentifizierung" accepts the page, then
				// "Sperre" and "momentan nicht verfügbar" map to their own codes. Any other text
				// lacking "tan angefordert" (compared in lower case) throws COMMON_ERROR. An empty
				// div text also reaches that last branch and throws with empty text.
				if (txtMsg.Contains(__("erfolgt")) || txtMsg.Contains(__("Authentifizierung")))
					return doc;
				else if (txtMsg.Contains(__("Sperre")))
					throw new ScrapeException(__("FALSCH_KENNUNG"), txtMsg);
				else if (txtMsg.Contains(__("momentan nicht verfügbar")))
					throw new ScrapeException(__("KURZFRISTIG_GESPERRT"), txtMsg);
				else if (!txtMsg.ToLower().Contains(__("tan angefordert")))
					throw new ScrapeException(__("COMMON_ERROR"), txtMsg);
				}

			nd1 = doc.DocumentNode.SelectSingleNode(__("//b[@class='errorText']"));
			// Checked last, and only when no personal message has already returned or thrown.
			if (nd1 != null && nd1.InnerText.Contains(__("dergibt sich ein Konflikt!")))
				throw new ScrapeException(__("COMMON_ERROR"), __("PIN wrong or 24 hours timeout concluded. Please change your PIN with internet browser before using the scraper."));

			return doc;
			}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		protected override void Logout(Object scraper) {
			// Posts the logout element only when the page has one. Otherwise nothing is sent.
			HtmlAgilityPack.HtmlNode node = currentDoc.GetElementbyId(__("logout"));
			if (node != null) {
				Post(node);
			}
			}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		protected static void CheckPinChangeDialog(HtmlAgilityPack.HtmlDocument doc) {
			// Throws when the page shows the PIN-change dialog, and returns quietly otherwise.
			if (doc.DocumentNode.SelectSingleNode(__("//div[@id='scratchPinForm_dialogChangePin']")) != null)
				throw new ScrapeException(__("KUNDENPROZESS_FEHLERHAFT"), 
					__("PIN has expired and must be changed, use VELSAFEN.exe UnblockPin option for this"));
			}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		protected static void CheckTanListActivationDialog(HtmlAgilityPack.HtmlDocument doc) {
			// Throws when the page shows the password-list activation dialog.
			if (doc.DocumentNode.SelectSingleNode(__("//div[@id='scratchActivationCodeForm_dialogActivateScratchList']")) != null)
				throw new ScrapeException(__("KUNDENPROZESS_FEHLERHAFT"), 
					__("Password list cannot be activated"));
			}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private bool SelectAccountOption(BACAccount account, string optionText) {
			bool retval = true;
			// Looks for the RemunerationAccount dialog of this account number first, then falls
			// back to the SpecificDispositionAccount dialog.
			HtmlAgilityPack.HtmlNode dialogGiroKonten = currentDoc.DocumentNode.SelectSingleNode(__("//div[@id='messageContainerSelector_dialogRemunerationAccount-") + account.AccountNumber + __("']"));
			if (dialogGiroKonten == null)
				dialogGiroKonten = HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectSingleNode(currentDoc, __("//div[@id='messageContainerSelector_dialogSpecificDispositionAccount-") + account.AccountNumber + __("']"));
			HtmlAgilityPackExtensions.HtmlSelectBox select = new HtmlAgilityPackExtensions.HtmlSelectBox(HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectSingleNode(dialogGiroKonten, __(".//select")));
			// When no option matches optionText, nothing is posted and false is returned.
			if (select.SelectOptionByText(optionText)) {
				// make the "value" attributes of all buttons of the form identical
				HtmlAgilityPack.HtmlNode form = HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectSingleNode(select.Node, __("ancestor::form"));
				HtmlAgilityPack.HtmlNodeCollection buttons = form.SelectNodes(__(".//button"));
				if (buttons != null && buttons.Count > 1) {
					// Every button gets the first button's value, so buttons valued "a", "b", "c"
					// all become "a".
					string ID = buttons[0].GetAttributeValue("value", "");
					for (int l = 1; l < buttons.Count; l++)
						buttons[l].SetAttributeValue("value", ID);
					}
				
				// The posted response is checked by HandleErrors and then replaces currentDoc.
				currentDoc = HandleErrors(base.Post(form));
				}
			else 
				retval = false;
			return retval;
			}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		protected override void ExecuteDKKKS(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) {
			// Builds a HIKAZ segment with version 1. A successful option selection also posts the
			// page and replaces currentDoc.
			BACSegment seg = new BACSegment(__("HIKAZ"), 1);

			if (SelectAccountOption(executingAccount, __("GiroKonto"))) {
				FillAccountSegment(seg, executingAccount);
				} 
			else {
				foreach (BACSegment camtSeg in CamtSegments) {
					// The bank code must match exactly, while the account number is compared
					// through AreEqualAccountNumbers. The loop stops at the first match, and its
					// four CAMT fields are copied.
					if ((string) camtSeg[__("HIDCAMT"), __("BankCode")] == executingAccount.BankCode && BACAccount.AreEqualAccountNumbers((string) camtSeg[__("HIDCAMT"), __("AccountNumber")], executingAccount.AccountNumber)) {
						seg[__("HICAZZES1"), __("CamtMessageVELSAFENOriginal")] = camtSeg[__("HIDCAMTES1"), __("CamtMessageVELSAFENOriginal")];
						seg[__("HICAZZES1"), __("CamtMessageVELSAFEN")]         = camtSeg[__("HIDCAMTES1"), __("CamtMessageVELSAFEN")];
						seg[__("HICAZZES1"), __("CamtMessagePlain")]         = camtSeg[__("HIDCAMTES1"), __("CamtMessagePlain")];
						seg[__("HICAZZES1"), __("CamtStructuredMessage")]    = camtSeg[__("HIDCAMTES1"), __("CamtStructuredMessage")];
						break;
						}
					}

				// Set in this branch whether or not a CAMT entry matched. Without a match, the
				// CAMT fields stay unset.
				seg[__("AccountNumber"), 1] = executingAccount.AccountNumber;
				seg[__("UserID"), 1]        = contact.UserID;
				}

			// The segment is added to ResponseSegments only after Verify returns.
			seg.Verify();
			transaction.ResponseSegments.Add(seg);
			}
		}
	}
