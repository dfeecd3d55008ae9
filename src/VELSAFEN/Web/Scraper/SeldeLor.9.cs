/*
 * Reads a bank statement PDF from an HTTP response and passes each table row it finds to
 * AddStatementSegment. The body is kept only when its content type starts with a looked-up prefix;
 * it is traced, parsed into pages, and each page's content operators are walked in order. A
 * running horizontal position places each text string into one of eight column slots. A line move
 * downward closes the row, which is filtered, handed on and cleared.
 */
#define BAC
using System;
using System.Linq;
using System.Text;
using System.IO;

using HtmlAgilityPack;

using VELSAFEN.Net;
using VELSAFEN.Web.Scraper.PDF;

namespace VELSAFEN.Web.Scraper
{
    public partial class SeldeLor : BACWebScraper
    /* Implements specific search functions for bank site 'SeldeLor' */
    {
        private sealed partial class PdfLinkState
        {
            internal void ReadPdfStatement(BACHttpWebRequest request, BACHttpWebResponse response, StringBuilder trace_buffer)
            {
                // The null check comes first so that ToLower below never runs on a null content
                // type.
                if (response.ContentType == null)
                {
                    throw new ScrapeException(StringTable.StringLookup.Get(10506), StringTable.StringLookup.Get(49100) + response.ContentType + StringTable.StringLookup.Get(6106));
                }
                if (response.ContentType.ToLower().StartsWith(StringTable.StringLookup.Get(49190)))
                {
                    HtmlAgilityPackExtensions.CryptoTrace.AppendNameValueCrLf(trace_buffer, StringTable.StringLookup.Get(388), response.ContentType, false);
                    // Any other content type falls through and nothing is read or added. The whole
                    // body is copied into memory in 500-byte chunks, because the parser takes one
                    // complete byte array.
                    Stream responseStream = response.GetResponseStream();
                    MemoryStream buffer = new MemoryStream();
                    int read;
                    byte[] chunk = new byte[500];
                    while ((read = responseStream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        buffer.Write(chunk, 0, read);
                    }
                    byte[] pdfData = buffer.ToArray();
                    HtmlAgilityPackExtensions.CryptoTrace.AppendNameValueCrLf(trace_buffer, StringTable.StringLookup.Get(48642), pdfData, false);
                    try
                    {
                        PdfDocument document = new PdfDocument(pdfData);
                        document.Parse();
                        // A PDF with no page content is treated as a failure; the catch below
                        // wraps this exception like any other.
                        if (document.GetPageContents().Count <= 0)
                        {
                            throw new Exception(StringTable.StringLookup.Get(49224));
                        }
                        // These nine bounds mark out eight column bands. For example, a position
                        // of -45 first falls below -37 at index 2, so it fills columns[1]. A
                        // position of 3 first falls below 6 at index 7, so it fills columns[6].
                        double[] columnBounds = new double[] { -100d, -53d, -37d, -20d, -12d, -6d, 0d, 6d, 100d };
                        string[] columns = new string[8];
                        foreach (byte[] pageContent in document.GetPageContents())
                        {
                            // The position restarts at zero on each page and adds up horizontal
                            // offsets from there.
                            double pos = 0d;
                            foreach (PDFOperator op in PDFContentReader.ParseContent(pageContent, StringTable.StringLookup.Get(49270), null, true))
                            {
                                // This operator ends reading of the current page.
                                if (op.Operator == StringTable.StringLookup.Get(45414))
                                {
                                    break;
                                }
                                if (op.Operator == StringTable.StringLookup.Get(45332))
                                {
                                    pos = pos + op.Argument<double>(0);
                                    // A second argument below -0.5 is taken as a move to a new
                                    // line, which closes the current row.
                                    if (op.Argument<double>(1) < -0.5)
                                    {
                                        // A row counts as a booking only when columns 0, 1 and 6
                                        // are set and column 1 contains none of three marker
                                        // texts. Rows that fail this test are dropped without
                                        // notice.
                                        if (!string.IsNullOrEmpty(columns[0]) && !string.IsNullOrEmpty(columns[1]) && !string.IsNullOrEmpty(columns[6])
                                            && !columns[1].Contains(StringTable.StringLookup.Get(49306))
                                            && !columns[1].Contains(StringTable.StringLookup.Get(49334))
                                            && !columns[1].Contains(StringTable.StringLookup.Get(49360))
                                            && !AddStatementSegment(CurrentState.executingAccount, CurrentState.segment, ref CurrentState.mvmntIndex, pdfTitleDate, CurrentState.startDate, columns))
                                        {
                                            // A rejected booking stops reading the rest of this
                                            // page, but later pages are still read; its columns
                                            // are cleared so they do not reach the next page.
                                            Array.Clear(columns, 0, columns.Length);
                                            break;
                                        }
                                        // Clearing here makes every row start empty, so no text
                                        // carries over from one row to the next.
                                        Array.Clear(columns, 0, columns.Length);
                                    }
                                }
                                else if (op.Operator == StringTable.StringLookup.Get(45324))
                                {
                                    // The search starts at index 1, so any position below -53,
                                    // even one under -100, lands in columns[0]. At 100 or more
                                    // FindIndex returns -1 and the text is dropped.
                                    int column = Array.FindIndex(columnBounds, 1, bound => pos < bound);
                                    if (column > 0)
                                    {
                                        columns[column - 1] = Tools.ConvertStringToHBCI(op.Argument<string>(0), false);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every failure inside, including the empty-document check and errors from
                        // AddStatementSegment, leaves as a ScrapeException with the original error
                        // inside.
                        throw new ScrapeException(StringTable.StringLookup.Get(10506), StringTable.StringLookup.Get(49414), ex);
                    }
                }
            }
        }
    }
}
