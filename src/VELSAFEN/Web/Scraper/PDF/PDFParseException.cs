/*
 * Exception for parse failures, thrown here by HexValue; both constructors pass their arguments
 * straight to Exception.
 */
using System.Runtime.CompilerServices;
using System;

namespace VELSAFEN.Web.Scraper.PDF
{
	public class PDFParseException : Exception
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public PDFParseException(string message) : base(message)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public PDFParseException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
