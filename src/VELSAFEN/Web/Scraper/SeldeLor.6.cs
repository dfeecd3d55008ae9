/*
 * Copies three amounts from the current page into an account segment, along with the account
 * number and the contact's user ID. Each amount is found by selecting a node in currentDoc,
 * matching its trimmed text with PrimaryRegex and parsing the match to a decimal. The amount is
 * then stored as an absolute value, plus a currency and, for the first two, a sign marker.
 */
using VELSAFEN.Net;
using System;
using HtmlAgilityPack;
using System.Text.RegularExpressions;

namespace VELSAFEN.Web.Scraper
{
    public partial class SeldeLor : BACWebScraper
    {
        /// <summary>
        /// Tells the JIT never to inline this method.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]

        private void FillAccountSegment(BACSegment segment, BACAccount account)
        {
            segment[StringTable.StringLookup.I2bUn9i30u(35198), 1] = account.AccountNumber;
            segment[StringTable.StringLookup.I2bUn9i30u(35240), 1] = contact.UserID;
            // This currency is shared by all three parses through ref, so each later field stores
            // whatever the most recent parse left in it.
            string currency = StringTable.StringLookup.I2bUn9i30u(22014);
            HtmlNode firstNode = HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectSingleNode(currentDoc, StringTable.StringLookup.I2bUn9i30u(35292));
            decimal? firstAmount = Utilities.ParseDecimal(PrimaryRegex.Match(firstNode.InnerText.Trim()).Value, ref currency);
            // A null parse becomes 0 here. For example, -12.50 is stored as 12.50, and the sign
            // goes in the next entry.
            segment[StringTable.StringLookup.I2bUn9i30u(35164), StringTable.StringLookup.I2bUn9i30u(17120)] = Math.Abs(firstAmount ?? 0);
            // A null amount compares as not below zero, so it gets the same marker as a
            // non-negative amount.
            segment[StringTable.StringLookup.I2bUn9i30u(35164), StringTable.StringLookup.I2bUn9i30u(22268)] = (firstAmount < 0 ? StringTable.StringLookup.I2bUn9i30u(22320) : StringTable.StringLookup.I2bUn9i30u(22314));
            segment[StringTable.StringLookup.I2bUn9i30u(35164), StringTable.StringLookup.I2bUn9i30u(17134)] = currency;
            // Only the first group is timestamped, using local time.
            segment[StringTable.StringLookup.I2bUn9i30u(35164), StringTable.StringLookup.I2bUn9i30u(22326)] = DateTime.Now;
            HtmlNode secondNode = HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectSingleNode(currentDoc, StringTable.StringLookup.I2bUn9i30u(35350));
            decimal? secondAmount = Utilities.ParseDecimal(PrimaryRegex.Match(secondNode.InnerText.Trim()).Value, ref currency);
            segment[StringTable.StringLookup.I2bUn9i30u(35410), StringTable.StringLookup.I2bUn9i30u(17120)] = Math.Abs(secondAmount ?? 0);
            segment[StringTable.StringLookup.I2bUn9i30u(35410), StringTable.StringLookup.I2bUn9i30u(22268)] = (secondAmount < 0 ? StringTable.StringLookup.I2bUn9i30u(22320) : StringTable.StringLookup.I2bUn9i30u(22314));
            segment[StringTable.StringLookup.I2bUn9i30u(35410), StringTable.StringLookup.I2bUn9i30u(17134)] = currency;
            HtmlNode thirdNode = HtmlAgilityPackExtensions.HtmlWebScraper.SafeSelectSingleNode(currentDoc, StringTable.StringLookup.I2bUn9i30u(35452));
            decimal? thirdAmount = Utilities.ParseDecimal(PrimaryRegex.Match(thirdNode.InnerText.Trim()).Value, ref currency);
            // The third group stores an amount and currency but no sign marker.
            segment[StringTable.StringLookup.I2bUn9i30u(35532), StringTable.StringLookup.I2bUn9i30u(17120)] = Math.Abs(thirdAmount ?? 0);
            segment[StringTable.StringLookup.I2bUn9i30u(35532), StringTable.StringLookup.I2bUn9i30u(17134)] = currency;
        }
    }
}
