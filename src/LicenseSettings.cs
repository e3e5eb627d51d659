/*
 * Holds the settings read from the licence data, the key-value maps beside them, and the check of
 * signed replies. VerifyResponseData and IsMasterServerResponse both pass the bytes to
 * VerifyResponse. VerifyResponse splits off the length-prefixed header and checks it as a
 * signature over the rest, using the product key from LicenseConstants.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Licensing
{
	internal partial class LicenseKeyProvider
	{
		/// <summary>
		/// The licence data (ParseLicenseData) and the checks of a licence server's signed replies.
		/// </summary>
		internal partial class LicenseSettings
		{
			internal bool ShowBanner, ShowNag, UseFallbackMessage, AllowOffline, AllowTrial, AllowExtension;
			internal bool CheckOnLaunch, ShowWarning, EnableLogging, IsEvaluation, IsExpired, AllowExport;
			internal bool AllowPrint, AllowRemote, RequireActivation, AllowRenewal, IsLegacy, IsNetworkLicense;
			internal bool AllowOfflineUse, AllowHardwareBinding, IsPerpetual, AllowUpgrade, AllowTransfer, RequireHeartbeat;
			internal bool AllowDebug, RequireNetwork, AllowOverride, AllowTesting, AllowSharing, ShowErrorDialog;
			internal bool AllowMigration, ShowWarningsOnly, AllowDowngrade, IsStrictMode, AllowReporting, AllowUsageData;
			internal bool AllowCrashReports, AllowBeta, AllowPreview, AllowSupport, ShowMessageOnFailure, AllowSync;
			internal bool AllowMultiLaunch;
			internal int MaxUsers, TrialDays, GracePeriodDays, MaxDevices, RefreshIntervalMinutes, MaxActivations;
			internal int HeartbeatIntervalSeconds, MaxSessions, RetryCount;
			internal string MessageText, AlternateMessage, ProductName, LicenseType, CustomerName, ServerHost;
			internal string ServerPath, FallbackServerHost, ProxyAddress, ProxyUser, ProxyPassword, ContactEmail;
			internal string SupportUrl, FailureMessage, WarningMessage, ProductCode, LicenseKey, LicenseSignature;
			internal DateTime ExpirationDate;

			internal Dictionary<string, string> Entries = new Dictionary<string, string>();
			internal Dictionary<string, string> Attributes = new Dictionary<string, string>();

			internal bool VerifyResponseData(byte[] response)
			{
				return VerifyResponse(response);
			}

			internal static bool IsMasterServerResponse(byte[] response)
			{
				return VerifyResponse(response);
			}

			/// <summary>
			/// A reply is an Int32 length, a header of that length, then data; the header is the RSA
			/// signature of the data with the product's public key.
			/// </summary>
			internal static bool VerifyResponse(byte[] response)
			{
				// Any malformed reply ends in false. A reply under four bytes throws
				// EndOfStreamException, a negative length makes ReadBytes throw, and a failure
				// while loading the key or checking the signature is caught too.
				try
				{
					MemoryStream ms = new MemoryStream(response);
					BinaryReader br = new BinaryReader(ms);
					// BinaryReader reads the Int32 prefix little-endian, and ReadBytes returns
					// fewer bytes than asked when the reply is short.
					byte[] header = br.ReadBytes(br.ReadInt32());
					// The data is whatever remains after the four prefix bytes and the header: a
					// reply of 4 + 128 + 10 bytes with prefix 128 gives 10 data bytes.
					byte[] data = br.ReadBytes((int)(ms.Length - 4 - header.Length));
					return VerifySignature(LoadRsaVerifier(LicenseConstants.ProductKeyXml, LicenseConstants.ProductKeySize), data, header);
				}
				catch
				{
					return false;
				}
			}
		}
	}
}
