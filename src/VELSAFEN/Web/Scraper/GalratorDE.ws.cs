/*
 * Fetches a bank account's transactions from the bank's web pages and turns them into a SWIFT
 * statement, which it adds to the transaction as an HIKAZ response segment. ExecuteHKKAZDirect
 * switches to the requested account if needed, selects it on the print-view page, sets the period,
 * downloads the transactions as CSV and converts the rows with BuildStatementLines. If the
 * print-view link is missing, ExecuteHKKAZConsumer queries the older savings-account page and
 * reads its HTML table through CreateStatementLines. Both paths share the page held in currentDoc,
 * so each step reads the page the previous Load or Post left there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using System.Text.RegularExpressions;
using VELSAFEN.Net;
using VELSAFEN.Net.Swift;
using HtmlAgilityPackExtensions;

namespace VELSAFEN.Web.Scraper
{
    public partial class SeldeLor : BACWebScraper
    {
        #region HKKAZ
        /// <summary>
        /// Account numbers longer than 10 characters are treated as IBANs. The IBAN is used to find
        /// the account's row in the account list, open it and follow the account-switch link, so
        /// that later pages refer to that account. Empty, anything but savings-type accounts, or
        /// unparsable data end in a ScrapeException.
        /// </summary>
        protected void ExecuteHKKAZDirect(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction,
            bool fAllAccounts, DateTime startDate, DateTime endDate)
        {
            // Change default account (if requested account in anonther than the default one)
            if (executingAccount.AccountNumber.Length > 10)
            {
                // Removes every character that is not a letter or digit, such as spaces, so the
                // IBAN can match the compact text in the list's iban cell.
                var strIban = System.Text.RegularExpressions.Regex.Replace(executingAccount.AccountNumber, "[^A-Za-z0-9]", "").Trim();
                var nodeAccountRow = currentDoc.SafeSelectSingleNode("//table[@id='tabAccountList']/tbody/tr[td[@class='iban' and normalize-space()='" + strIban + "']]");
                this.currentDoc = Load(nodeAccountRow.SafeSelectSingleNode("td/a/@href"));
                // An empty handler, attached only while the account-switch page loads and removed
                // in the finally block.
                HtmlWeb.PostResponseHandler postResponse = (request, response, body) =>
                {
                };
                var defaultAccountResult = this.currentDoc.SafeSelectSingleNode("//a[@id='fLinkAccountSwitch']/@href");
                try
                {
                    this.PostResponse += postResponse; this.currentDoc = Load(defaultAccountResult);
                } finally {
                    this.PostResponse -= postResponse;
                }
            }

            #region 1. Try HTML table
            // A) First we try the HTML table download page
            var htmlPage = currentDoc.DocumentNode.SelectSingleNode("//a[@id='printViewLink']");
            // With no print-view link, the whole request goes to the older table-based flow.
            if (htmlPage == null)
            {
                // if we cannot download as HTML, fall back to the old method
                ExecuteHKKAZConsumer(bpdSegment, executingAccount, transaction, fAllAccounts, startDate, endDate);
                return;
            }

            // The print view reports problems with an exclamation-mark icon; its text is shown to
            // the user as is.
            this.currentDoc = HandleErrors(Load(htmlPage));
            var iconEL = currentDoc.DocumentNode.SelectSingleNode("//img[@class='exclamationMarkIcon']");
            if (iconEL != null)
            {
                throw new ScrapeException(ScrapeException.TargetMessageLevel.User, iconEL.InnerText.Trim());
            }

            HtmlSelectBox accountSelectElement = new HtmlSelectBox(currentDoc.SafeGetElementById("accsel"));
            // The select box may start on another account. If its selected text already equals the
            // account number, no search or post is needed.
            string accountNumber = ReadOptionText(accountSelectElement.GetSelectedOption());
            if (accountNumber != executingAccount.AccountNumber)
            {
                // the wrong option is selected - choose our option
                foreach (var listOption in accountSelectElement.GetOptions())
                {
                    accountNumber = ReadOptionText(listOption);
                    // An option counts only if its text matches and SelectOption accepts its
                    // value. Only then is the account form posted with the new selection.
                    if (accountNumber == executingAccount.AccountNumber &&
                        accountSelectElement.SelectOption(listOption.GetAttributeValue("value", "")))
                    {
                        this.currentDoc = Post(currentDoc.SafeSelectSingleNode("//form[@id='form_accsel']"),
                            currentDoc.SafeSelectSingleNode("//select[@id='accsel']"));
                        break;
                    }
                    // Resets the value after each option that was not used, so that it is null
                    // when the loop ends without a match.
                    accountNumber = null;
                }
            }
            // Null here means no option matched, or the matching option could not be selected.
            if (accountNumber == null)
            {
                throw new ScrapeException(ScrapeException.TargetMessageLevel.Internal, "Konto nicht gefunden ");
            }

            #region Try to defer to the Anyway case
            // Accounts whose selected text names one of these savings or credit products are
            // handled by BuildStatementResponse instead of the CSV download.
            if (accountSelectElement.GetSelectedOption().InnerText.Contains("Tagesgeldkonto") ||
                accountSelectElement.GetSelectedOption().InnerText.Contains("ComfortCredit") ||
                accountSelectElement.GetSelectedOption().InnerText.Contains("Online-Tagesgeld") ||
                accountSelectElement.GetSelectedOption().InnerText.EndsWith("Online-Tagesgeld"))
            {
                BuildStatementResponse(bpdSegment, executingAccount, transaction, startDate, endDate);
                return;
            }
            #endregion
            #endregion

            #region 2. Set period and output format
            // Setup period
            if (currentDoc.DocumentNode.SelectNodes("//input[@name='bewegungszeitraum']") != null)
            {
                // note: we don't need to set fAllAccounts, as this is always selected as default!
                HtmlRadioButtonGroup period = new HtmlRadioButtonGroup(currentDoc.SafeSelectNodes("//input[@name='bewegungszeitraum']"));
                // If both dates are unset, the bank's own "last 14 days" choice is used instead of
                // explicit dates.
                if (startDate == DateTime.MinValue && endDate == DateTime.MinValue)
                {
                    // the bank's write last 14 days - take current definition
                    period.SelectRadioButton("LAST");
                    HtmlSelectBox nboDaysAgo = new HtmlSelectBox(currentDoc.SafeGetElementById("umsatzanzeigegeneratecount"));
                    nboDaysAgo.SelectOptionByText("14 Tagen");
                }
                else
                {
                    // set spezial time frame
                    period.SelectRadioButton("DATE");
                    // A missing start date becomes today minus the TGSTOP value found in the
                    // contact's SNC1 bank data, with "14" passed as the fallback argument.
                    if (startDate == DateTime.MinValue)
                    {
                        // load past set time frame from userdb
                        startDate = DateTime.Now.AddDays(-contact.BankData.FindBest("SNC1")["TGSTOP", "14"].ToInt());
                    }
                    if (endDate == DateTime.MinValue)
                    {
                        endDate = DateTime.Now;
                    }
                    // The form takes the day, month and year as separate fields, without zero
                    // padding. A 5th of March becomes "5" and "3".
                    currentDoc.SafeGetElementById("anfangDatumTag").SetAttributeValue("value", startDate.Day.ToString());
                    currentDoc.SafeGetElementById("anfangDatumMonat").SetAttributeValue("value", startDate.Month.ToString());
                    currentDoc.SafeGetElementById("anfangDatumJahr").SetAttributeValue("value", startDate.Year.ToString());
                    currentDoc.SafeGetElementById("endeDatumTag").SetAttributeValue("value", endDate.Day.ToString());
                    currentDoc.SafeGetElementById("endeDatumMonat").SetAttributeValue("value", endDate.Month.ToString());
                    currentDoc.SafeGetElementById("endeDatumJahr").SetAttributeValue("value", endDate.Year.ToString());
                }

                // Posts the account form, passing the formatId select, so the page reflects the
                // chosen period.
                currentDoc = Post(currentDoc.SafeSelectSingleNode("//form[@id='form_accsel']"),
                    currentDoc.SafeSelectSingleNode("//select[@id='formatId']"));
            }
            #endregion

            #region 3. Evaluate HTML Response
            var feedbackNode = currentDoc.DocumentNode.SelectSingleNode("//p[@class='feedbackPanelERROR']");
            // An empty error panel is ignored. The bank's "no transactions" text becomes a
            // warning, and any other text becomes an internal error.
            if (feedbackNode != null && feedbackNode.InnerText.Trim().Length > 0)
            {
                if (feedbackNode.InnerText.Contains("es liegen leider keine Umsätze vor."))
                {
                    throw new ScrapeException(ScrapeException.TargetMessageLevel.Warning, "Für den gewählten Zeitraum liegen keine Umsätze vor.");
                }
                throw new ScrapeException(ScrapeException.TargetMessageLevel.Internal, feedbackNode.InnerText.Trim());
            }
            #endregion

            #region 4. Download CSV File
            string csvDocumentContent = null;
            // The CSV body comes back through the PostResponse event, not as the loaded page. The
            // handler stores it in csvDocumentContent.
            HtmlWeb.PostResponseHandler eval_csv = (request, response, content) =>
               {
                   csvDocumentContent = content.ToString();
               };
            try
            {
                // The handler is attached only around the download load and always detached, so
                // later requests do not overwrite the captured content.
                PostResponse += eval_csv;
                var nodeDownloadCsv = currentDoc.SafeSelectSingleNode("//form[@id='umsatzanzeigedownloadform']");
                this.Load(nodeDownloadCsv);
            }
            finally
            {
                PostResponse -= eval_csv;
            }
            // Still null means the download form produced no response body.
            if (csvDocumentContent == null)
            {
                throw new ScrapeException(ScrapeException.TargetMessageLevel.Internal,
                    "Der Download der CSV-Datei mit den Umsätzen des von Ihnen gewählten Kontos konnte nicht gestartet werden",
                    "Erwartete Antwort von Bankserver zum Download einer CSV-Datei nicht erhalten.");
            }
            #endregion

            #region 5. Convert CSV file to Swift format
            // The CSV uses semicolons, CRLF line ends and a header row, so Rows contains only
            // transaction rows.
            var document = new CsvDocument();
            document.DelimiterCharacter = char.Parse(";");
            document.NewLineSeparator = "\r\n";
            document.OptionColumnsInFirstLine = true;
            document.Load(csvDocumentContent);
            if (document.Rows.Count == 0)
            {
                throw new ScrapeException(ScrapeException.TargetMessageLevel.Warning, "Für den gewählten Zeitraum liegen keine Umsätze vor.");
            }
            var myStatement = new BACSwiftStatement();

            // Identifies the account as bank code and account number joined by a slash. Statement
            // number and reference are fixed values.
            myStatement.AccountIdentificationCode = executingAccount.BankCode + "/" + executingAccount.AccountNumber;
            myStatement.StatementNumber = "999";
            myStatement.TransactionReferenceNumber = "101121/999";
            FillStatement(BuildStatementLines(myStatement, document), myStatement, startDate, endDate);

            // The result goes into a new HIKAZ segment with the request segment's version, and the
            // statement is stored under KTV at index 1.
            var bacSegment = new BACSegment("HIKAZ", bpdSegment.Version); //Da HKKAZ HIKAZ Initialisiert wirde
            bacSegment["KTV", 1] = myStatement;
            transaction.ResponseSegments.Add(bacSegment);
            #endregion
            #endregion
        }
        /// <summary>
        /// Maps each CSV row to a statement line. Columns 0 and 1 hold the entry and value dates,
        /// column 2 the transaction text, column 3 the signed amount with currency, and columns 5
        /// to 20 the purpose lines. An unparsable amount throws InvalidAmountException. An
        /// unparsable date throws when Value is read.
        /// </summary>
        private List<BACSwiftStatementLine> BuildStatementLines(BACSwiftStatement myStatement, CsvDocument document)
        {
            var lines = new List<BACSwiftStatementLine>();
            bool firstRun = true;
            foreach (ArrayList row in document.Rows)
            {
                BACSwiftStatementLine myStatementLine = new BACSwiftStatementLine(myStatement);
                myStatementLine.EntryDate = Utilities.ParseDate(row[0].ToString()).Value;
                myStatementLine.ValidityDate = Utilities.ParseDate(row[1].ToString()).Value;
                myStatementLine.BusinessTransactionText = row[2].ToString();
                string currency = "";
                var amount = Utilities.ParseDecimal(row[3].ToString(), ref currency);
                if (!amount.HasValue)
                {
                    throw new ScraperErrors.InvalidAmountException("Die Umsatzzeile hat keinen gültigen Betrag");
                }
                myStatementLine.Amount = amount.Value;
                myStatementLine.CurrencyCode = currency;
                // The balance column of the first CSV row only is taken as the closing balance. If
                // that cell does not parse, casting the null result throws
                // InvalidOperationException.
                if (firstRun)
                {
                    currency = "";
                    amount = Utilities.ParseDecimal(row[4].ToString(), ref currency);
                    myStatement.ClosingBalanceAmount = (decimal)amount;
                    myStatement.ClosingBalanceCurrencyCode = currency;
                    firstRun = false;
                }

                String line;
                // Copies at most 16 purpose columns, from index 5 to 20. Columns that are missing
                // or null are skipped, so short rows give fewer purpose lines.
                for (int i = 5; i < 21; i++)
                {
                    if (i < row.Count && row[i] != null)
                    {
                        line = row[i].ToString();
                        myStatementLine.PurposeLines.Add(line);
                    }
                }

                myStatementLine.TransactionType = "NDBK";
                myStatementLine.CustomerReference = "NONREF";
                // Credits, and zero amounts, get code 51, and debits get 20. For example, -12.50
                // gives 20 and 0 gives 51.
                myStatementLine.BusinessTransactionCode = (myStatementLine.Amount >= 0) ? (ushort)51 : (ushort)20;

                // Inserting at the front reverses the CSV order. The first CSV row, whose balance
                // became the closing balance, ends up last in the list.
                lines.Insert(0, myStatementLine);
            }
            return lines;
        }
        #region HKKAZ Pre 2012 version (for Tagesgeldkonto - aka Savings)
        /// <summary>
        /// Older flow for savings accounts. It selects the account with the "Insgesamt" option,
        /// sets only a start date, reads the balance and the transaction table, and adds the same
        /// kind of HIKAZ segment as the CSV path. The end date is not entered in the form and is
        /// only passed on to FillStatement.
        /// </summary>
        protected void ExecuteHKKAZConsumer(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction,
            bool fAllAccounts, DateTime startDate, DateTime endDate)
        {
            // SelectAccountOption loads the page for this account, and the rest of the method
            // reads that page.
            SelectAccountOption(executingAccount, "Insgesamt");

            // Setup Period
            if (startDate == DateTime.MinValue)
            {
                // Same default as in the CSV path: today minus the TGSTOP days from SNC1 bank
                // data.
                startDate = DateTime.Now.AddDays(-contact.BankData.FindBest("SNC1")["TGSTOP", "14"].ToInt());
            }
            currentDoc.SafeGetElementById("abfrage_zeitraumvon").SetAttributeValue("value", startDate.ToString("dd.MM.yyyy"));

            // now press the show account button
            var accounttable = currentDoc.SafeGetElementById("content_tagesgeldkonto_uebersicht");
            // The start date is written both into the page field and into the input inside the
            // account table as dd.MM.yyyy, and then the table's form is posted.
            accounttable.SafeSelectSingleNode("input[@name='abfrage_zeitraumvoneingeben']").SetAttributeValue("value", startDate.ToString("dd.MM.yyyy"));
            currentDoc = base.Post(accounttable, null);

            #region 818.1 Evaluate Response
            // Any message in the feedback panel stops processing. The exact "no transactions" text
            // is a warning, and everything else is a user-level error.
            HtmlNode meldungNode = currentDoc.GetElementbyId("feedback_panelMessage_messages");
            if (meldungNode != null)
            {
                string excType = ScrapeException.TargetMessageLevel.User;
                string meldung = Tools.HtmlDecode(meldungNode.InnerText).Trim();
                if (meldung == "Für das ausgewählte Konto existieren keine Umsätze.")
                {
                    excType = ScrapeException.TargetMessageLevel.Warning;
                }
                throw new ScrapeException(excType, meldung);
            }
            #endregion

            #region HKKAZ.1 Evaluate HTML table response
            var myStatement = new BACSwiftStatement();

            string currency = "";
            // The balance comes from the kontostand cell of the yearly-totals table. It is
            // replaced when the first transaction row is read.
            var parsedAmount = Utilities.ParseDecimal(currentDoc.SafeSelectSingleNode("//table[@id='tabellemitjahresumsaetzen']/tbody/tr/td[@class='kontostand']").InnerText, ref currency);
            if (!parsedAmount.HasValue)
            {
                throw new ScraperErrors.InvalidAmountException("Fehler beim Parsen des Kontostands");
            }
            myStatement.ClosingBalanceAmount = parsedAmount.Value;
            myStatement.ClosingBalanceCurrencyCode = currency;
            myStatement.TransactionReferenceNumber = "101121/999";
            myStatement.AccountIdentificationCode = executingAccount.BankCode + "/" + executingAccount.AccountNumber;
            myStatement.StatementNumber = "999";

            // CreateStatementLines is an iterator, so its rows are parsed, and the closing balance
            // overwritten, only as FillStatement consumes it.
            FillStatement(CreateStatementLines(myStatement), myStatement, startDate, endDate);
            // Checked after filling, so an empty table is reported as a warning and not added as
            // an empty segment.
            if (myStatement.StatementLines.Count == 0)
            {
                throw new ScrapeException(ScrapeException.TargetMessageLevel.Warning, "Die Tabelle mit den Umsätzen ist leer.");
            }

            var bacSegment = new BACSegment("HIKAZ", bpdSegment.Version); //Da HKKAZ HIKAZ Initialisiert wirde
            bacSegment["KTV", 1] = myStatement;
            transaction.ResponseSegments.Add(bacSegment);
            #endregion
        }
        /// <summary>
        /// Yields one statement line for each data row of the savings table, reading currentDoc
        /// directly. It uses the first data row's balance cell as the closing balance.
        /// </summary>
        private IEnumerable<BACSwiftStatementLine> CreateStatementLines(BACSwiftStatement myStatement)
        {
            ////*[@id="tagesgeldkonto_ergebnistabelle"]/thead/tr[1] - first row header line (not important)
            ////*[@id="tagesgeldkonto_ergebnistabelle"]/thead/tr[2] - second row header line (Datum / Verwendungszweck / Umsatz / Buchung...)
            ////*[@id="tagesgeldkonto_ergebnistabelle"]/thead/tr[3] - first book row with SubTable
            ////*[@id="tagesgeldkonto_ergebnistabelle"]/thead/tr[4] - second book row with SubTable (sometimes, ending when an empty line appears)
            ////  ending [all tr] with an <tr><td colspan="4">&nbsp;</td></tr>
            var table = currentDoc.SafeGetElementById("tagesgeldkonto_ergebnistabelle");
            HtmlNodeCollection lines;
            var body = table.SelectSingleNode("tbody");
            // Some pages have a tbody and some do not, so rows are taken either from tbody or
            // directly under the table.
            if (body != null)
            {
                lines = body.SelectNodes("tr");
            }
            else
            {
                lines = table.SafeSelectNodes(table.GetXPath() + "/tr");
            }
            bool detectClosingAmount = true;
            uint lineNumber = 0;
            foreach (var lineNode in lines)
            {
                var lineColumns = lineNode.SelectNodes("td");
                // in the first header line the first column is empty
                string firstColumnInnerText = lineColumns == null ? "" : (HtmlEntity.DeEntitize(lineColumns[0].InnerText) ?? "").Trim();
                // Skips header rows, the closing spacer row and any row whose first cell is empty.
                // DeEntitize turns &nbsp; into a non-breaking space, and Trim removes it, so a
                // spacer cell ends up empty.
                if (lineColumns == null || lineColumns.Count < 2 || string.IsNullOrEmpty(firstColumnInnerText))
                {
                    continue;
                }
                // Counts only data rows, so the number in the parse error matches the
                // transaction's position, not the HTML row index.
                lineNumber++;
                var myStatementLine = new BACSwiftStatementLine(myStatement);
                myStatementLine.EntryDate = Utilities.ParseDate(firstColumnInnerText).Value;
                // Both dates come from the first column, so entry date and value date are always
                // equal here.
                myStatementLine.ValidityDate = Utilities.ParseDate(lineColumns[0].InnerText).Value;
                myStatementLine.BusinessTransactionText = HtmlEntity.DeEntitize(lineColumns[2].InnerText);
                var subLineColumns = lineColumns[1].SelectNodes("span/span/p");

                // ignore 'sub-line headers'
                if (subLineColumns != null)
                {
                    foreach (var subLine in subLineColumns)
                    {
                        var innerhtml = subLine.InnerText;
                        // Keeps only the text after the last non-breaking space, dropping a
                        // leading label. For example, "Label:\xA0Text" gives "Text". A paragraph
                        // without one is kept whole.
                        string line = innerhtml.Split(new char[] { '\xA0' /* non-breaking &nbsp; */ }).Last().Trim();
                        myStatementLine.PurposeLines.Add(line);
                    }
                }
                else
                {
                    // Rows without nested paragraphs keep no purpose lines.
                    myStatementLine.PurposeLines.Clear();
                }
                string currency = "";
                var amount = Utilities.ParseDecimal(lineColumns[3].InnerText, ref currency);
                if (!amount.HasValue)
                {
                    throw new InvalidOperationException("Fehler beim Parsen der Transaktion " + lineNumber);
                }
                myStatementLine.Amount = amount.Value;
                myStatementLine.CurrencyCode = currency;
                // Only the first data row supplies the closing balance, from column 4. If that
                // cell fails to parse, reading Value throws.
                if (detectClosingAmount)
                {
                    currency = "";
                    amount = Utilities.ParseDecimal(lineColumns[4].InnerText, ref currency);
                    myStatement.ClosingBalanceAmount = amount.Value;
                    myStatement.ClosingBalanceCurrencyCode = currency;
                    detectClosingAmount = false;
                }
                myStatementLine.TransactionType = "NDBK";
                myStatementLine.CustomerReference = "NONREF";
                // Same coding as the CSV path: 51 for amounts of zero or more, 20 for negative
                // amounts.
                myStatementLine.BusinessTransactionCode = (myStatementLine.Amount >= 0) ? (ushort)51 : (ushort)20;

                // Lines are yielded in table order, unlike the reversed CSV path.
                yield return myStatementLine;
            } // end foreach
        }
        #endregion
    }
}
