// Stand-in for the banking host that loads the scraper: the base every bank's scraper derives
// from, with the host's own part, the dispatch of a dialog's messages. Plain, not the host.
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPackExtensions;
using VELSAFEN.Net.Swift;

namespace VELSAFEN.Net
{
	public abstract class BACWebScraper : HtmlWebScraper
	{
		public BACContact contact;
		public BACSecurity security;
		/// <summary>Balance segments the scraper collects while it reads the account list.</summary>
		protected readonly List<BACSegment> _climbs = new List<BACSegment>();
		/// <summary>Account statements in CAMT form that the host already holds.</summary>
		protected readonly List<BACSegment> CamtSegments = new List<BACSegment>();
		private bool loggedIn;

		public abstract List<ParameterInfo> Parameters { get; }

		protected abstract void Login(BACMessage message);
		protected abstract void Logout(object scraper);
		protected abstract void ProcessHKVVB(BACTransaction transaction);
		protected abstract void ExecuteHKKAZ(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, bool fAllAccounts, DateTime startDate, DateTime endDate);
		protected abstract void ExecuteHKCCS(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, BACSepaMessage sepaMessage);
		protected abstract void ExecuteHKCSE(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, BACSepaMessage sepaMessage);
		protected abstract void ExecuteDKKKS(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction);
		protected abstract void ExecuteDKKKU(BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, DateTime startDate, DateTime endDate);
		public abstract BACMessage FinishTwoStepTransactionImpl(BACMessage message, BACSecureString tan);

		/// <summary>Runs a dialog's message: Login on the first, then each transaction by its order
		/// segment's code. A ScrapeException becomes the transaction's acknowledgement.</summary>
		public BACMessage Dispatch(BACMessage message)
		{
			if (!loggedIn)
			{
				try
				{
					Login(message);
				}
				catch (Exception e)
				{
					message.Acknowledgement = Acknowledgement("9800", "9800", "Login stopped: " + e.Message);
					return message;
				}
				loggedIn = true;
			}
			foreach (BACTransaction t in message.Transactions)
			{
				try
				{
					switch (t.OrderSegment.Code)
					{
						case "HKVVB": ProcessHKVVB(t); break;
						case "HKKAZ": ExecuteHKKAZ(t.OrderSegment, t.Account, t, t.AllAccounts, t.StartDate, t.EndDate); break;
						case "HKCCS": ExecuteHKCCS(t.OrderSegment, t.Account, t, t.SepaMessage); break;
						case "HKCSE": ExecuteHKCSE(t.OrderSegment, t.Account, t, t.SepaMessage); break;
						case "DKKKS": ExecuteDKKKS(t.OrderSegment, t.Account, t); break;
						case "DKKKU": ExecuteDKKKU(t.OrderSegment, t.Account, t, t.StartDate, t.EndDate); break;
						default: throw new ScrapeException("9120", "Order " + t.OrderSegment.Code + " is not supported");
					}
				}
				catch (ScrapeException e)
				{
					t.Acknowledgement = Acknowledgement(e.Code, e.Code, e.Message);
				}
			}
			return message;
		}

		/// <summary>Ends the dialog: Logout when Login went through.</summary>
		public void EndDialog()
		{
			if (loggedIn)
			{
				loggedIn = false;
				Logout(this);
			}
		}

		/// <summary>The host's stored bank parameter data; this stand-in stores none, so the list
		/// is only created when missing.</summary>
		protected static void RetrieveBPDs(ref BACSegments segments)
		{
			if (segments == null)
			{
				segments = new BACSegments();
			}
		}

		/// <summary>Adds the lines booked in the range (a MinValue bound is open) and derives the
		/// opening balance from the closing one.</summary>
		protected void FillStatement(IEnumerable<BACSwiftStatementLine> lines, BACSwiftStatement statement, DateTime startDate, DateTime endDate)
		{
			foreach (BACSwiftStatementLine line in lines)
			{
				if ((startDate == DateTime.MinValue || line.EntryDate.Date >= startDate.Date) && (endDate == DateTime.MinValue || line.EntryDate.Date <= endDate.Date))
				{
					statement.StatementLines.Add(line);
				}
			}
			statement.OpeningBalanceAmount = statement.ClosingBalanceAmount - statement.StatementLines.Sum(line => line.Amount);
			statement.OpeningBalanceCurrencyCode = statement.OpeningBalanceCurrencyCode ?? statement.ClosingBalanceCurrencyCode;
		}

		public BACMessage FinishTwoStepTransaction(BACMessage message, BACSecureString tan)
		{
			return FinishTwoStepTransactionImpl(message, tan);
		}

		/// <summary>An acknowledgement segment: row i's code under group "HIRMS", its text under "Text".</summary>
		public static BACSegment Acknowledgement(string code, string[,] rows)
		{
			BACSegment segment = new BACSegment("HIRMS", 2);
			segment["Code", 1] = code;
			for (int i = 0; i < rows.GetLength(0); i++)
			{
				segment["HIRMS", i] = rows[i, 0];
				segment["Text", i] = rows[i, 1];
			}
			return segment;
		}

		public static BACSegment Acknowledgement(string code, string rowCode, string text)
		{
			return Acknowledgement(code, new string[,] { { rowCode, text } });
		}

		/// <summary>The user parameter data's header for the contact.</summary>
		public static BACSegment AssembleHIUPA(BACContact contact)
		{
			BACSegment segment = new BACSegment("HIUPA", 4);
			segment["UserID", 1] = contact.UserID;
			segment["UPDVersion", 1] = 0;
			return segment;
		}

		public static void SetAccountOwner(BACSegment segment, string owner)
		{
			segment["AccountOwner", 1] = owner;
		}
	}
}
