/*
 * Fills a bank's online transfer form from an order, posts it, picks the TAN method and reads the
 * challenge the bank returns. It then either answers the transaction at once with a segment
 * carrying the challenge, or asks for a TAN and finishes the two-step transfer. The form layout is
 * chosen by the prefix of the transfer-type node's value: a domestic form, a SEPA form, or a
 * fallback form for any other value. Steps share state through instance members: currentDoc is
 * replaced after each post, FormFieldPrefix names the element to submit and prefixes the challenge
 * id, and RecipientWarning and RecipientError record a recipient name mismatch.
 */
using System;
using System.Xml.Serialization;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using VELSAFEN.Net;
using HtmlAgilityPackExtensions;
using HtmlAgilityPack;
using StringTable;
using VELSAFEN.Web.Scraper;

namespace VELSAFEN.Web.Scraper
{
    public partial class SeldeLor : BACWebScraper
    {
	/// <summary>
	/// Account c picks the account option, order o supplies every field value, and transaction i
	/// receives either a response segment and acknowledgement or the finished two-step message.
	/// Throws ScrapeException when the order has no amount, the contact has no active TAN method,
	/// or the challenge text is empty.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	void SubmitTransfer(BACAccount c, BACTransaction i, Order o)
	{
	    // Built first so that the later TAN query sees this scraper, this transaction and, once it
	    // is attached, the challenge data.
	    var tanChallenge = new TanChallengeThree();
	    tanChallenge.scraper = this;
	    tanChallenge.transaction = i;

	    // Cleared so that a mismatch noted on an earlier transfer is not reported for this one.
	    RecipientWarning = null;
	    RecipientError = null;

	    SelectAccountOption(c, StringLookup.I2bUn9i30u(22706));

	    var transferTypeNode = currentDoc.SafeSelectSingleNode(StringLookup.I2bUn9i30u(28660));
	    var transferType = transferTypeNode.GetAttributeValue(StringLookup.I2bUn9i30u(10), null);

	    bool domestic = false;
	    bool sepa = false;

	    // At most one of domestic and sepa is set. When neither is, the fallback form below is
	    // filled, and a warning is traced unless the value equals the one expected default.
	    if (transferType.StartsWith(StringLookup.I2bUn9i30u(28794))) {
		domestic = true;
	    } else if (transferType.StartsWith(StringLookup.I2bUn9i30u(28840))) {
		sepa = true;
	    } else if (!transferType.Equals(StringLookup.I2bUn9i30u(28896)) && Ticket != null) {
		Ticket.Trace(BACMonitorTraceLevel.Warning, StringLookup.I2bUn9i30u(28950) + transferType + StringLookup.I2bUn9i30u(29022));
	    }

	    /* Ok, lets first try to fill the necessary values into the html form */
	    if (!o.Amount.HasValue) {
		// A missing amount aborts before any field is written or any request is posted.
		throw new ScrapeException(StringLookup.I2bUn9i30u(8312), StringLookup.I2bUn9i30u(24728));
	    }

	    FormFieldPrefix = null;

	    // Recipient name may differ
	    if (domestic) {
		// The domestic form shows the recipient name instead of taking it as input. A mismatch
		// with the order only sets the warning and error texts and traces them, and the transfer
		// still goes ahead.
		string actualRecipientName = ReadAccountField(StringLookup.I2bUn9i30u(29110));

		// Check that actual recipient name is name listed on customer's servicer
		if (!actualRecipientName.Equals(o.RecipientName)) {
		    // If its not, notify customer, since changes in the recipient name could cause unwanted money transfers

		    RecipientWarning = StringLookup.I2bUn9i30u(29136);
		    RecipientError = StringLookup.I2bUn9i30u(29148);

		    if (Ticket != null) {
			Ticket.Trace(BACMonitorTraceLevel.Warning, StringLookup.I2bUn9i30u(29306) + o.RecipientName + StringLookup.I2bUn9i30u(29352) + actualRecipientName + StringLookup.I2bUn9i30u(29432)
				     + RecipientWarning + StringLookup.I2bUn9i30u(29464));
		    }
		}

		// SEPA orders are checked against IBAN and BIC on the page, and other orders against
		// account number and bank code.
		if (o.IsSepaTransaction) {
		    VerifyAccountNumber(StringLookup.I2bUn9i30u(29526), o.Iban, StringLookup.I2bUn9i30u(29538));
		    VerifyAccountNumber(StringLookup.I2bUn9i30u(29654), o.Bic, StringLookup.I2bUn9i30u(29664));
		} else {
		    VerifyAccountNumber(StringLookup.I2bUn9i30u(29778), o.AcountNumber, StringLookup.I2bUn9i30u(29800));
		    VerifyAccountNumber(StringLookup.I2bUn9i30u(29930), o.BankCode, StringLookup.I2bUn9i30u(29958));
		}

		var amountIntegralField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30072));
		amountIntegralField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.AmountIntegralPart);

