// Stand-in for the banking host that loads the scraper: its text helpers (German amounts and
// dates, wrapping, HBCI text) and its CSV reader. Plain, not the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace VELSAFEN.Net
{
	public static class Utilities
	{
		private static readonly Regex AmountPattern = new Regex(@"([+-])?\s*(\d{1,3}(?:\.\d{3})+|\d+)(?:,(\d+))?");
		private static readonly Regex CurrencyPattern = new Regex(@"\b[A-Z]{3}\b|€");

		/// <summary>Reads a German amount such as "-1.234,56 EUR"; null when there is no number.
		/// A currency named in the text is handed back, otherwise the given one stays.</summary>
		public static decimal? ParseDecimal(string text, ref string currency)
		{
			Match match = AmountPattern.Match(text ?? "");
			if (!match.Success)
			{
				return null;
			}
			decimal value = decimal.Parse(match.Groups[2].Value.Replace(".", "") + "." + match.Groups[3].Value + "0", CultureInfo.InvariantCulture);
			Match currencyMatch = CurrencyPattern.Match(text);
			if (currencyMatch.Success)
			{
				currency = currencyMatch.Value == "€" ? "EUR" : currencyMatch.Value;
			}
			return match.Groups[1].Value == "-" ? -value : value;
		}

		public static decimal? ParseDecimal(string text)
		{
			string currency = null;
			return ParseDecimal(text, ref currency);
		}

		/// <summary>Reads a date such as "05.03.2024"; null when it does not parse.</summary>
		public static DateTime? ParseDate(string text)
		{
			DateTime date;
			if (DateTime.TryParseExact((text ?? "").Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
			{
				return date;
			}
			return null;
		}

		public static string HtmlDecode(string text)
		{
			return WebUtility.HtmlDecode(text);
		}

		/// <summary>Adds the codes to the transactions the account allows.</summary>
		public static void AppendTransactionsToUpd(BACSegment upd, string[] transactions)
		{
			int index = 1;
			foreach (string transaction in transactions)
			{
				while (upd["AllowedTransactions", index] != null)
				{
					index++;
				}
				upd["AllowedTransactions", index] = transaction;
			}
		}

		/// <summary>Breaks the text into lines of at most width characters, at a blank where there is one.</summary>
		public static string[] WrapText(string text, int width)
		{
			List<string> lines = new List<string>();
			text = (text ?? "").Trim();
			while (text.Length > width)
			{
				int cut = text.LastIndexOf(' ', width);
				if (cut <= 0)
				{
					cut = width;
				}
				lines.Add(text.Substring(0, cut).Trim());
				text = text.Substring(cut).Trim();
			}
			if (text.Length > 0)
			{
				lines.Add(text);
			}
			return lines.ToArray();
		}

		/// <summary>The purpose in lines of 27 characters, the width of a statement's purpose line.</summary>
		public static string[] WrapPurpose(string purpose)
		{
			return WrapText(purpose, 27);
		}

		public static string IntegralPart(decimal value)
		{
			return decimal.Truncate(value).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>The digits after the decimal point, for example 12.5 and 2 digits give "50".</summary>
		public static string FractionalPart(decimal value, int digits)
		{
			decimal fraction = Math.Abs(value - decimal.Truncate(value));
			return decimal.Round(fraction * (decimal)Math.Pow(10, digits)).ToString("F0", CultureInfo.InvariantCulture).PadLeft(digits, '0');
		}
	}

	public static class Tools
	{
		public static string HtmlDecode(string text)
		{
			return WebUtility.HtmlDecode(text);
		}

		/// <summary>Keeps the text to the HBCI character set (ISO 8859-1, others become a blank);
		/// with escape the HBCI syntax characters get the '?' escape.</summary>
		public static string ConvertStringToHBCI(string text, bool escape)
		{
			StringBuilder result = new StringBuilder();
			foreach (char c in text ?? "")
			{
				if (escape && "?@':+".IndexOf(c) >= 0)
				{
					result.Append('?');
				}
				result.Append(c > 255 || char.IsControl(c) ? ' ' : c);
			}
			return result.ToString();
		}
	}

	/// <summary>Reads delimited text: quoted cells, the first line as column names.</summary>
	public class CsvDocument
	{
		public char DelimiterCharacter = ';';
		public string NewLineSeparator = "\r\n";
		public bool OptionColumnsInFirstLine;
		public ArrayList Columns = new ArrayList();
		public readonly List<ArrayList> Rows = new List<ArrayList>();

		public void Load(string text)
		{
			ArrayList row = new ArrayList();
			StringBuilder cell = new StringBuilder();
			bool quoted = false;
			for (int i = 0; i <= text.Length; i++)
			{
				if (i < text.Length && quoted)
				{
					if (text[i] != '"')
					{
						cell.Append(text[i]);
					}
					else if (i + 1 < text.Length && text[i + 1] == '"')
					{
						cell.Append('"');
						i++;
					}
					else
					{
						quoted = false;
					}
				}
				else if (i < text.Length && text[i] == '"')
				{
					quoted = true;
				}
				else if (i < text.Length && text[i] == DelimiterCharacter)
				{
					row.Add(cell.ToString());
					cell.Length = 0;
				}
				else if (i == text.Length || string.CompareOrdinal(text, i, NewLineSeparator, 0, NewLineSeparator.Length) == 0)
				{
					if (row.Count > 0 || cell.Length > 0)
					{
						row.Add(cell.ToString());
						if (OptionColumnsInFirstLine && Columns.Count == 0)
						{
							Columns = row;
						}
						else
						{
							Rows.Add(row);
						}
					}
					row = new ArrayList();
					cell.Length = 0;
					i += NewLineSeparator.Length - 1;
				}
				else
				{
					cell.Append(text[i]);
				}
			}
		}
	}
}

namespace VELSAFEN.Net.Swift
{
	using System;
	using System.Collections.Generic;

	public class BACSwiftStatement
	{
		public string AccountIdentificationCode;
		public string StatementNumber;
		public string TransactionReferenceNumber;
		public decimal OpeningBalanceAmount;
		public string OpeningBalanceCurrencyCode;
		public decimal ClosingBalanceAmount;
		public string ClosingBalanceCurrencyCode;
		public readonly List<BACSwiftStatementLine> StatementLines = new List<BACSwiftStatementLine>();
	}

	public class BACSwiftStatementLine
	{
		public readonly BACSwiftStatement Statement;
		public DateTime EntryDate;
		public DateTime ValidityDate;
		public string BusinessTransactionText;
		public string Purpose;
		public readonly List<string> PurposeLines = new List<string>();
		public decimal Amount;
		public string CurrencyCode;
		public string TransactionType;
		public string CustomerReference;
		public int BusinessTransactionCode;

		public BACSwiftStatementLine(BACSwiftStatement statement)
		{
			Statement = statement;
		}
	}
}
