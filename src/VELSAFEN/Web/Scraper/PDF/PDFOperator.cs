using System;
using System.Globalization;

namespace VELSAFEN.Web.Scraper.PDF
{
	/// <summary>
	/// An operator of a content stream, such as Td or Tj, with the operands written before it.
	/// </summary>
	public class PDFOperator
	{
		public readonly string Operator;

		private readonly object[] operands;

		internal PDFOperator(string op, object[] operands)
		{
			Operator = op;
			this.operands = operands;
		}

		/// <summary>
		/// Gives operand i as T, e.g. double or string; a name gives its text without the slash.
		/// </summary>
		public T Argument<T>(int i)
		{
			if (i < 0 || i >= operands.Length)
			{
				throw new PDFParseException("Operator " + Operator + " has no operand " + i);
			}
			object value = operands[i];
			if (!(value is IConvertible))
			{
				value = value.ToString();
			}
			return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}
	}
}
