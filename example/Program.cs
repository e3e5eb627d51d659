using System;
using System.ComponentModel;
using Licensing;

// What a protected program does at its start: show the hardware code a licence request needs,
// then run the start-up licence check.
internal static class Program
{
	private static int Main()
	{
		Console.WriteLine("Hardware code: " + LicenseKeyProvider.BuildCurrentCode());
		try
		{
			LicenseKeyProvider.EnsureInitialized();
			Console.WriteLine("Licence accepted.");
			return 0;
		}
		catch (LicenseException e)
		{
			Console.WriteLine("Licence refused: " + e.Message);
			return 1;
		}
	}
}
