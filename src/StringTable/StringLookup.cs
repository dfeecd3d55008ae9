// Stand-in for the code's hidden string table: the real texts stay hidden, so every number
// gives a placeholder that names it and no text of the product.
namespace StringTable
{
	internal static class StringLookup
	{
		public static string I2bUn9i30u(int number)
		{
			return "<hidden string " + number + ">";
		}

		public static string Get(int number)
		{
			return I2bUn9i30u(number);
		}
	}
}
