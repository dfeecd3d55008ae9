/*
 * Executes one SEPA order through the portal's HTML transfer form and turns a scraped account page
 * into a statement response segment. ProcessSepaOrderDirectAndConsumer loads the transfer frame,
 * matches the debit account to the executing account, fills recipient, amount, purpose, date and
 * TAN mechanism fields, posts the form and reads the challenge number from the reply. It then
 * either records a deferred SCA segment and returns, or asks for a TAN on the main thread and
 * finishes the two-step transaction. BuildStatementResponse reads the closing balance and every
 * booking table from the page already loaded and adds a HIKAZ segment to the transaction. Both
 * methods read and replace the shared currentDoc field, so each step works on the page left by the
 * previous load or post.
 */
using System;
using System.Collections.Generic;
using VELSAFEN.Net;
using VELSAFEN.Web;
using VELSAFEN.Web.Scraper;
using VELSAFEN.Web.Scraper.Bank;
using HtmlAgilityPack;
using HtmlAgilityPackExtensions;
using VELSAFEN.Net.Swift;

namespace VELSAFEN.Web.Scraper
{
	/// <summary>
	/// Web scraper for the Galrator online banking portal.
	/// </summary>
	public partial class SeldeLor : BACWebScraper
	{
		/// <summary>
		/// Only the first order of the SEPA message is used, and bpdSegment is not read here.
		/// Throws ScrapeException when the debit account, prefilled recipient data, amount, purpose
		/// or TAN method don't fit the portal form.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		protected void ProcessSepaOrderDirectAndConsumer(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, BACSepaMessage sepaMessage)
		{
			// The challenge object carries the scraper and transaction into VerifyTanQuery, which
			// runs near the end of this method.
			TanChallengeTwo challenge = new TanChallengeTwo();
			challenge.scraper = this;
			challenge.transaction = transaction;

			// The fallback passes the same first order and execution date to SubmitTransfer.
			HtmlNode transfersLandingFrameNode = currentDoc.DocumentNode.SelectSingleNode("//frame[@name='oculto']");
			
			if(transfersLandingFrameNode == null) 
			{
				// no SEPA transfer frame: fall back to the regular transfer form
				SubmitTransfer(executingAccount, transaction, new Order(sepaMessage.Orders[0], sepaMessage.ExecutionDate));
				return;
			}
			// currentDoc now holds the frame's content, so every later lookup targets the form
			// inside that frame.
			currentDoc = HandleErrors(Load(transfersLandingFrameNode));

			HtmlSelectBox debitAccountSelectBox = new HtmlSelectBox(currentDoc.SafeGetElementById("F_cta_pais_origen"));

			string selectedAccount = ReadOptionText(debitAccountSelectBox.GetSelectedOption());

			// If the preselected option already matches, no repost happens and selectedAccount
			// stays non-null.
			if(selectedAccount != executingAccount.AccountNumber)
			{
				foreach(HtmlNode option in debitAccountSelectBox.GetOptions())
				{
					selectedAccount = ReadOptionText(option);

					// An option counts only if its text matches and selecting it by its value
					// attribute succeeds.
					if(selectedAccount == executingAccount.AccountNumber && debitAccountSelectBox.SelectOption(option.GetAttributeValue("value", "")))
					{
						// repost the form so the selected debit account takes effect
						currentDoc = HandleErrors(
							Post(currentDoc.SafeSelectSingleNode("//form[@name='FORM']"),
							currentDoc.SafeSelectSingleNode("//input[@name='Cmd']")
							)
						);
						break;
					}

					// Cleared after each miss so that selectedAccount ends as null when no option
					// was selected.
					selectedAccount = null;
				}
			}

			// Null here means the loop ran through every option without a successful selection.
			if(selectedAccount == null)
			{
				throw new ScrapeException(AbstractBankScraper.ERROR_IMPLEMENTATION_BREAK, "ORDER_CONTAINING_INVALID_ACCOUNT");
			}

			// The message's execution date is passed on, so the date block below fills it in.
			Order order = new Order(
				sepaMessage.Orders[0],
				sepaMessage.ExecutionDate
			);

			HtmlSelectBox countryCodeSelectBox = new HtmlSelectBox(currentDoc.SafeGetElementById("F_PAIS_DESTINO"));

			countryCodeSelectBox.SelectOption("002");

			// First text field holds the recipient's name.
			string hiddenRecipientName = currentDoc.SafeGetElementById("B_BANCO_DESTINO_MOSTRADO").GetAttributeValue("value", "");

			// An empty field is filled from the order. A differing value aborts. An equal value is
			// left as it is.
			if(String.IsNullOrEmpty(hiddenRecipientName))
			{
				// the logic of this portal doesn't allow to post the mask if some affected preliminary fields are empty
				currentDoc.SafeGetElementById("B_BANCO_DESTINO_MOSTRADO").SetAttributeValue("value", order.RecipientName);
			}
			else if(hiddenRecipientName != order.RecipientName)
			{
				throw new ScrapeException(AbstractBankScraper.ERROR_IMPLEMENTATION_BREAK, "RECIPIENT_NAME_MISMATCH_INFO_AVAILABLE");
			}

			// Second text field holds the recipient's IBAN.
			string hiddenRecipientAccount = currentDoc.SafeGetElementById("B_CTA_MOSTRADO_DESTINO").GetAttributeValue("value", "");

			// Same rule as the name field: empty is filled with order.Iban, a different IBAN
			// aborts.
			if(String.IsNullOrEmpty(hiddenRecipientAccount))
			{
				// the logic of this portal doesn't allow to post the mask if some affected preliminary fields are empty
				currentDoc.SafeGetElementById("B_CTA_MOSTRADO_DESTINO").SetAttributeValue("value", order.Iban);
			}
			else if(hiddenRecipientAccount != order.Iban)
			{
				throw new ScrapeException(AbstractBankScraper.ERROR_IMPLEMENTATION_BREAK, "ACCOUNT_NUMBER_MISMATCH_INFO_AVAILABLE");
			}

			// The amount must be present before it is split across the integral and fractional
			// inputs.
			if(!order.Amount.HasValue)
			{
				throw new ScrapeException(AbstractBankScraper.ERROR_IMPLEMENTATION_BREAK, "INSTANT_PAYMENT_REQUIRES_CENTS_SPECIFIED_BUT_NOT_AVAILABLE");
			}

			currentDoc.SafeGetElementById("F_PTE_IMP_ENT").SetAttributeValue("value", order.AmountIntegralPart);
			currentDoc.SafeGetElementById("F_PTE_IMP_DEC").SetAttributeValue("value", order.AmountFractionalPart);

			// A null or empty purpose aborts before anything is posted.
			if(String.IsNullOrEmpty(order.Purpose))
			{
				throw new ScrapeException(AbstractBankScraper.ERROR_IMPLEMENTATION_BREAK, "ORDER_MISSES_MANDATORY_PURPOSE");
			}

			currentDoc.SafeGetElementById("F_PTE_TITULO").InnerHtml = order.Purpose;

			// Without an execution date, the radio group and date fields keep whatever the page
			// delivered.
			if(order.ExecutionDate.HasValue)
			{
				HtmlRadioButtonGroup executionDateRbg = new HtmlRadioButtonGroup(currentDoc.SafeSelectNodes("//input[@name='F_UNA_VEZ']"));

				// single execution
				executionDateRbg.SelectRadioButton(1);

				// int.ToString gives no leading zero, so the fifth day is written as "5".
				currentDoc.SafeGetElementById("F_dia").SetAttributeValue("value", order.ExecutionDate.Value.Day.ToString());
				currentDoc.SafeGetElementById("F_mes").SetAttributeValue("value", order.ExecutionDate.Value.Month.ToString());
				currentDoc.SafeGetElementById("F_ano").SetAttributeValue("value", order.ExecutionDate.Value.Year.ToString());
			}

			// we wish two step method "TAN-List" or the iTAN method, if messages don't bear an own SCA element anyway
			BACTwoStepProcedure activeTanMethod = contact.GetActiveTanMethod();

			// Without a mechanism choice, only TAN-List is accepted. Any other ID throws the same
			// exception as the unknown-ID case below.
			if(currentDoc.DocumentNode.SelectNodes("//input[@name='SEC_MECHANI']") == null)
			{
				// SCA method selection is not offered
				if(!activeTanMethod.ID.Equals("998"))		// = TAN-List
				{
					throw new ScrapeException("PIN_TAN_PROCEDURE_NOT_OFFERED", "Selected PIN/TAN method unavailable.");
				}
			}
			else
			{
				HtmlRadioButtonGroup secMechanismSelector = new HtmlRadioButtonGroup(currentDoc.SafeSelectNodes("//input[@name='SEC_MECHANI']"));

				if(activeTanMethod.ID.Equals("998"))		// = TAN-List
				{
					secMechanismSelector.SelectRadioButton(1);
				}
				else if(activeTanMethod.ID.Equals("944"))	// = iTAN-Nummer
				{
					secMechanismSelector.SelectRadioButton(0);
				}
				else
				{
					throw new ScrapeException("PIN_TAN_PROCEDURE_NOT_OFFERED", "Selected PIN/TAN method unavailable.");
				}
			}

			// Post the data
			currentDoc = HandleErrors(
				Post(currentDoc.SafeSelectSingleNode("//form[@name='FORM']"),
				currentDoc.SafeSelectSingleNode("//input[@name='B_ENVIAR']")
				)
			);

			// On the following page we end up with iTAN number.
			HtmlNode challengeNode = null;

			// The reply element read depends on the same method ID used when posting, so the page
			// must match the chosen mechanism.
			if(activeTanMethod.ID.Equals("998"))		// = TAN-List
			{
				challengeNode = currentDoc.SafeGetElementById("SEC_TANNUMMER");
			}
			else
			{
				challengeNode = currentDoc.SafeGetElementById("SEC_ITAN");
			}

			// for both possibilities per definitionem, we want the number
			BACChallengeResponseData challengeResponseData = new BACChallengeResponseData();
			challenge.challengeResponseData = challengeResponseData;
			
			string challengeString = challengeNode.InnerText.Trim();
			// The text is cut at the first dot only when the dot isn't at position 0. "23."
			// becomes "23", ".5" stays unchanged, and "17" stays "17".
			int dotPosition = challengeString.IndexOf(".");

			if(dotPosition > 0)
			{
				challengeString = challengeString.Substring(0, dotPosition);
			}
			
			challengeResponseData.Challenge = challengeString;
			challengeResponseData.ChallengeTimestamp = DateTime.Now;

			// When this contact entry equals that string, no TAN is asked for. A version 4 HISPA
			// segment carries the challenge as its signature, and the acknowledgement reports
			// segment-wise deferred consent.
			if(contact["selectedRegionLanguage"] == "WECHSELN")
			{
				BACSegment scaSegment = new BACSegment("HISPA", 4);
				scaSegment["SecMethodID", 1] = 4;			// = TAN-List
				scaSegment["Challenge", 1] = "iTAN-NICHT-GEBRAUCHT";
				scaSegment["SCA_Signature", 1] = challengeResponseData.Challenge;
			
				transaction.ResponseSegments.Add(scaSegment);

				// pretend to be done
				transaction.Acknowledgement = BACWebScraper.Acknowledgement(
					BankingCodeCodes.StatusCodes.Segmentweise_nachzureichende_Zustimmung,
					BankingCodeCodes.StatusCodesParameters.OrderPassed,
					"SCA-Challenge defered. Order has been posted to portal.");

				return;
			}
			
			// FinishTwoStepTransaction gets contact.GetTan() only after this call returns.
			BACBanking.DialogDataProvider.RunInMainThread(new BACDialogDataProvider.Action(challenge.VerifyTanQuery), null);

			FinishTwoStepTransaction(transaction.Message, contact.GetTan());
		}

