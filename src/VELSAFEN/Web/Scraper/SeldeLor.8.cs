/*
 * Sets up a web scraper's shared regexes and state, and turns scraped statement data into booking
 * entries. AddStatementSegment turns one record of text fields into a numbered entry in a
 * BACSegment. StatementLineEnumerator reads statement rows from the scraper's current HTML page
 * and follows next-page links, replacing the owner's currentDoc as it goes. It then sorts the
 * lines by entry date and yields them one at a time. The small nested classes hold the values
 * needed to ask the user for a TAN, to capture CSV responses and to trace response bodies.
 */
#region Using Directives
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using VELSAFEN.Net;
using VELSAFEN.Net.Swift;
using HtmlAgilityPack;
using VELSAFEN.Web.Scraper;
#endregion


namespace VELSAFEN.Web.Scraper {
    public partial class SeldeLor : BACWebScraper {

        /// <summary>
        /// Runs once before the type is first used: it gives every instance the same Segments
        /// collection and an empty start URL, and compiles the five shared regexes from
        /// string-table entries.
        /// </summary>
        static SeldeLor() {
            Segments = new BACSegments();
            startURL = "";
            PrimaryRegex = new Regex(StringTable.StringLookup.I2bUn9i30u(38262));
            ChallengeRegex = new Regex(StringTable.StringLookup.I2bUn9i30u(38326));
            ScrapePatternThree = new Regex(StringTable.StringLookup.I2bUn9i30u(38366));
            QuaternaryRegex = new Regex(StringTable.StringLookup.I2bUn9i30u(38406));
            QuinaryRegex = new Regex(StringTable.StringLookup.I2bUn9i30u(38454));
        }

        /// <summary>
        /// Adds one statement entry to the segment. Returns false when the entry was booked before the start date.
        /// </summary>
        private static bool AddStatementSegment(BACAccount account, BACSegment segment, ref int index, DateTime? referenceDate, DateTime startDate, string[] fields) {
            DateTime? bookingDate = null;
            int day, month;
            // The first two characters are the day and the next two the month, with the year taken
            // from referenceDate, so referenceDate must be non-null. A non-empty field shorter
            // than four characters makes Substring throw, and a bad day/month pair makes the
            // DateTime constructor throw.
            if (!string.IsNullOrEmpty(fields[0]) && int.TryParse(fields[0].Substring(0, 2), out day) && int.TryParse(fields[0].Substring(2, 2), out month)) {
                bookingDate = new DateTime(referenceDate.Value.Year, month, day);
            }
            // An empty or non-numeric booking field falls back to the reference date itself.
            if (!bookingDate.HasValue) {
                bookingDate = referenceDate;
            }
            // The field has no year, so a date past the reference date is taken as last year; with
            // reference 2024-01-10 and "2812", 2024-12-28 becomes 2023-12-28.
            if (DateTime.Compare(bookingDate.Value, referenceDate.Value) > 0) {
                bookingDate = bookingDate.Value.AddYears(-1);
            }
            // Entries older than startDate are rejected before anything is written, so index stays
            // unchanged and the caller sees false.
            if (bookingDate < startDate) {
                return false;
            }
            decimal? amount = Utilities.ParseDecimal(fields[6]);
            DateTime? valueDate = null;
            // The value date uses the same day-month layout as the booking date, read from the
            // sixth field.
            if (!string.IsNullOrEmpty(fields[5]) && int.TryParse(fields[5].Substring(0, 2), out day) && int.TryParse(fields[5].Substring(2, 2), out month)) {
                valueDate = new DateTime(referenceDate.Value.Year, month, day);
            }
            // As with the booking date, a value date later than the reference date belongs to the
            // previous year; a value date after the booking date keeps its year.
            if (!valueDate.HasValue) {
                valueDate = bookingDate;
            } else if (DateTime.Compare(valueDate.Value, referenceDate.Value) > 0) {
                valueDate = valueDate.Value.AddYears(-1);
            }

            // Each entry's keys are this prefix plus the running index, so successive calls write
            // rows prefix1, prefix2 and so on into one segment.
            string prefix = StringTable.StringLookup.I2bUn9i30u(36292);
            // Incremented before writing and passed by ref, so the caller's counter carries across
            // calls; starting from 0, the first entry is number 1.
            index++;
            segment[prefix + index, StringTable.StringLookup.I2bUn9i30u(36342)] = account.AccountNumber;
            segment[prefix + index, StringTable.StringLookup.I2bUn9i30u(36366)] = bookingDate;
            segment[prefix + index, StringTable.StringLookup.I2bUn9i30u(36398)] = valueDate;
            segment[prefix + index, StringTable.StringLookup.I2bUn9i30u(36466)] = amount;
            segment[prefix + index, StringTable.StringLookup.I2bUn9i30u(36582)] = StringTable.StringLookup.I2bUn9i30u(22014);
            // A non-empty eighth field containing the marker string chooses the first constant; an
            // empty field or one without the marker chooses the second.
            segment[prefix + index, StringTable.StringLookup.I2bUn9i30u(36508)] = (!string.IsNullOrEmpty(fields[7]) && fields[7].Contains(StringTable.StringLookup.I2bUn9i30u(38256))) ? StringTable.StringLookup.I2bUn9i30u(22314) : StringTable.StringLookup.I2bUn9i30u(22320);

            // The purpose joins the second field with the third (behind a separator, and only when
            // the third is non-empty), converts it with ConvertStringToHBCI and wraps it at 80
            // characters.
            string[] purposeLines = Utilities.WrapText(Tools.ConvertStringToHBCI(fields[1] + (string.IsNullOrEmpty(fields[2]) ? "" : StringTable.StringLookup.I2bUn9i30u(5088) + fields[2]), false), 80);
            // At most four wrapped lines are kept and any further ones are dropped; if wrapping
            // yields two lines, slots three and four get the same filler string used as the
            // separator.
            segment[prefix + index, StringTable.StringLookup.I2bUn9i30u(36632)] = (purposeLines.Length > 0) ? purposeLines[0] : StringTable.StringLookup.I2bUn9i30u(5088);
            segment[prefix + index, StringTable.StringLookup.I2bUn9i30u(36686)] = (purposeLines.Length > 1) ? purposeLines[1] : StringTable.StringLookup.I2bUn9i30u(5088);
            segment[prefix + index, StringTable.StringLookup.I2bUn9i30u(36740)] = (purposeLines.Length > 2) ? purposeLines[2] : StringTable.StringLookup.I2bUn9i30u(5088);
            segment[prefix + index, StringTable.StringLookup.I2bUn9i30u(36794)] = (purposeLines.Length > 3) ? purposeLines[3] : StringTable.StringLookup.I2bUn9i30u(5088);
            segment[prefix + index, StringTable.StringLookup.I2bUn9i30u(36848)] = true;
            return true;
        }

