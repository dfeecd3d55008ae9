/*
 * Fetches one account's balance and movements from a web account portal and stores them, together
 * with later statement documents, in one response segment added to the transaction. ExecuteDKKKU
 * runs as a single forward path over the scraper's currentDoc: follow a link, choose the executing
 * account in a select box, and read the balance. It then pages through transaction rows, moves to
 * a statement page, chooses the account again and loads each statement link while a PdfLinkState
 * handler is attached to PostResponse. A ScrapeContext carries the account, start date, segment
 * and movement counter through these steps. There are three exits, and each one calls Verify on
 * the segment and adds it to transaction.ResponseSegments.
 */
using System;
using VELSAFEN.Net;
using HtmlAgilityPack;
using HtmlAgilityPackExtensions;

namespace VELSAFEN.Web.Scraper
{
    public partial class SeldeLor : BACWebScraper
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void ExecuteDKKKU(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, DateTime startDate, DateTime endDate)
        {
            // The context holds a new response segment. bpdSegment is read only to get the default
            // look-back length in days.
            var context = new ScrapeContext();
            context.executingAccount = executingAccount;
            context.startDate = startDate;
            context.segment = new BACSegment(StringTable.StringLookup.I2bUn9i30u(35560), 1);

            // Find linked account and click on it
            var documentNode = this.currentDoc.DocumentNode.SelectSingleNode(StringTable.StringLookup.I2bUn9i30u(35574));
            // If the link node or its attribute is missing, continueUrl is null and the method
            // throws before any page is loaded.
            var continueUrl = documentNode == null ? null : documentNode.GetAttributeValue(StringTable.StringLookup.I2bUn9i30u(10208), null);
            if (string.IsNullOrEmpty(continueUrl))
            {
                throw new ScrapeException(StringTable.StringLookup.I2bUn9i30u(10506), StringTable.StringLookup.I2bUn9i30u(35692));
            }
            // A relative href is resolved against the last response URI, so it works from the page
            // the server actually returned.
            this.currentDoc = this.Load(new Uri(this.LastResponseUri, continueUrl).AbsoluteUri);
            var list = HtmlWebScraper.SafeSelectSingleNode(this.currentDoc, StringTable.StringLookup.I2bUn9i30u(35790));
            var node = HtmlWebScraper.SafeSelectSingleNode(list, StringTable.StringLookup.I2bUn9i30u(10054));
            // This holds the chosen option's value here. The same variable is reused later for
            // every followed link.
            string flattrUrl = null;
            foreach (var item in node.ChildNodes)
            {
                // Each option's text has one lookup value removed and is HTML-decoded. The part
                // before the first '-' is trimmed and compared exactly with the account number.
                // Options without a '-' are skipped, and the first match wins.
                var str = Utilities.HtmlDecode(item.InnerText.Replace(StringTable.StringLookup.I2bUn9i30u(5088), ""));
                var num = str.IndexOf('-');
                if (num >= 0)
                {
                    str = str.Substring(0, num).Trim();
                    if (str.Equals(context.executingAccount.AccountNumber))
                    {
                        flattrUrl = item.GetAttributeValue(StringTable.StringLookup.I2bUn9i30u(10), null);
                        break;
                    }
                }
            }
            if (string.IsNullOrEmpty(flattrUrl))
            {
                throw new ScrapeException(StringTable.StringLookup.I2bUn9i30u(10506), StringTable.StringLookup.I2bUn9i30u(35838));
            }

            // We need the name of the select box
            var formFields = new HtmlWebScraper.UrlEncodedFormFields(this.currentDoc.Encoding);
            // The select box's own name attribute becomes the form field name, falling back to an
            // empty name if the attribute is missing. The matched option value is sent under that
            // name.
            formFields[node.GetAttributeValue(StringTable.StringLookup.I2bUn9i30u(74), "")] = flattrUrl;

            // The form is posted relative to the list node, and the returned page replaces
            // currentDoc for every step below.
            this.currentDoc = HandleErrors(this.Post(formFields, list));

            // Set dates
            if (context.startDate.Equals(DateTime.MinValue))
            {
                // A MinValue start date means the caller gave no range. For example, a configured
                // value of 90 gives a start date 90 days before today, at midnight.
                context.startDate = DateTime.Today.Subtract(new TimeSpan((int)bpdSegment[StringTable.StringLookup.I2bUn9i30u(14574), StringTable.StringLookup.I2bUn9i30u(14598)], 0, 0, 0));
            }

            if (endDate.Equals(DateTime.MinValue))
            {
                // A missing end date becomes the current time. Booking dates, which have no time
                // part, from today therefore still fall inside the range.
                endDate = DateTime.Now;
            }

            // Account and user of the query
            context.segment[StringTable.StringLookup.I2bUn9i30u(35198), 1] = context.executingAccount.AccountNumber;
            // The same user ID is written into two different segment fields.
            context.segment[StringTable.StringLookup.I2bUn9i30u(35240), 1] = contact.UserID;
            context.segment[StringTable.StringLookup.I2bUn9i30u(35956), 1] = contact.UserID;

            // Current account balance
            var currencyCode = StringTable.StringLookup.I2bUn9i30u(22014);
            // currencyCode starts with a default and is passed by ref, so ParseDecimal can replace
            // it. Whatever it holds afterwards is stored as the balance currency.
            var balance = Utilities.ParseDecimal(HtmlWebScraper.SafeSelectSingleNode(this.currentDoc, StringTable.StringLookup.I2bUn9i30u(35986)).InnerText.Trim(), ref currencyCode);
            // The balance is stored as a magnitude plus a separate sign marker. For example,
            // -12.50 becomes 12.50 with the negative marker. A null parse result becomes 0 with
            // the non-negative marker.
            context.segment[StringTable.StringLookup.I2bUn9i30u(35164), StringTable.StringLookup.I2bUn9i30u(17120)] = Math.Abs(balance.GetValueOrDefault());
            context.segment[StringTable.StringLookup.I2bUn9i30u(35164), StringTable.StringLookup.I2bUn9i30u(22268)] = (balance.GetValueOrDefault() < decimal.Zero) ? StringTable.StringLookup.I2bUn9i30u(22320) : StringTable.StringLookup.I2bUn9i30u(22314);
            context.segment[StringTable.StringLookup.I2bUn9i30u(35164), StringTable.StringLookup.I2bUn9i30u(17134)] = currencyCode;
            context.segment[StringTable.StringLookup.I2bUn9i30u(35164), StringTable.StringLookup.I2bUn9i30u(22326)] = DateTime.Now;
            // The movement counter starts at zero here. Context, including this counter, is later
            // handed to the statement handler through pdfState.
            context.mvmntIndex = 0;

            // Collect transactions, page by page
            if (this.currentDoc.DocumentNode.SelectSingleNode(StringTable.StringLookup.I2bUn9i30u(36146)) == null)
            {
                while (true)
                {
                    foreach (var row in this.currentDoc.DocumentNode.SelectNodes(StringTable.StringLookup.I2bUn9i30u(21716)))
                    {
                        DateTime? bookingDate = null;
                        var s = Utilities.HtmlDecode(HtmlWebScraper.SafeSelectSingleNode(row, StringTable.StringLookup.I2bUn9i30u(22620)).InnerText.Trim());
                        int day;
                        int month;
                        int year;
                        // The date text is read by position: characters 0–1 are the day, 3–4 the
                        // month and 6–9 the year. Characters 2 and 5 are skipped whatever they
                        // are. A row whose text does not parse gets no booking date and is
                        // skipped.
                        if (!string.IsNullOrEmpty(s) && int.TryParse(s.Substring(0, 2), out day) && int.TryParse(s.Substring(3, 2), out month) && int.TryParse(s.Substring(6, 4), out year))
                        {
                            bookingDate = new DateTime(year, month, day);
                        }
                        // Both ends of the range are inclusive.
                        if (bookingDate.HasValue && (bookingDate.Value >= context.startDate) && (bookingDate.Value <= endDate))
                        {
                            var index = context.mvmntIndex;
                            // The counter is raised before it is used, so the first stored
                            // movement's key is the prefix followed by 1, then 2, and so on. The
                            // counter ends equal to the number of stored movements.
                            context.mvmntIndex = index + 1;
                            context.segment[StringTable.StringLookup.I2bUn9i30u(36292) + context.mvmntIndex, StringTable.StringLookup.I2bUn9i30u(36342)] = context.executingAccount.AccountNumber;
                            context.segment[StringTable.StringLookup.I2bUn9i30u(36292) + context.mvmntIndex, StringTable.StringLookup.I2bUn9i30u(36366)] = bookingDate;
                            context.segment[StringTable.StringLookup.I2bUn9i30u(36292) + context.mvmntIndex, StringTable.StringLookup.I2bUn9i30u(36398)] = bookingDate;
                            context.segment[StringTable.StringLookup.I2bUn9i30u(36292) + context.mvmntIndex, StringTable.StringLookup.I2bUn9i30u(36424)] = bookingDate;
                            var amount = Utilities.ParseDecimal(HtmlWebScraper.SafeSelectSingleNode(row, StringTable.StringLookup.I2bUn9i30u(26246)).InnerText.Trim());
                            context.segment[StringTable.StringLookup.I2bUn9i30u(36292) + context.mvmntIndex, StringTable.StringLookup.I2bUn9i30u(36466)] = Math.Abs(amount.Value);
                            context.segment[StringTable.StringLookup.I2bUn9i30u(36292) + context.mvmntIndex, StringTable.StringLookup.I2bUn9i30u(36508)] = (amount.Value < decimal.Zero) ? StringTable.StringLookup.I2bUn9i30u(22320) : StringTable.StringLookup.I2bUn9i30u(22314);
                            // Each movement gets the fixed default currency, not the currency
                            // parsed from the balance.
                            context.segment[StringTable.StringLookup.I2bUn9i30u(36292) + context.mvmntIndex, StringTable.StringLookup.I2bUn9i30u(36582)] = StringTable.StringLookup.I2bUn9i30u(22014);
                            var name = VELSAFEN.Net.Tools.ConvertStringToHBCI(Utilities.HtmlDecode(row.SelectSingleNode(StringTable.StringLookup.I2bUn9i30u(22160)).InnerText), true).Trim();
                            var purpose = VELSAFEN.Net.Tools.ConvertStringToHBCI(Utilities.HtmlDecode(row.SelectSingleNode(StringTable.StringLookup.I2bUn9i30u(22732)).InnerText), true).Trim();
                            // When no name is found, a non-empty purpose is moved into the name
                            // field. The purpose then gets the fallback value below, so the same
                            // text is never stored in both fields.
                            if (string.IsNullOrEmpty(name))
                            {
                                if (string.IsNullOrEmpty(purpose))
                                {
                                    name = StringTable.StringLookup.I2bUn9i30u(5088);
                                }
                                else
                                {
                                    name = purpose;
                                    purpose = null;
                                }
                            }
                            if (string.IsNullOrEmpty(purpose))
                            {
                                purpose = StringTable.StringLookup.I2bUn9i30u(5088);
                            }
                            context.segment[StringTable.StringLookup.I2bUn9i30u(36292) + context.mvmntIndex, StringTable.StringLookup.I2bUn9i30u(36632)] = name;
                            context.segment[StringTable.StringLookup.I2bUn9i30u(36292) + context.mvmntIndex, StringTable.StringLookup.I2bUn9i30u(36686)] = purpose;
                            context.segment[StringTable.StringLookup.I2bUn9i30u(36292) + context.mvmntIndex, StringTable.StringLookup.I2bUn9i30u(36740)] = StringTable.StringLookup.I2bUn9i30u(5088);
                            context.segment[StringTable.StringLookup.I2bUn9i30u(36292) + context.mvmntIndex, StringTable.StringLookup.I2bUn9i30u(36794)] = StringTable.StringLookup.I2bUn9i30u(5088);
                            context.segment[StringTable.StringLookup.I2bUn9i30u(36292) + context.mvmntIndex, StringTable.StringLookup.I2bUn9i30u(36848)] = true;
                        }
                    }
                    // Paging goes on only while the page has a next link with a non-empty href.
                    var nextLink = this.currentDoc.DocumentNode.SelectSingleNode(StringTable.StringLookup.I2bUn9i30u(36888));
                    if (nextLink == null)
                    {
                        break;
                    }
                    flattrUrl = nextLink.GetAttributeValue(StringTable.StringLookup.I2bUn9i30u(10208), null);
                    if (string.IsNullOrEmpty(flattrUrl))
                    {
                        break;
                    }
                    // The href is HTML-decoded before resolving, so entity-encoded characters in
                    // the query string become their real characters.
                    this.currentDoc = HandleErrors(this.Load(new Uri(this.LastResponseUri, Utilities.HtmlDecode(flattrUrl)).AbsoluteUri));
                    var pageInfo = this.currentDoc.DocumentNode.SelectSingleNode(StringTable.StringLookup.I2bUn9i30u(36944));

                    // Paging stops when the newly loaded page's info text contains this marker.
                    // Rows on that page are not read.
                    if (pageInfo != null && pageInfo.InnerText.Contains(StringTable.StringLookup.I2bUn9i30u(37052)))
                    {
                        break;
                    }
                }
            }

            // From here the method leaves the transaction pages and follows a link toward the
            // statement area. A missing href throws.
            flattrUrl = Utilities.HtmlDecode(HtmlWebScraper.SafeSelectSingleNode(this.currentDoc, StringTable.StringLookup.I2bUn9i30u(37082)).GetAttributeValue(StringTable.StringLookup.I2bUn9i30u(10208), null));
            if (string.IsNullOrEmpty(flattrUrl))
            {
                throw new ScrapeException(StringTable.StringLookup.I2bUn9i30u(10506), StringTable.StringLookup.I2bUn9i30u(37190));
            }
            this.currentDoc = HandleErrors(this.Load(new Uri(this.LastResponseUri, flattrUrl).AbsoluteUri));

            var notice = this.currentDoc.DocumentNode.SelectSingleNode(StringTable.StringLookup.I2bUn9i30u(26030));
            // This is the same marker later checked on the statement list. When the notice shows
            // it, the method ends early with what has been collected so far.
            if ((notice != null) && notice.InnerText.Contains(StringTable.StringLookup.I2bUn9i30u(37250)))
            {
                context.segment.Verify();
                transaction.ResponseSegments.Add(context.segment);
                return;
            }

            // This is a second link, followed to the page holding the statement account selection
            // form.
            flattrUrl = Utilities.HtmlDecode(HtmlWebScraper.SafeSelectSingleNode(this.currentDoc, StringTable.StringLookup.I2bUn9i30u(37326)).GetAttributeValue(StringTable.StringLookup.I2bUn9i30u(10208), null));
            if (string.IsNullOrEmpty(flattrUrl))
            {
                throw new ScrapeException(StringTable.StringLookup.I2bUn9i30u(10506), StringTable.StringLookup.I2bUn9i30u(37380));
            }

            this.currentDoc = HandleErrors(this.Load(new Uri(this.LastResponseUri, flattrUrl).AbsoluteUri));
            list = HtmlWebScraper.SafeSelectSingleNode(this.currentDoc, StringTable.StringLookup.I2bUn9i30u(37496));

            formFields = new HtmlWebScraper.UrlEncodedFormFields(this.currentDoc.Encoding);
            // The form gets one fixed field and one field taken from an option's value attribute,
            // falling back to a lookup default when the attribute is absent.
            formFields[StringTable.StringLookup.I2bUn9i30u(37560)] = StringTable.StringLookup.I2bUn9i30u(37606);
            formFields[StringTable.StringLookup.I2bUn9i30u(37612)] = HtmlWebScraper.SafeSelectSingleNode(list, StringTable.StringLookup.I2bUn9i30u(37670)).GetAttributeValue(StringTable.StringLookup.I2bUn9i30u(10), StringTable.StringLookup.I2bUn9i30u(37736));
            flattrUrl = null;
            // The account is matched the same way as in the first select box: the text before the
            // first '-' must equal the account number.
            foreach (var option in HtmlWebScraper.SafeSelectSingleNode(list, StringTable.StringLookup.I2bUn9i30u(37758)).ChildNodes)
            {
                var optionText = Utilities.HtmlDecode(option.InnerText.Replace(StringTable.StringLookup.I2bUn9i30u(5088), ""));
                var separatorIndex = optionText.IndexOf('-');
                if (separatorIndex >= 0)
                {
                    optionText = optionText.Substring(0, separatorIndex).Trim();
                    if (optionText.Equals(context.executingAccount.AccountNumber))
                    {
                        flattrUrl = option.GetAttributeValue(StringTable.StringLookup.I2bUn9i30u(10), null);
                        break;
                    }
                }
            }

            if (string.IsNullOrEmpty(flattrUrl))
            {
                // Success - though no transactions.
                context.segment.Verify();
                transaction.ResponseSegments.Add(context.segment);
                return;
            }

            // The chosen option value is posted under a fixed field name. This differs from the
            // first form, where the name came from the select box.
            formFields[StringTable.StringLookup.I2bUn9i30u(37818)] = flattrUrl;
            this.currentDoc = HandleErrors(this.Post(formFields, list));

            var statementList = HtmlWebScraper.SafeSelectSingleNode(this.currentDoc, StringTable.StringLookup.I2bUn9i30u(37878));
            // The statement loop runs only when the list text lacks the marker. The same marker
            // also ends paging below.
            if (!statementList.InnerText.Contains(StringTable.StringLookup.I2bUn9i30u(37250)))
            {
                var pdfState = new PdfLinkState();
                pdfState.CurrentState = context;
                var rows = HtmlWebScraper.SafeSelectNodes(statementList, StringTable.StringLookup.I2bUn9i30u(37986));
                // The title date starts as DateTime.MinValue. If a page has no rows, the check
                // after the row loop sees MinValue below startDate and stops paging.
                pdfState.pdfTitleDate = new DateTime?(default(DateTime));
                HtmlWeb.PostResponseHandler handler = pdfState.ReadPdfStatement;
                while (true)
                {
                    try
                    {
                        // The handler is attached only while statement links load, inside try, and
                        // is removed in finally. Neither an exception nor the later page load at
                        // the bottom of the loop triggers it.
                        this.PostResponse += handler;
                        foreach (var row in rows)
                        {
                            // pdfState carries the row's date, and it is set before each Load so
                            // the handler sees the date of the statement being loaded.
                            pdfState.pdfTitleDate = Utilities.ParseDate(HtmlWebScraper.SafeSelectSingleNode(row, StringTable.StringLookup.I2bUn9i30u(38116)).InnerText);
                            // The scan stops at the first row dated before startDate. Later rows
                            // on that page are not loaded, and the check after the finally block
                            // then ends paging too.
                            if (pdfState.pdfTitleDate < pdfState.CurrentState.startDate)
                            {
                                break;
                            }

                            var pdfUrl = Utilities.HtmlDecode(HtmlWebScraper.SafeSelectSingleNode(row, StringTable.StringLookup.I2bUn9i30u(38170)).GetAttributeValue(StringTable.StringLookup.I2bUn9i30u(10208), null));
                            if (!string.IsNullOrEmpty(pdfUrl))
                            {
                                // The loaded document is discarded, so currentDoc stays on the
                                // statement list. The next-link lookup below searches that list
                                // page.
                                this.Load(new Uri(this.LastResponseUri, pdfUrl).AbsoluteUri);
                            }
                        }
                    }
                    finally
                    {
                        this.PostResponse -= handler;
                    }

                    // This repeats the row-level stop condition so that paging ends once an older
                    // statement has been reached.
                    if (pdfState.pdfTitleDate < pdfState.CurrentState.startDate)
                    {
                        break;
                    }

                    var nextLink = this.currentDoc.DocumentNode.SelectSingleNode(StringTable.StringLookup.I2bUn9i30u(36888));
                    if (nextLink == null)
                    {
                        break;
                    }
                    flattrUrl = nextLink.GetAttributeValue(StringTable.StringLookup.I2bUn9i30u(10208), null);
                    if (string.IsNullOrEmpty(flattrUrl))
                    {
                        break;
                    }
                    // This load happens after the handler has been removed, so a page of the list
                    // is not passed to ReadPdfStatement.
                    this.currentDoc = HandleErrors(this.Load(new Uri(this.LastResponseUri, Utilities.HtmlDecode(flattrUrl)).AbsoluteUri));
                    statementList = HtmlWebScraper.SafeSelectSingleNode(this.currentDoc, StringTable.StringLookup.I2bUn9i30u(37878));
                    if (statementList.InnerText.Contains(StringTable.StringLookup.I2bUn9i30u(37250)))
                    {
                        break;
                    }
                    // Rows are reselected from the new page before the handler is attached again
                    // at the top of the loop.
                    rows = HtmlWebScraper.SafeSelectNodes(statementList, StringTable.StringLookup.I2bUn9i30u(37986));
                }
            }

            // This is the normal exit after any statement paging. It uses the same verify-then-add
            // step as the two early returns.
            context.segment.Verify();
            transaction.ResponseSegments.Add(context.segment);
        }
    }
}
