using System;
using System.Windows.Forms;
using System.Web;
using System.Runtime.CompilerServices;

using VELSAFEN.Net;

using System.Security;
using System.Security.Cryptography;

namespace VELSAFEN.Web.Scraper
{
    /// <summary>
    /// Exactly one of the account pairs is filled: AcountNumber and BankCode for legacy segments,
    /// Iban and Bic for SEPA orders.
    /// </summary>
    public class Order
    {
        public decimal? Amount;
        public String AmountIntegralPart;
        public String AmountFractionalPart;
        public String RecipientName;
        public String AcountNumber;
        public String BankCode;
        public String Iban;
        public String Bic;
        public String[] PurposeLines;
        public String Purpose;
        public DateTime? ExecutionDate;
        public Boolean IsSepaTransaction;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Order(BACTransaction transaction)
        {
            this.PurposeLines = new String[4];
            this.IsSepaTransaction = false;
            // The segment value is cast to decimal?, so a missing amount yields null rather than
            // zero.
            this.Amount = (decimal?)transaction.OrderSegment["BTG", "Wert"];
            setAmountCents();
            this.RecipientName = (String)transaction.OrderSegment["CdtrNm", 1];
            this.AcountNumber = (String)transaction.OrderSegment["CdtrAcct", "Id"];
            this.BankCode = (String)transaction.OrderSegment["CdtrAcct", "BankCode"];
            this.PurposeLines[0] = (String)transaction.OrderSegment["RmtInf", "Ustrd1"];
            this.PurposeLines[1] = (String)transaction.OrderSegment["RmtInf", "Ustrd2"];
            // Only two of the four slots are filled here, so slots 2 and 3 stay null; string
            // concatenation treats a null line as empty.
            this.Purpose = PurposeLines[0] + PurposeLines[1];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Order(BACSepaOrder order, DateTime? executionDate)
        {
            this.PurposeLines = new String[4];
            this.IsSepaTransaction = true;
            this.Amount = order.Amount;
            setAmountCents();
            this.ExecutionDate = executionDate;
            this.RecipientName = order.ToAccount.NameEins;
            this.Iban = order.ToAccount.IBAN;
            this.Bic = order.ToAccount.BIC;
            this.Purpose = order.Purpose;
            // The whole SEPA purpose goes into the first line only; the remaining three slots stay
            // null.
            this.PurposeLines[0] = order.Purpose;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void setAmountCents()
        {
            // Requires Amount to be set first: both constructors assign it before calling here.
            // A null Amount leaves both parts null; the callers check Amount before they use them.
            if (!this.Amount.HasValue)
            {
                return;
            }
            this.AmountIntegralPart = Utilities.IntegralPart(this.Amount.Value);
            this.AmountFractionalPart = Utilities.FractionalPart(this.Amount.Value, 2);
        }
    }
}