        /// <summary>
        /// Always returns true after setting the Referer header to the absolute URI of the last
        /// response.
        /// </summary>
        private bool SetRefererFromLastResponse(BACHttpWebRequest request) {
            request.SetReferer(LastResponseUri.AbsoluteUri);
            return true;
        }

        /// <summary>
        /// Carries the scraper, challenge data and transaction as fields so VerifyTanQuery needs no
        /// arguments; all three must be set before it is called.
        /// </summary>
        private sealed class OrderContext {
            public SeldeLor scraper;
            public BACChallengeResponseData challengeResponseData;
            public BACTransaction transaction;

            internal void VerifyTanQuery() {
                // Asks the dialog provider for a TAN with no parent window handle, the contact's
                // active TAN method and the transaction's order segment; Cancel aborts with a
                // ScrapeException, and every other result returns normally.
                if (BACBanking.DialogDataProvider.QueryTAN(IntPtr.Zero, scraper.contact, challengeResponseData, scraper.contact.GetActiveTanMethod(), transaction.OrderSegment) == BACDialogResults.Cancel) {
                    throw new ScrapeException(StringTable.StringLookup.I2bUn9i30u(10506), StringTable.StringLookup.I2bUn9i30u(48448));
                }
            }
        }

        /// <summary>
        /// Same fields and TAN check as OrderContext.
        /// </summary>
        private sealed class TanChallengeTwo {
            public SeldeLor scraper;
            public BACChallengeResponseData challengeResponseData;
            public BACTransaction transaction;

