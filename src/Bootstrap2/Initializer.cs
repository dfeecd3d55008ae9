namespace Bootstrap2
{
	internal static class Initializer
	{
		public static void Execute()
		{
			// The obfuscator's start-up hook; its work is not part of these sources.
		}
	}
}
