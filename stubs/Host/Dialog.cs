// Stand-in for the banking host that loads the scraper: its errors, status codes, log ticket
// and the dialog that asks the user for a TAN. Plain, not the host.
using System;
using System.Collections.Generic;

namespace VELSAFEN.Net
{
	/// <summary>A scraping failure; the host turns it into the transaction's acknowledgement.</summary>
	public class ScrapeException : Exception
	{
		public static class TargetMessageLevel
		{
			public const string User = "User";
			public const string Warning = "Warning";
			public const string Internal = "Internal";
		}

		public readonly string Code;
		public readonly string Hint;

		public ScrapeException(string code, string message) : base(message)
		{
			Code = code;
		}

		public ScrapeException(string code, string message, string hint) : base(message)
		{
			Code = code;
			Hint = hint;
		}

		public ScrapeException(string code, string message, Exception innerException) : base(message, innerException)
		{
			Code = code;
		}
	}

	public static class ScraperErrors
	{
		public class InvalidAmountException : ScrapeException
		{
			public InvalidAmountException(string message) : base(ScrapeException.TargetMessageLevel.Internal, message)
			{
			}
		}
	}

	public static class BankingCodeCodes
	{
		public static class StatusCodes
		{
			public const string Segmentweise_nachzureichende_Zustimmung = "20";
		}

		public static class StatusCodesParameters
		{
			public const string OrderPassed = "0010";
		}
	}

	public enum BACMonitorTraceLevel
	{
		Debug,
		Warning,
		Error
	}

	public class BACLogTreeNode
	{
		public BACMonitorTraceLevel Level;
		public string LogfileText;
		public string LogfileHint;
	}

	/// <summary>A logged request with its response.</summary>
	public class BACLogRequestResponse : BACLogTreeNode
	{
	}

	/// <summary>The log of one dialog.</summary>
	public class BACTicket
	{
		public bool DoNotEncryptWebpages;
		public bool Simulation;
		private readonly List<BACLogTreeNode> nodes = new List<BACLogTreeNode>();

		public List<BACLogTreeNode> GetNodes()
		{
			return new List<BACLogTreeNode>(nodes);
		}

		public void Add(BACLogTreeNode node)
		{
			nodes.Add(node);
		}

		public void Trace(BACMonitorTraceLevel level, string text, string hint = null)
		{
			Add(new BACLogTreeNode { Level = level, LogfileText = text, LogfileHint = hint });
		}
	}

	public enum BACDialogResults
	{
		OK,
		Cancel
	}

	/// <summary>Asks the user for what a dialog needs; the default asks on the console.</summary>
	public class BACDialogDataProvider
	{
		public delegate void Action();

		public virtual void RunInMainThread(Action action, object state)
		{
			action();
		}

		/// <summary>Shows the challenge and keeps the TAN on the contact; an empty line cancels.</summary>
		public virtual BACDialogResults QueryTAN(IntPtr owner, BACContact contact, BACChallengeResponseData challenge, BACTwoStepProcedure method, BACSegment order)
		{
			Console.Write("TAN for challenge " + challenge.Challenge + ": ");
			string tan = Console.ReadLine();
			if (string.IsNullOrEmpty(tan))
			{
				return BACDialogResults.Cancel;
			}
			contact.Tan = new BACSecureString(tan);
			return BACDialogResults.OK;
		}
	}

	public static class BACBanking
	{
		public static BACDialogDataProvider DialogDataProvider = new BACDialogDataProvider();
	}
}

namespace VELSAFEN.Web.Scraper.Bank
{
	public static class AbstractBankScraper
	{
		public const string ERROR_IMPLEMENTATION_BREAK = "ERROR_IMPLEMENTATION_BREAK";
		public const string STATEMENT_HAS_NO_RESULTS = "STATEMENT_HAS_NO_RESULTS";
	}
}