            internal void VerifyTanQuery() {
                if (BACBanking.DialogDataProvider.QueryTAN(IntPtr.Zero, scraper.contact, challengeResponseData, scraper.contact.GetActiveTanMethod(), transaction.OrderSegment) == BACDialogResults.Cancel) {
                    throw new ScrapeException(StringTable.StringLookup.I2bUn9i30u(10506), StringTable.StringLookup.I2bUn9i30u(48448));
                }
            }
        }

        /// <summary>
        /// csvDocumentContent keeps its earlier value, null if never set, when a response has any
        /// other content type.
        /// </summary>
        private sealed class CsvResponseCapture {
            public string csvDocumentContent;

            internal void CaptureCsvResponse(BACHttpWebRequest request, BACHttpWebResponse response, StringBuilder traceBuffer) {
                // The content type is lower-cased before being compared with each of the two
                // accepted values.
                if (response.ContentType.ToLower().Equals(StringTable.StringLookup.I2bUn9i30u(48550))
                     || response.ContentType.ToLower().Equals(StringTable.StringLookup.I2bUn9i30u(48598))) {
                    // Reads the whole response stream with a fixed encoding from the string table,
                    // so the stream is consumed here.
                    csvDocumentContent = new StreamReader(response.GetResponseStream(), System.Text.Encoding.GetEncoding(StringTable.StringLookup.I2bUn9i30u(48618))).ReadToEnd();
                    HtmlAgilityPackExtensions.CryptoTrace.AppendNameValueCrLf(traceBuffer, StringTable.StringLookup.I2bUn9i30u(388), response.ContentType, false);
                    HtmlAgilityPackExtensions.CryptoTrace.AppendNameValueCrLf(traceBuffer, StringTable.StringLookup.I2bUn9i30u(408), csvDocumentContent, true);
                }
            }
        }

        [Serializable]
        private sealed class ResponseHandlers {
            /// <summary>
            /// Single shared instance whose methods back the cached static delegates.
            /// </summary>
            public static readonly ResponseHandlers Instance = new ResponseHandlers();
            public static HtmlWeb.PostResponseHandler postResponseHandler;
            /// <summary>
            /// Filled lazily by StatementLineEnumerator.MoveNext on first use and reused for later
            /// sorts.
            /// </summary>
            public static Comparison<BACSwiftStatementLine> lineComparison;

            /// <summary>
            /// Copies the full response stream into memory and appends the content type and then
            /// the raw bytes to the trace buffer.
            /// </summary>
            internal void TraceResponseBody(BACHttpWebRequest request, BACHttpWebResponse response, StringBuilder traceBuffer) {
                HtmlAgilityPackExtensions.CryptoTrace.AppendNameValueCrLf(traceBuffer, StringTable.StringLookup.I2bUn9i30u(388), response.ContentType, false);
                Stream responseStream = response.GetResponseStream();
                MemoryStream body = new MemoryStream();
                int count;
                byte[] buffer = new byte[500];
                // Read returns 0 only at end of stream, and each pass writes just the count bytes
                // actually read, so short reads are handled.
                while ((count = responseStream.Read(buffer, 0, buffer.Length)) > 0) {
                    body.Write(buffer, 0, count);
                }
                byte[] content = body.ToArray();
                HtmlAgilityPackExtensions.CryptoTrace.AppendNameValueCrLf(traceBuffer, StringTable.StringLookup.I2bUn9i30u(48642), content, false);
            }

            /// <summary>
            /// Orders by EntryDate alone; List.Sort is not stable, so lines with equal entry dates
            /// may come out in any order.
            /// </summary>
            internal int CompareEntryDates(BACSwiftStatementLine x, BACSwiftStatementLine y) {
                return x.EntryDate.CompareTo(y.EntryDate);
            }
        }

        /// <summary>
        /// A hand-written iterator that is both the sequence and its enumerator; state 0 means
        /// ready to start, -3 inside the sorted list, 1 just yielded a line, and -1 running or
        /// done.
        /// </summary>
        private sealed class StatementLineEnumerator : IEnumerable<BACSwiftStatementLine>, IEnumerator<BACSwiftStatementLine> {
            private int state;
            private BACSwiftStatementLine current;
            /// <summary>
            /// GetEnumerator reuses this object only when called on the thread that created it.
            /// </summary>
            private int initialThreadId;
            public SeldeLor owner;
            private BACSwiftStatement statement;
            /// <summary>
            /// Copied into statement by GetEnumerator; each parsed line is built against statement.
            /// </summary>
            public BACSwiftStatement statementSource;
            private List<BACSwiftStatementLine>.Enumerator lineEnumerator;