		/// <summary>
		/// currentDoc must already hold the statement page. Throws when no booking lines are found.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void BuildStatementResponse(BACSegment statementRequestSegment, BACAccount account, BACTransaction transaction, DateTime fromDate, DateTime toDate)
		{
			BACSwiftStatement swiftStatement = new BACSwiftStatement();

			string endOfDayBalance = currentDoc.SafeSelectSingleNode("//td[@class='cifraVerde' and @width='50%']").InnerText.Trim();

			string endOfDayCurrency = "";
			// The balance cell yields both the amount and the currency, and that currency is used
			// for the opening and closing balance codes.
			decimal? closingBalance = Utilities.ParseDecimal(endOfDayBalance, ref endOfDayCurrency);

			swiftStatement.ClosingBalanceAmount = closingBalance.Value;
			swiftStatement.OpeningBalanceCurrencyCode = endOfDayCurrency;
			swiftStatement.ClosingBalanceCurrencyCode = endOfDayCurrency;
			// For bank code 12345678 and account 0001 this gives "12345678/0001".
			swiftStatement.AccountIdentificationCode = account.BankCode + "/" + account.AccountNumber;
			swiftStatement.StatementNumber = "1/1";
			swiftStatement.TransactionReferenceNumber = "NONREF";

			List<BACSwiftStatementLine> swiftStatementLines = new List<BACSwiftStatementLine>();

			// The union matches either the notice cell or a booking table. Bookings are read
			// unless the first match contains the "informaciones disponibles" text.
			HtmlNode noMatch = currentDoc.DocumentNode.SelectSingleNode("//td[@width='380' and @align='center' and @class='outputAquaFree'] | //table[@bordercolor='#E8EEF7' and @width='95%' and @border='0']");
			
			if((noMatch == null) || !noMatch.InnerText.Contains("informaciones disponibles"))
			{
				foreach(HtmlNode transactionNode in currentDoc.SafeSelectNodes("//table[@bordercolor='#E8EEF7' and @width='95%' and @border='0']"))
				{
					BACSwiftStatementLine swiftStatementLine = new BACSwiftStatementLine(swiftStatement);

					// The cells are read from the booking's own inner table.
					string entryDate = transactionNode.SafeSelectSingleNode(".//table/tr/td[@class='tbAquaDarkMedium']").InnerText.Trim();
					string businessTransactionText = Utilities.HtmlDecode(transactionNode.SafeSelectSingleNode(".//table/tr/td[@class='outputAquaDark']").InnerText.Trim());
					string purpose = transactionNode.SafeSelectSingleNode(".//table/tr/td[@class='tbAquaLarge' and @valign='top']").InnerText.Trim();
					string entryAmount = transactionNode.SafeSelectSingleNode(".//table/tr/td[@class='tbAquaDarkMedium']/p[@class='input']").InnerText.Trim();

					// Entry and validity date both come from the same cell.
					swiftStatementLine.EntryDate = Utilities.ParseDate(entryDate).Value;
					swiftStatementLine.ValidityDate = Utilities.ParseDate(entryDate).Value;
					
					swiftStatementLine.BusinessTransactionText = businessTransactionText;
					swiftStatementLine.Purpose = purpose;

					// closingBalance and endOfDayCurrency are reused per booking. The statement's
					// own balance fields were already set above and keep the page balance.
					closingBalance = Utilities.ParseDecimal(entryAmount, ref endOfDayCurrency);

					if(!closingBalance.HasValue)
					{
						throw new ScraperErrors.InvalidAmountException("ENTRY_AMOUNT_INVALID");
					}

					swiftStatementLine.Amount = closingBalance.Value;
					swiftStatementLine.CurrencyCode = endOfDayCurrency;

					swiftStatementLine.TransactionType = "SCOR";
					swiftStatementLine.CustomerReference = "NONREF";
					// Zero or positive amounts get code 51 and negative ones 20, so -10.00 gives
					// 20 and 0 gives 51.
					swiftStatementLine.BusinessTransactionCode = (closingBalance.Value >= 0 ? 51 : 20);

					// Inserting at index 0 reverses page order, so the last booking table becomes
					// the first line.
					swiftStatementLines.Insert(0, swiftStatementLine);
				}
			}

			// The list is empty both when the notice text is shown and when no booking table
			// exists.
			if(swiftStatementLines.Count == 0)
			{
				throw new ScrapeException("NO_RESULTS_FOR_STATEMENT", AbstractBankScraper.STATEMENT_HAS_NO_RESULTS);
			}

			FillStatement(swiftStatementLines, swiftStatement, fromDate, toDate);

			{
				// The response segment takes the request's version, so the reply version matches
				// the request.
				BACSegment responseMt940Segment = new BACSegment("HIKAZ", statementRequestSegment.Version);
				responseMt940Segment["BookedTransactions", 1] = swiftStatement;
	
				transaction.ResponseSegments.Add(responseMt940Segment);
			}
		}
	}
}
