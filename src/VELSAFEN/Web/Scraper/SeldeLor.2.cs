/*
 * Turns an online-banking overview page into protocol response segments, and fills and posts a web
 * transfer form up to its TAN step. ProcessHKVVB adds an HIUPA segment and then calls
 * ProcessHKVVBDirectAndConsumer. That method reads each account row of currentDoc, adds one HIUPD
 * segment per row to the transaction and records a matching Climb balance segment in _climbs. It
 * then sets the acknowledgement and follows further overview links. ProcessSepaOrderDirect either
 * hands a transfer straight to SubmitTransfer or loads the transfer form, selects the executing
 * account, fills and posts the form, and passes the resulting challenge on. currentDoc is shared
 * state: most steps read the page that the previous Load or Post left there.
 */
namespace VELSAFEN.Web.Scraper
{
    using System;
    using System.Drawing.Imaging;
    using System.Runtime.Versioning;
    using HtmlAgilityPack;
    using HtmlAgilityPackExtensions;
    using VELSAFEN.Net;

    public partial class SeldeLor : BACWebScraper
    {
        /// <summary>
        /// Reads the account table of the current page and adds one HIUPD segment per account to
        /// transHKVVB. Each account also gets a Climb balance segment in _climbs. The method then
        /// sets the acknowledgement and may load up to three follow-up pages, so currentDoc
        /// afterwards can differ from the page it started with.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected void ProcessHKVVBDirectAndConsumer(BACTransaction transHKVVB)
        {
            // A page without any account row is treated as a failed overview and ends the whole
            // step with a ScrapeException.
            if (currentDoc.DocumentNode.SelectNodes((@"//tr[@class=""tablesaldeso""]")) == null)
            {
                throw new ScrapeException((@"15020"), (@"Anderes Problem bei HKSAL während eines HVPD.\nVermutlich zu viele (nicht aktualisierte) HVPDs verschickt."));
            }

            HtmlNodeCollection hkvvbResults = currentDoc.DocumentNode.SelectNodes((@"//tr[@class=""tablesaldeso""]"));
            // The owner name comes from the first strong element in a content paragraph and is
            // shared by every account row below.
            string accountOwner = Utilities.HtmlDecode(((currentDoc.SafeSelectSingleNode((@"//p[@class=""content""]/strong"))).InnerText.Trim()));
            int i = accountOwner.IndexOf((@"<br>"));
            // Only a "<br>" after position 0 cuts the name: "Max<br>Extra" becomes "Max", while a
            // string that starts with "<br>" stays unchanged.
            if (i > 0)
            {
                accountOwner = (accountOwner).Substring(0, (i));
            }

            foreach (HtmlNode hkvvbResult in hkvvbResults)
            {
                // Rows without a second cell are skipped entirely, so they produce neither an
                // HIUPD nor a Climb segment.
                if ((hkvvbResult.SelectSingleNode((@"td[2]"))) != null)
                {
                    BACSegment hiupd = (new BACSegment((@"HIUPD"), ((short)(3))));
                    HtmlNode ibanAndBic = hkvvbResult.SelectSingleNode((@"td[1]"));
                    if (ibanAndBic != null)
                    {
                        string iban = Utilities.HtmlDecode(((ibanAndBic).InnerText.Trim()));
                        string bic = ((@""));
                        // The first cell may hold "IBAN:BIC". For example, "DE12...:ABCDEFGH"
                        // splits into iban "DE12..." and bic "ABCDEFGH". With no colon, or a colon
                        // at position 0, the whole text stays in iban and bic stays empty.
                        i = iban.IndexOf(((@":")));
                        if (i > 0)
                        {
                            bic = (iban).Substring(((int)((i + 1))));
                            iban = (iban).Substring(0, (i));
                        }

                        // The literal "IBAN" is removed from both parts, but surrounding spaces
                        // are left as they are.
                        iban = (iban).Replace(((@"IBAN")), ((@"")));
                        bic = (bic).Replace(((@"IBAN")), ((@"")));
                        hiupd[((@"iaccount")), ((@"0"))] = (object)(iban);
                        if (!(String.IsNullOrEmpty(bic)))
                        {
                            hiupd[((@"iaccount")), ((@"2"))] = (object)(bic);
                        }
                        else
                        {
                            // When the cell carries no BIC, the contact's bank code fills element
                            // 2 instead, so that element is always set.
                            hiupd[((@"iaccount")), ((@"2"))] = (object)(contact.BankCode);
                        }

                        hiupd[((@"iaccount")), ((@"3"))] = (object)((@"EUR"));
                        hiupd[((@"KTInh")), ((int)(1))] = (object)(contact.UserID);
                        hiupd[((@"KTName1")), ((int)(1))] = (object)((@"GALRATORBANK"));
                        String accno = Utilities.HtmlDecode(((hkvvbResult.SafeSelectSingleNode((@"td[2]"))).InnerText.Trim()));
                        hiupd[((@"AccNameCust")), ((int)(1))] = (object)(accno);
                        
                        BACWebScraper.SetAccountOwner(hiupd, accountOwner);

                        // The set of transactions the account advertises depends on the row. An
                        // IBAN longer than 10 characters gets two codes. An account name
                        // containing "ZAHLUNGSVERKEHR", in any letter case, gets one code and a
                        // detail page load. Every other row gets three codes.
                        if ((iban).Length > 10)
                        {
                            Utilities.AppendTransactionsToUpd(hiupd, new string[] { "DAUE_DC_HKVVB", "SEPA_DC_HKVVB" } );
                        }
                        else if ((accno).ToUpper().Contains((@"ZAHLUNGSVERKEHR")))
                        {
                            Utilities.AppendTransactionsToUpd(hiupd, new string[] { "DAUE_DC_HKVVB" } );
                            // Only a visible input in the third cell counts as the detail button;
                            // its onclick value is resolved against LastResponseUri as a relative
                            // URL.
                            HtmlNode button = hkvvbResult.SelectSingleNode((@"td[3]/input[not(@type) or @type!=""hidden""]"));
                            if (button == null)
                            {
                                if (this.Ticket != null)
                                {
                                    this.Ticket.Trace(BACMonitorTraceLevel.Error, (@"Gesuchtes Konto: Zahlungsverkehr hat keine Detailansicht."));
                                }
                            }
                            else
                            {
                                string targetUrl = button.GetAttributeValue((@"onclick"), "");
                                Load(new Uri(LastResponseUri, targetUrl).AbsoluteUri);
                            }
                        }
                        else
                        {
                            Utilities.AppendTransactionsToUpd(hiupd, new string[] { "DAUE_DC_HKVVB", "GVSD_DC_HKVVBOwnBankAccountWithPOBTransactions", "CKAU_DC_HKCAUD" } );
                        }

                        // The HIUPD segment is added before the balance is parsed below, so an
                        // unparsable balance throws after this account's HIUPD is already in the
                        // response.
                        transHKVVB.ResponseSegments.Add(hiupd);

                        {
                            BACSegment climb = (null);
                            climb = (new BACSegment((@"Climb"), ((short)(6))));
                            // The Climb segment joins _climbs before its fields are filled,
                            // mirroring the account data of the HIUPD above.
                            this._climbs.Add(climb);
                            climb[((@"AccNoCust")), ((@"0"))] = (object)(iban);
                            if (!(String.IsNullOrEmpty(bic)))
                            {
                                climb[((@"AccNoCust")), ((@"2"))] = (object)(bic);
                            }
                            else
                            {
                                climb[((@"AccNoCust")), ((@"2"))] = (object)(contact.BankCode);
                            }

                            climb[((@"AccNoCust")), ((@"3"))] = (object)((@"EUR"));
                            climb[((@"AccNameCust")), ((int)(1))] = (object)(accno);
                            climb[((@"KTName1")), ((int)(1))] = (object)((@"GALRATORBANK"));
                            String valueString = (@"");
                            // ParseDecimal also returns the cell text through valueString, which
                            // is kept below as the _String part of the balance.
                            decimal? value = Utilities.ParseDecimal(((hkvvbResult.SafeSelectSingleNode((@"td[4]"))).InnerText.Trim()), ref valueString);
                            if (value == null)
                            {
                                throw new ScraperErrors.InvalidAmountException((@"Valuta für Konto nicht gefunden!"));
                            }

                            // Amount and sign are stored separately. For example, -12.50 gives
                            // Amount 12.50 and Sign "D", while a value of 0 or above gives Sign
                            // "C".
                            climb[((@"Balance")), ((@"Amount"))] = (object)(Math.Abs(value.Value));
                            climb[((@"Balance")), ((@"Sign"))] = (object)((value.Value < decimal.Zero) ? ((@"D")) : ((@"C")));
                            climb[((@"Balance")), ((@"_Datim"))] = (object)(System.DateTime.Now);
                            climb[((@"Balance")), ((@"_String"))] = (object)(valueString);
                        }
                    }
                }
            }

            // The acknowledgement starts with 3010 (done). It is replaced by 9110 (failed) below
            // whenever the last page is a payment-type page.
            transHKVVB.Acknowledgement = BACWebScraper.Acknowledgement((@"20"), new String[,] { { ((@"3010")), ((@"Auftrag ausgeführt")) } });
            // The check reads LastResponseUri after the loop, so a page loaded inside the loop,
            // such as a detail view, can decide the outcome.
            if (LastResponseUri.AbsoluteUri.Contains((@"BV_ZVPageType")))
            {
                transHKVVB.Acknowledgement = BACWebScraper.Acknowledgement((@"20"), ((@"9110")), ((@"Gewünschte Aktion nicht erfolgreich beendet")));
                return;
            }

            {
                // nextIndex numbers the HIRMS entries added to the acknowledgement. The first hit
                // writes entry "1" and moves to 2. The second check writes at the current index
                // without advancing it.
                int nextIndex = 1;
                {
                    HtmlNode cameleondrawings_link = currentDoc.DocumentNode.SelectSingleNode((@"//p/a[img/@alt=""Mehr Kontoumsätze und Referenzkontoumsätze""]"));
                    if (cameleondrawings_link != null)
                    {
                        // Each link below is searched in the page loaded by the step before, so
                        // the chain only continues through pages that carry the next link.
                        currentDoc = Load(cameleondrawings_link);
                        if (currentDoc.DocumentNode.SelectSingleNode((@"//p[contains(@class,""content"") and contains(text(),""UNT"")]")) != null)
                        {
                            transHKVVB.Acknowledgement[((@"HIRMS")), String.Concat((@""), nextIndex)] = (object)((@"1010"));
                            nextIndex++;
                        }

                        HtmlNode interestable_link = currentDoc.DocumentNode.SelectSingleNode((@"//p/a[img/@alt=""Informationen über weitere Referenzkonten in der laufenden Periode""]"));
                        if (interestable_link != null)
                        {
                            currentDoc = Load(interestable_link);
                            if (currentDoc.DocumentNode.SelectSingleNode((@"//p[contains(text(),""keine weiteren Informationen vorhanden sind"")]")) != null)
                            {
                                transHKVVB.Acknowledgement[((@"HIRMS")), String.Concat((@""), nextIndex)] = (object)((@"1010"));
                            }
                        }

                        // If the interest link was missing, this search runs on the page loaded at
                        // the first link instead.
                        HtmlNode history_link = currentDoc.DocumentNode.SelectSingleNode((@"//p/a[img/@alt=""Kontobewegungen""]"));
                        if (history_link != null)
                        {
                            currentDoc = Load(history_link);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// HIUPA is added before the per-account segments, so it precedes them in ResponseSegments.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void ProcessHKVVB(BACTransaction transHKVVB)
        {
            transHKVVB.ResponseSegments.Add(BACWebScraper.AssembleHIUPA(contact));

            ProcessHKVVBDirectAndConsumer(transHKVVB);
        }

        /// <summary>
        /// Passes all arguments unchanged to ExecuteHKKAZDirect.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void ExecuteHKKAZ(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, bool fAllAccounts, DateTime startDate, DateTime endDate)
        {
            ExecuteHKKAZDirect(bpdSegment, executingAccount, transaction, fAllAccounts, startDate, endDate);
        }

        /// <summary>
        /// Returns at most the first 10 characters of an option's text, trimmed. For example,
        /// "DE12345678 Giro" gives "DE12345678". Account comparisons in ProcessSepaOrderDirect rely
        /// on this prefix.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string ReadOptionText(HtmlNode c)
        {
            string i = (c.InnerText);
            if ((i).Length > 10)
            {
                i = (i).Substring(0, ((int)(10)));
            }

            return (i).Trim();
        }

        /// <summary>
        /// Fills the web transfer form for the first order of sepaMessage and produces a TAN
        /// challenge for it. The OrderContext c carries the scraper, the transaction and the
        /// challenge data to VerifyTanQuery.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected void ProcessSepaOrderDirect(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, BACSepaMessage sepaMessage)
        {
            SeldeLor.OrderContext c = new OrderContext();
            c.scraper = (this);

            c.transaction = transaction;
            HtmlNode challengeLink = currentDoc.DocumentNode.SelectSingleNode((@"//p[2]/a"));
            // Without a link in the second paragraph, the order goes to SubmitTransfer with its
            // execution date, and none of the form handling below runs.
            if (challengeLink == null)
            {
                this.SubmitTransfer(executingAccount, c.transaction, new Order(sepaMessage.Orders[0], new System.Nullable<DateTime>(sepaMessage.ExecutionDate)));
                return;
            }

            currentDoc = Load(challengeLink);
            HtmlNode kontoListElementId = currentDoc.SafeGetElementById((@"listepullKontoInterneKonto"));
            // The form link is loaded a second time. The select box and the form that gets posted
            // both come from this later load.
            currentDoc = Load(challengeLink);

            HtmlSelectBox kontoListElement = new HtmlSelectBox(currentDoc.SafeGetElementById((@"listepullKontoInterneKonto")));
            string selectedIban = ReadOptionText(kontoListElement.GetSelectedOption());

            // Hier den Account auswählen
            if ((selectedIban) != (executingAccount.AccountNumber))
            {
                foreach (HtmlNode option in kontoListElement.GetOptions())
                {
                    selectedIban = ReadOptionText(option);
                    if ((selectedIban) == (executingAccount.AccountNumber) && kontoListElement.SelectOption(option.GetAttributeValue((@"value"), "")))
                    {
                        currentDoc = Post(currentDoc.SafeSelectSingleNode((@"//form")), currentDoc.SafeSelectSingleNode((@"//form//div/input[@class=""submit""]")));
                        break;
                    }

                    // A non-matching option resets selectedIban to null, so leaving the loop
                    // without a match reaches the exception below.
                    selectedIban = null;
                }
            }

            if (selectedIban == null)
            {
                throw new ScrapeException((@"UnrecoverableRequestFehler"), (@"Dieses Konto steht nicht zur Überweisung zur Verfügung"));
            }

            // This copy of the order is built with a null date; only its account, amount and
            // purpose fields are used below.
            Order overriddenOrderData = new Order(sepaMessage.Orders[0], null);
            // Überweisungsdaten eintragen
            string currentBankCode = currentDoc.SafeGetElementById((@"pulltxtKtoNrKredit")).GetAttributeValue((@"value"), "");
            // A prefilled recipient field must already equal the order's IBAN. An empty field is
            // filled in, and any other value aborts the transfer.
            if ((String.IsNullOrEmpty(currentBankCode)))
            {
                currentDoc.SafeGetElementById((@"pulltxtKtoNrKredit")).SetAttributeValue((@"value"), overriddenOrderData.Iban);
            }
            else if ((currentBankCode) != (overriddenOrderData.Iban))
            {
                throw new ScrapeException((@"UnrecoverableRequestFehler"), (@"Dieses Konto steht nicht zur Überweisung zur Verfügung"));
            }

            string currentReference = currentDoc.SafeGetElementById((@"pulltxtPseudoCode")).GetAttributeValue((@"value"), "");
            // The same rule applies to the BIC field: fill it when empty, otherwise require an
            // exact match.
            if ((String.IsNullOrEmpty(currentReference)))
            {
                currentDoc.SafeGetElementById((@"pulltxtPseudoCode")).SetAttributeValue((@"value"), overriddenOrderData.Bic);
            }
            else if ((currentReference) != (overriddenOrderData.Bic))
            {
                throw new ScrapeException((@"UnrecoverableRequestFehler"), (@"Dieses Konto steht nicht zur Überweisung zur Verfügung"));
            }

            if (!(overriddenOrderData.Amount).HasValue)
            {
                throw new ScrapeException((@"UnrecoverableRequestFehler"), (@"Überweisungsbetrag fehlt"));
            }

            // The amount is split across two inputs, its integral part and its fractional part,
            // taken from the order.
            currentDoc.SafeGetElementById((@"pulltxtbetragVorkomma")).SetAttributeValue((@"value"), overriddenOrderData.AmountIntegralPart);
            currentDoc.SafeGetElementById((@"pulltxtbetragNachkomma")).SetAttributeValue((@"value"), overriddenOrderData.AmountFractionalPart);

            // The purpose is written as the element's inner HTML, not as a value attribute.
            currentDoc.SafeGetElementById((@"pulltxtcTextSchlero")).InnerHtml = overriddenOrderData.Purpose;

            currentDoc = Post(currentDoc.SafeSelectSingleNode((@"//form")), currentDoc.SafeSelectSingleNode((@"//form/div/input[@class=""submit""]")));
            HtmlNode tanNumberNode = currentDoc.SafeGetElementById((@"b_52"));
            c.challengeResponseData = new BACChallengeResponseData();
            string tanNumber = tanNumberNode.InnerText.Trim();
            // The challenge text is cut at the first "<br>" after position 0, in the same way as
            // the owner name above.
            int tanNumberEndIndex = tanNumber.IndexOf((@"<br>"));

            if (tanNumberEndIndex > 0)
            {
                tanNumber = tanNumber.Substring(0, (tanNumberEndIndex));
            }

            c.challengeResponseData.Challenge = tanNumber;
            c.challengeResponseData.ChallengeTimestamp = System.DateTime.Now;

            // In the "FS" context, the challenge is returned in an HITAN segment together with an
            // acknowledgement, and the method returns without asking for a TAN. Otherwise the TAN
            // is requested interactively below.
            if ((contact[((@"BID.context"))])==((@"FS")))
            {
                BACSegment hitan = (new BACSegment((@"HITAN"), ((short)(4))));
                hitan[((@"Ta2")), ((int)(1))] = (object)(4);
                hitan[((@"AZTAN")), ((int)(1))] = (object)((@"0482"));
                hitan[((@"HTTAN")), ((int)(1))] = (object)(c.challengeResponseData.Challenge);
                c.transaction.ResponseSegments.Add(hitan);
                c.transaction.Acknowledgement = BACWebScraper.Acknowledgement((@"20"), ((@"3090")), ((@"Weitere Information(en) im Dialog fehlt")));
                return;
            }

            // VerifyTanQuery runs through the dialog data provider on the main thread. After that
            // call, the TAN from contact.GetTan() completes the two-step transaction.
            VELSAFEN.Net.BACBanking.DialogDataProvider.RunInMainThread(new VELSAFEN.Net.BACDialogDataProvider.Action(c.VerifyTanQuery), null);
            FinishTwoStepTransaction(c.transaction.Message, contact.GetTan());
        }
    }
}
