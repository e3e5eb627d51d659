using System;

namespace Licensing
{
	internal partial class LicenseKeyProvider
	{
		internal static string GetMACAddress(bool segment1, bool segment2, bool segment3, bool segment4, bool segment0, bool segment5, bool useKept) { throw new NotImplementedException(); }
		internal static string GetLocalIPAddress(bool segment1, bool segment2, bool segment3, bool segment4, bool segment0, bool segment5, bool useKept) { throw new NotImplementedException(); }
		internal static string GetMachineCode(bool segment1, bool segment2, bool segment3, bool segment4, bool segment0, bool segment5, bool useKept) { throw new NotImplementedException(); }
		internal static string GetSerialNumber() { throw new NotImplementedException(); }
		internal static bool IsIPAddressOnBlacklist(string code) { throw new NotImplementedException(); }
		private static string aye() { throw new NotImplementedException(); }
		private static string ayj() { throw new NotImplementedException(); }
	}
}
