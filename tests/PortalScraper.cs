using System.Collections.Generic;
using HtmlAgilityPack;
using Portal;
using Xunit;
using VELSAFEN.Net;
using VELSAFEN.Web.Scraper;

// The scraper changes HtmlAgilityPack's static element flags when it is built, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>The real scraper, but Login (whose strings are hidden) loads the portal stand-in's
	/// start page; messages go through the host's dispatch.</summary>
	internal class PortalScraper : SeldeLor
	{
		public readonly PortalServer Portal = new PortalServer();
		private readonly string startPage;

		public PortalScraper(string startPage)
		{
			this.startPage = startPage;
			contact = new BACContact { UserID = "4711", BankCode = "12030000" };
			security = new BACSecurity();
		}

		public List<BACSegment> Climbs { get { return _climbs; } }

		public List<BACSegment> Camt { get { return CamtSegments; } }

		protected override void Login(BACMessage message)
		{
			currentDoc = Load(Portal.Url + startPage);
		}

		/// <summary>The checks Login runs on the page it reaches: the PIN-change and TAN-list dialogs, then the error pages.</summary>
		public static HtmlDocument CheckPage(HtmlDocument page)
		{
			CheckPinChangeDialog(page);
			CheckTanListActivationDialog(page);
			return HandleErrors(page);
		}

		/// <summary>Runs one transaction with the order code through the host's dispatch.</summary>
		public BACTransaction Run(string code, BACAccount account = null, BACSepaMessage sepa = null)
		{
			BACMessage message = new BACMessage();
			BACTransaction transaction = new BACTransaction(message, new BACSegment(code, 6)) { Account = account, SepaMessage = sepa };
			Dispatch(message);
			return transaction;
		}
	}
}
