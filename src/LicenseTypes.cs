using System.IO;
using System.ServiceModel;

namespace Licensing
{
	internal class HostNotice
	{
		internal enum NoticeKind
		{
			KeyRejected,
			FailedNetworkConnection
		}
	}

	internal class LicenseCodes
	{
		internal enum LicenseEvent
		{
			HeartbeatTimeout,
			ConnectionLost,
			ReadOnlyMode,
			Expired
		}
	}

	internal class LicenseModes
	{
		internal enum LicenseMode
		{
			HDD,
			ExternalAssembly
		}
	}

	internal static class LicenseConstants
	{
		internal const string RegistryPath = @"Software\Licensing\";
		internal const string RegistryAltPath = @"Software\Classes\Licensing\";
		// Joined with no separator added, so it starts and ends with one.
		internal static readonly string DataFolderPath = Path.DirectorySeparatorChar + "Licensing" + Path.DirectorySeparatorChar;

		// The product's public key (RSA key XML). This build carries none, so every licence file and
		// every signed reply is refused.
		internal const string ProductKeyXml = "";
		internal const int ProductKeySize = 2048;

		// Placeholders the checkers replace in the notice texts of the licence data.
		internal const string UsedDaysPlaceholder = "%USED_DAYS%";
		internal const string MaxDaysPlaceholder = "%MAX_DAYS%";
		internal const string RemainingDaysPlaceholder = "%REMAINING_DAYS%";
		internal const string ExpirationDatePlaceholder = "%EXPIRATION_DATE%";
		internal const string CurrentDatePlaceholder = "%CURRENT_DATE%";
		internal const string ElapsedToken = "%ELAPSED%";
		internal const string TotalToken = "%TOTAL%";
		internal const string RemainingToken = "%REMAINING%";
	}

	/// <summary>
	/// The licence server's contract for the network licence: one request-reply operation.
	/// </summary>
	[ServiceContract]
	internal interface ILicenseService
	{
		[OperationContract]
		byte[] RequestSerialKey(byte[] request);
	}

	internal delegate void ResultReadyHandler(object sender, LicenseKeyProvider.ActivateCompletedEventArgs e);
}