		var amountFractionalField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30098));
		amountFractionalField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.AmountFractionalPart);

		var purposeField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30124));
		purposeField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.Purpose);

		var amountField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30160));
		// The combined amount is the integral part, a separator string and the fractional part, so
		// parts 12 and 50 become 12, the separator, then 50.
		amountField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.AmountIntegralPart + StringLookup.I2bUn9i30u(10102) + o.AmountFractionalPart);

		var purposeLineField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30178));
		// The domestic form takes only the first purpose line.
		purposeLineField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.PurposeLines[0]);

		FormFieldPrefix = StringLookup.I2bUn9i30u(30198);
	    } else {
		// Only the element ids differ between the SEPA and fallback forms; the fields filled
		// afterwards are shared.
		HtmlNode recipientField, accountField, bankCodeField;

		if (sepa) {
		    recipientField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30220));

		    if (o.IsSepaTransaction) {
			accountField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30282));
			bankCodeField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30296));

			var executionChoice = new HtmlAgilityPackExtensions.HtmlRadioButtonGroup
			    (currentDoc.SafeSelectNodes(StringLookup.I2bUn9i30u(30306)));
			// Radio index 0 means no execution date and 1 means a date follows, which is then
			// written in a fixed format.
			executionChoice.SelectRadioButton(!o.ExecutionDate.HasValue ? 0 : 1);

			if (o.ExecutionDate.HasValue) {
			    currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30400)).SetAttributeValue(StringLookup.I2bUn9i30u(10), o.ExecutionDate.Value.ToString(StringLookup.I2bUn9i30u(20794)));
			}
		    } else {
			accountField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30442));
			bankCodeField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30460));
		    }
		} else {
		    recipientField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30492));
		    accountField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30546));
		    bankCodeField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30576));
		}

		// The recipient element is told apart by tag name: one kind holds the name as inner
		// content, any other gets it as its value attribute.
		if (recipientField.Name == StringLookup.I2bUn9i30u(30590)) {
		    recipientField.InnerHtml = o.RecipientName;
		} else {
		    recipientField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.RecipientName);
		}

		var accountChoice = new HtmlAgilityPackExtensions.HtmlRadioButtonGroup
		    (currentDoc.SafeSelectNodes(StringLookup.I2bUn9i30u(30610)));

		if (o.IsSepaTransaction) {
		    // Radio index 1 selects IBAN/BIC entry and index 0 selects account number and bank
		    // code, matching the values written next.
		    accountChoice.SelectRadioButton(1);
		    accountField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.Iban);
		    bankCodeField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.Bic);
		} else {
		    accountChoice.SelectRadioButton(0);
		    accountField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.AcountNumber);
		    bankCodeField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.BankCode);
		}

		var amountIntegralField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30680));
		amountIntegralField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.AmountIntegralPart);

		var amountFractionalField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30698));
		amountFractionalField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.AmountFractionalPart);

		var purposeField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30124));
		purposeField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.PurposeLines[0]);

		// Only the fallback form has a second purpose field, so PurposeLines needs at least two
		// entries there.
		if (!sepa) {
		    var secondPurposeField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30716));
		    secondPurposeField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.PurposeLines[1]);
		}

		var amountField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30160));
		amountField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.AmountIntegralPart + StringLookup.I2bUn9i30u(10102)
				      + o.AmountFractionalPart);

		var purposeLineField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30178));
		purposeLineField.SetAttributeValue(StringLookup.I2bUn9i30u(10), o.PurposeLines[0]);

		// Today's date in the current culture's short format, with one separator string swapped
		// for another.
		var currentDate = System.DateTime.Now.ToShortDateString().Replace(StringLookup.I2bUn9i30u(10102), StringLookup.I2bUn9i30u(21884));
		var dateField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30754));
		dateField.SetAttributeValue(StringLookup.I2bUn9i30u(10), currentDate);

		var flagField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30796));
		flagField.SetAttributeValue(StringLookup.I2bUn9i30u(10), StringLookup.I2bUn9i30u(12196));

		var modeField = currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30816));
		modeField.SetAttributeValue(StringLookup.I2bUn9i30u(10), StringLookup.I2bUn9i30u(27384));

		// Bank code followed by account number, e.g. 10020030 and 1234 give 100200301234.
		var accountKey = o.BankCode + o.AcountNumber;

		if (o.IsSepaTransaction) {
		    currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30828)).SetAttributeValue(StringLookup.I2bUn9i30u(10), o.Iban);
		    currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30846)).SetAttributeValue(StringLookup.I2bUn9i30u(10), o.Bic);
		} else {
		    currentDoc.SafeGetElementById(StringLookup.I2bUn9i30u(30862)).SetAttributeValue(StringLookup.I2bUn9i30u(10), accountKey);
		}

		FormFieldPrefix = StringLookup.I2bUn9i30u(30888);
	    }

	    // Checked before the first post so that no form is sent when no TAN method can follow.
	    var tanMethod = contact.GetActiveTanMethod();
	    if (tanMethod == null)
		throw new ScrapeException(StringLookup.I2bUn9i30u(8312), StringLookup.I2bUn9i30u(30908));

	    // The first post submits the filled form through its prefix element, and the reply becomes
	    // currentDoc before it is checked for errors.
	    currentDoc = HandleErrors(Post(currentDoc.SafeGetElementById(FormFieldPrefix), null));

	    CheckDocumentErrors();

	    TanMethodId = tanMethod.ID;

	    // The non-throwing lookup lets pages without a TAN selector skip this step. Only three
	    // method ids map to a selector value; any other leaves the field unchanged.
	    var tanSelection = currentDoc.GetElementbyId(StringLookup.I2bUn9i30u(31054));
	    if (tanSelection != null) {
		if (TanMethodId == StringLookup.I2bUn9i30u(31074)) {
		    tanSelection.SetAttributeValue(StringLookup.I2bUn9i30u(10), StringLookup.I2bUn9i30u(31086));
		} else if (TanMethodId == StringLookup.I2bUn9i30u(25842)) {
		    tanSelection.SetAttributeValue(StringLookup.I2bUn9i30u(10), StringLookup.I2bUn9i30u(31092));
		} else if (TanMethodId == StringLookup.I2bUn9i30u(25908)) {
		    tanSelection.SetAttributeValue(StringLookup.I2bUn9i30u(10), StringLookup.I2bUn9i30u(31098));
		}
	    }

	    // The second post submits the TAN method choice and returns the page holding the
	    // challenge.
	    currentDoc = HandleErrors(Post(currentDoc.SafeGetElementById(FormFieldPrefix), null));

	    // The challenge element's id is the form prefix plus a fixed suffix, so it depends on
	    // which branch ran.
	    HtmlNode challengeNode = currentDoc.SafeGetElementById(FormFieldPrefix + StringLookup.I2bUn9i30u(31104));
	    BACChallengeResponseData challengeResponseData = new BACChallengeResponseData();
	    tanChallenge.challengeResponseData = challengeResponseData;

	    var challenge = challengeNode.InnerText.Trim();

	    if (challenge.Length == 0)
		throw new ScrapeException(StringLookup.I2bUn9i30u(8312), StringLookup.I2bUn9i30u(31114), StringLookup.I2bUn9i30u(31246));

	    // For one method the challenge is the named regex group; if the pattern does not match,
	    // the group value is an empty string.
	    if (TanMethodId.Equals(StringLookup.I2bUn9i30u(31074))) {
		challengeResponseData.Challenge = ChallengeRegex.Match(challenge).Groups[StringLookup.I2bUn9i30u(31300)].Value;
	    } else
		challengeResponseData.Challenge = challenge;

	    challengeResponseData.ChallengeTimestamp = DateTime.Now;

	    // When this contact setting has the given value, no one is asked for a TAN: a segment with
	    // the challenge goes into the transaction's responses with an acknowledgement, and the
	    // method returns without finishing the transfer.
	    if (contact[StringLookup.I2bUn9i30u(25042)] == StringLookup.I2bUn9i30u(10114)) {
		var segment = new BACSegment(StringLookup.I2bUn9i30u(13352), 4);
		segment[StringLookup.I2bUn9i30u(13366), 1] = 4;
		segment[StringLookup.I2bUn9i30u(21216), 1] = StringLookup.I2bUn9i30u(25066);
		segment[StringLookup.I2bUn9i30u(13624), 1] = challengeResponseData.Challenge;

		i.ResponseSegments.Add(segment);
		i.Acknowledgement = Acknowledgement(StringLookup.I2bUn9i30u(12196), StringLookup.I2bUn9i30u(13686), StringLookup.I2bUn9i30u(25092));

		return;
	    }

	    // The TAN query runs on the main thread through the dialog provider, and the contact's TAN
	    // is read only after that call returns.
	    BACBanking.DialogDataProvider.RunInMainThread(new BACDialogDataProvider.Action(tanChallenge.VerifyTanQuery), null);

	    FinishTwoStepTransaction(i.Message, contact.GetTan());
	}
    }
}
