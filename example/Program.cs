using System;
using VELSAFEN.Net;
using VELSAFEN.Web.Scraper;

// The host's part of a dialog start: the contact from the arguments, the scraper, its
// parameters, then the dialog-start message run through the host's dispatch.
internal static class Program
{
	private static int Main(string[] args)
	{
		if (args.Length != 3)
		{
			Console.WriteLine("usage: Example.exe USERID BANKCODE PIN");
			return 2;
		}
		BACContact contact = new BACContact { UserID = args[0], BankCode = args[1] };
		SeldeLor scraper = new SeldeLor();
		scraper.contact = contact;
		scraper.security = new BACSecurity();
		foreach (ParameterInfo parameter in scraper.Parameters)
		{
			Console.WriteLine("Parameter " + parameter.ID + ": " + parameter.Info + " (" + parameter.MinLength + "-" + parameter.MaxLength + " characters)");
			scraper.security.setParameter(parameter.ID, args[2]);
		}

		BACMessage message = new BACMessage();
		new BACTransaction(message, new BACSegment("HKVVB", 3));
		scraper.Dispatch(message);
		BACSegment answer = message.Acknowledgement ?? message.Transactions[0].Acknowledgement;
		Console.WriteLine("Host's answer: " + answer["HIRMS", 0] + " " + answer["Text", 0]);
		if (message.Acknowledgement != null)
		{
			Console.WriteLine("Login needs the bank's start address, which is one of the code's hidden strings, so the dialog stops there.");
		}
		scraper.EndDialog();
		return 0;
	}
}