            public StatementLineEnumerator(int state) {
                this.state = state;
                initialThreadId = Thread.CurrentThread.ManagedThreadId;
            }

            /// <summary>
            /// Only states -3 and 1 hold a live list enumerator, so any other state leaves nothing
            /// to release.
            /// </summary>
            void IDisposable.Dispose() {
                if (state == -3 || state == 1) {
                    ReleaseLineEnumerator();
                }
            }

            bool IEnumerator.MoveNext() {
                bool finished = false;
                try {
                    // The whole multi-page read and sort happen on the first MoveNext, not when
                    // the enumerator is obtained; state -1 during the read keeps a nested call
                    // from starting it again.
                    if (state == 0) {
                        state = -1;
                        List<BACSwiftStatementLine> lines = ReadStatementLines();
                        if (ResponseHandlers.lineComparison == null) {
                            ResponseHandlers.lineComparison = new Comparison<BACSwiftStatementLine>(ResponseHandlers.Instance.CompareEntryDates);
                        }
                        lines.Sort(ResponseHandlers.lineComparison);
                        lineEnumerator = lines.GetEnumerator();
                        state = -3;
                    } else if (state == 1) {
                        state = -3;
                    } else {
                        finished = true;
                        return false;
                    }

                    if (lineEnumerator.MoveNext()) {
                        current = lineEnumerator.Current;
                        state = 1;
                        finished = true;
                        return true;
                    }
                    // Past the last line: release sets state -1 so later calls return false.
                    ReleaseLineEnumerator();
                    lineEnumerator = default(List<BACSwiftStatementLine>.Enumerator);
                    finished = true;
                    return false;
                } finally {
                    // finished is false only when an exception escapes, and Dispose then frees the
                    // list enumerator if one was active.
                    if (!finished) {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            /// <summary>
            /// Processes pages until a page has no rows or no next-page node, so on return
            /// owner.currentDoc is the last page read.
            /// </summary>
            private List<BACSwiftStatementLine> ReadStatementLines() {
                List<BACSwiftStatementLine> lines = new List<BACSwiftStatementLine>();
                HtmlNode nextPageNode;
                do {
                    HtmlNodeCollection rows = HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectNodes(owner.currentDoc, StringTable.StringLookup.I2bUn9i30u(48652));
                    // No rows at all, even on the first page, ends the read with whatever lines
                    // are already collected.
                    if (rows == null || rows.Count == 0) {
                        break;
                    }
                    foreach (HtmlNode row in rows) {
                        BACSwiftStatementLine line = new BACSwiftStatementLine(statement);
                        string dateText = HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectSingleNode(row, StringTable.StringLookup.I2bUn9i30u(48762)).InnerText.Trim();
                        // This sentinel date text ends only the current page's rows; the next-page
                        // check below still runs.
                        if (dateText == StringTable.StringLookup.I2bUn9i30u(48776)) {
                            break;
                        }
                        DateTime? validityDate = Utilities.ParseDate(dateText);
                        if (!validityDate.HasValue) {
                            // Each required field that fails to parse, whether validity date,
                            // entry date or amount, throws the same exception type with its own
                            // message.
                            throw new ScraperErrors.InvalidAmountException(StringTable.StringLookup.I2bUn9i30u(48786));
                        }
                        line.ValidityDate = validityDate.Value;
                        DateTime? entryDate = Utilities.ParseDate(HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectSingleNode(row, StringTable.StringLookup.I2bUn9i30u(48856)).InnerText);
                        if (!entryDate.HasValue) {
                            throw new ScraperErrors.InvalidAmountException(StringTable.StringLookup.I2bUn9i30u(48870));
                        }
                        line.EntryDate = entryDate.Value;
                        foreach (string purposeLine in Utilities.WrapPurpose(Tools.HtmlDecode(HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectSingleNode(row, StringTable.StringLookup.I2bUn9i30u(48934)).InnerText))) {
                            line.PurposeLines.Add(purposeLine);
                        }
                        string currencyCode = "";
                        // ParseDecimal also fills currencyCode through ref, starting from an empty
                        // string.
                        decimal? amount = Utilities.ParseDecimal(HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectSingleNode(row, StringTable.StringLookup.I2bUn9i30u(48948)).InnerText, ref currencyCode);
                        if (!amount.HasValue) {
                            throw new ScraperErrors.InvalidAmountException(StringTable.StringLookup.I2bUn9i30u(48962));
                        }
                        line.Amount = amount.Value;
                        line.CurrencyCode = currencyCode;
                        line.TransactionType = StringTable.StringLookup.I2bUn9i30u(26382);
                        line.CustomerReference = StringTable.StringLookup.I2bUn9i30u(26394);
                        // Any positive amount gets code 51; zero or negative gets 20, so 12.50
                        // gives 51 and both 0 and -3.00 give 20.
                        line.BusinessTransactionCode = (line.Amount > decimal.Zero) ? 51 : 20;
                        lines.Add(line);
                    }
                    // Looked up on the page just processed, before any replacement, to decide
                    // whether another page follows.
                    nextPageNode = owner.currentDoc.DocumentNode.SelectSingleNode(StringTable.StringLookup.I2bUn9i30u(49032));
                    if (nextPageNode != null) {
                        // Posts the form found by id with no submit node, passes the result
                        // through HandleErrors and makes it the new currentDoc for the next round.
                        owner.currentDoc = SeldeLor.HandleErrors(((HtmlAgilityPackExtensions.HtmlWebScraper)owner).Post(HtmlAgilityPackExtensions.HtmlWebScraper.SafeGetElementById(owner.currentDoc, StringTable.StringLookup.I2bUn9i30u(30888)), (HtmlNode)null));
                    }
                } while (nextPageNode != null);
                return lines;
            }

            /// <summary>
            /// Sets state -1 before disposing, so a later Dispose or MoveNext does not release
            /// again.
            /// </summary>
            private void ReleaseLineEnumerator() {
                state = -1;
                lineEnumerator.Dispose();
            }

            BACSwiftStatementLine IEnumerator<BACSwiftStatementLine>.Current {
                get {
                    return current;
                }
            }

            /// <summary>
            /// Not supported; a fresh pass needs a new call to GetEnumerator.
            /// </summary>
            void IEnumerator.Reset() {
                throw new NotSupportedException();
            }

            object IEnumerator.Current {
                get {
                    return current;
                }
            }

            /// <summary>
            /// The creating thread's first call turns this object into the enumerator by setting
            /// state 0; any other call gets a new instance with the same owner. Both take
            /// statementSource as it is at that moment.
            /// </summary>
            IEnumerator<BACSwiftStatementLine> IEnumerable<BACSwiftStatementLine>.GetEnumerator() {
                StatementLineEnumerator enumerator;
                if (state == -2 && initialThreadId == Thread.CurrentThread.ManagedThreadId) {
                    state = 0;
                    enumerator = this;
                } else {
                    enumerator = new StatementLineEnumerator(0);
                    enumerator.owner = owner;
                }
                enumerator.statement = statementSource;
                return enumerator;
            }

            IEnumerator IEnumerable.GetEnumerator() {
                return ((IEnumerable<BACSwiftStatementLine>)this).GetEnumerator();
            }
        }

        private sealed class TanChallengeThree {
            public SeldeLor scraper;
            public BACChallengeResponseData challengeResponseData;
            public BACTransaction transaction;

            internal void VerifyTanQuery() {
                if (BACBanking.DialogDataProvider.QueryTAN(IntPtr.Zero, scraper.contact, challengeResponseData, scraper.contact.GetActiveTanMethod(), transaction.OrderSegment) == BACDialogResults.Cancel) {
                    throw new ScrapeException(StringTable.StringLookup.I2bUn9i30u(10506), StringTable.StringLookup.I2bUn9i30u(48448));
                }
            }
        }

        /// <summary>
        /// Groups the account, target segment, running movement index and start date, which match
        /// AddStatementSegment's parameters other than the reference date and fields; mvmntIndex is
        /// a plain field and can be passed by ref.
        /// </summary>
        private sealed class ScrapeContext {
            public BACAccount executingAccount;
            public BACSegment segment;
            public int mvmntIndex;
            public DateTime startDate;
        }

        private sealed partial class PdfLinkState {
            public DateTime? pdfTitleDate;
            public ScrapeContext CurrentState;
        }
    }
}
