using System;
using System.Runtime.InteropServices;
using System.Text;
using Utilities;

namespace Licensing
{
	internal partial class LicenseKeyProvider
	{
		// The three hardware-ID forms below are tried in turn by CountMatchingSegments. Each is six
		// four-hex-digit segments joined by '-', 29 characters. The flags come in the order of
		// segments 1, 2, 3, 4, 0 and 5, and a segment whose flag is off is always "0000".
		internal static string GetMACAddress(bool segment1, bool segment2, bool segment3, bool segment4, bool segment0, bool segment5, bool useKept)
		{
			// This form has no salt, so its segment 2 is hashed from GetMacAddress with the same
			// hash bytes as the adapter codes GetMacAddress puts in macAddressCodes.
			return LicenseKeyProvider.BuildHardwareId(new bool[] { segment0, segment1, segment2, segment3, segment4, segment5 }, useKept ? LicenseKeyProvider.cachedTag : null, "",
				new string[] { LicenseKeyProvider.GetBoardSerial(), LicenseKeyProvider.GetDiskSerial(), LicenseKeyProvider.GetMacAddress(), LicenseKeyProvider.GetSystemId(), LicenseKeyProvider.GetProcessorId(), LicenseKeyProvider.GetVolumeSerial() });
		}

		internal static string GetLocalIPAddress(bool segment1, bool segment2, bool segment3, bool segment4, bool segment0, bool segment5, bool useKept)
		{
			// Other lookups per segment and a salt of its own keep this form apart from the
			// others even where every lookup is empty.
			return LicenseKeyProvider.BuildHardwareId(new bool[] { segment0, segment1, segment2, segment3, segment4, segment5 }, useKept ? LicenseKeyProvider.cachedName : null, "IP",
				new string[] { LicenseKeyProvider.GetProductUuid(), LicenseKeyProvider.GetBoardSerial(), LicenseKeyProvider.GetAdapterAddress(), LicenseKeyProvider.GetDiskSerial(), LicenseKeyProvider.GetSystemId(), LicenseKeyProvider.GetProcessorId() });
		}

		internal static string GetMachineCode(bool segment1, bool segment2, bool segment3, bool segment4, bool segment0, bool segment5, bool useKept)
		{
			return LicenseKeyProvider.BuildHardwareId(new bool[] { segment0, segment1, segment2, segment3, segment4, segment5 }, useKept ? LicenseKeyProvider.cachedPath : null, "MC",
				new string[] { LicenseKeyProvider.GetSystemId(), LicenseKeyProvider.GetVolumeSerial(), LicenseKeyProvider.GetProductUuid(), LicenseKeyProvider.GetBoardSerial(), LicenseKeyProvider.GetDiskSerial(), LicenseKeyProvider.GetAdapterAddress() });
		}

		/// <summary>
		/// Builds one ID form. enabled and values are in segment order 0 to 5. A kept ID of 29
		/// characters is used instead of the values, still with "0000" where a flag is off.
		/// </summary>
		private static string BuildHardwareId(bool[] enabled, string kept, string salt, string[] values)
		{
			bool useKept = kept != null && kept.Length == 29;
			string result = "";
			for (int i = 0; i < 6; i++)
			{
				if (i > 0)
				{
					result += "-";
				}
				if (!enabled[i])
				{
					result += "0000";
				}
				else if (useKept)
				{
					result += kept.Substring(i * 5, 4);
				}
				else
				{
					// Hash bytes 3 and 11 of the UTF-16 text, as four upper-case hex digits.
					byte[] hash = StringTable.ComputeMD5(Encoding.Unicode.GetBytes(salt + values[i]));
					string code = hash[3].ToString("X2") + hash[11].ToString("X2");
					if (i == 4)
					{
						// Every segment-4 code computed on this machine, from any form, is kept as
						// a candidate that IsIPAddressOnBlacklist accepts.
						lock (LicenseKeyProvider.segmentFourCodes.SyncRoot)
						{
							LicenseKeyProvider.segmentFourCodes[code] = code;
						}
					}
					result += code;
				}
			}
			return result;
		}

		internal static bool IsIPAddressOnBlacklist(string code)
		{
			return LicenseKeyProvider.segmentFourCodes.Contains(code);
		}

		internal static string GetSerialNumber()
		{
			if (!LicenseKeyProvider.biosSerialLoaded)
			{
				try
				{
					LicenseKeyProvider.cachedBiosSerial = LicenseKeyProvider.QueryWmiProperty("Win32_BIOS", "SerialNumber").Trim();
				}
				catch
				{
					LicenseKeyProvider.cachedBiosSerial = "";
				}
				// The flag is set after the lookup, so no caller sees it set before the value.
				LicenseKeyProvider.biosSerialLoaded = true;
			}
			// Callers compare with entry 230 to tell that the machine has no serial.
			if (LicenseKeyProvider.cachedBiosSerial.Length == 0)
			{
				return StringTable.GetString(230);
			}
			return LicenseKeyProvider.cachedBiosSerial;
		}

		private static string GetProcessorId()
		{
			if (!LicenseKeyProvider.processorIdLoaded)
			{
				try
				{
					LicenseKeyProvider.cachedProcessorId = LicenseKeyProvider.QueryWmiProperty("Win32_Processor", "ProcessorId");
				}
				catch
				{
					LicenseKeyProvider.cachedProcessorId = "";
				}
				LicenseKeyProvider.processorIdLoaded = true;
			}
			return LicenseKeyProvider.cachedProcessorId;
		}

		private static string GetAdapterAddress()
		{
			if (!LicenseKeyProvider.adapterAddressLoaded)
			{
				string address = "";
				IntPtr buffer = IntPtr.Zero;
				try
				{
					// The first call only reports the buffer size the adapter list needs. Where
					// iphlpapi is missing (Mono on Linux) the call throws and the result stays empty.
					long size = 0;
					LicenseKeyProvider.GetAdaptersInfo(IntPtr.Zero, ref size);
					if (size > 0)
					{
						buffer = Marshal.AllocHGlobal((int)size);
						if (LicenseKeyProvider.GetAdaptersInfo(buffer, ref size) == 0)
						{
							// In the first IP_ADAPTER_INFO the address length follows the Next
							// pointer, the 4-byte combo index, the 260-byte name and the 132-byte
							// description. The address bytes (at most 8) come right after it.
							int offset = IntPtr.Size + 396;
							int length = Math.Min(Marshal.ReadInt32(buffer, offset), 8);
							for (int i = 0; i < length; i++)
							{
								address += Marshal.ReadByte(buffer, offset + 4 + i).ToString("X2");
							}
						}
					}
				}
				catch
				{
					address = "";
				}
				finally
				{
					if (buffer != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(buffer);
					}
				}
				LicenseKeyProvider.cachedAdapterAddress = address;
				LicenseKeyProvider.adapterAddressLoaded = true;
			}
			return LicenseKeyProvider.cachedAdapterAddress;
		}
	}
}
