/*
 * Builds machine-bound license codes from hardware identifiers read through WMI and the network
 * interface list, and adds small file and RSA helpers. BuildCurrentCode picks an identity string,
 * decorates it with table strings and KeyPrefix, encrypts it with EncryptToBase64 and reduces it
 * to a framed, hex-like code kept in CurrentCode. BuildLicenseCode runs the same encoding over a
 * fixed table string and stores the result in LastCode. Each hardware reader keeps its result in a
 * static cached field guarded by a loaded flag, so once the flag is set later calls return the
 * cached value without querying again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Utilities;

namespace Licensing
{
	internal partial class LicenseKeyProvider : LicenseProvider
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string EncryptToBase64(string text)
		{
			// Key and IV are the ASCII bytes of fixed strings, so every call with the same text
			// yields the same ciphertext, which lets codes built on one run be compared with codes
			// built on another.
			byte[] key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_KEY_PLACEHOLDER_");
			byte[] iv = Encoding.ASCII.GetBytes("IV_PLACEHOLDER__");
			SymmetricAlgorithm symmetricAlgorithm = StringTable.CreateSymmetricAlgorithm();
			symmetricAlgorithm.Mode = CipherMode.CBC;
			ICryptoTransform encryptor = symmetricAlgorithm.CreateEncryptor(key, iv);
			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
			// The text is encoded as UTF-16 before encryption, so the ciphertext depends on that
			// encoding as well as on the characters.
			byte[] data = Encoding.Unicode.GetBytes(text);
			cryptoStream.Write(data, 0, data.Length);
			// FlushFinalBlock pads and writes the last block into the memory stream; ToArray must
			// come after it or the final block would be missing.
			cryptoStream.FlushFinalBlock();
			byte[] encrypted = memoryStream.ToArray();
			memoryStream.Close();
			cryptoStream.Close();
			return Convert.ToBase64String(encrypted);
		}

		/// <summary>
		/// When useCurrent is true this refreshes CurrentCode first, but the returned code is still
		/// built from the table string, with KeyPrefix prepended only in that case; LastCode is
		/// updated only when useCurrent is true.
		/// </summary>
		internal static string BuildLicenseCode(bool useCurrent)
		{
			if (useCurrent)
			{
				LicenseKeyProvider.BuildCurrentCode();
			}
			string text = StringTable.GetString(1616);
			if (useCurrent && LicenseKeyProvider.KeyPrefix.Length > 0)
			{
				text = LicenseKeyProvider.KeyPrefix + text;
			}
			text = LicenseKeyProvider.EncryptToBase64(text);
			// The Base64 text is turned into UTF-16 bytes, where each Base64 character gives its
			// code followed by a zero byte, so the 16 bytes taken below cover the first eight
			// Base64 characters; the loop assumes at least 16 bytes are present.
			byte[] bytes = Encoding.Unicode.GetBytes(text);
			text = "";
			for (int i = 0; i < 16; i++)
			{
				text += bytes[i].ToString(StringTable.GetString(1578));
			}
			text = StringTable.GetString(1700) + text + StringTable.GetString(1706);
			// Each offset is applied to the already grown string, so later offsets count the
			// separators inserted before them; with a one-character separator this leaves four
			// characters between consecutive separators.
			text = text.Insert(9, StringTable.GetString(60));
			text = text.Insert(14, StringTable.GetString(60));
			text = text.Insert(19, StringTable.GetString(60));
			text = text.Insert(24, StringTable.GetString(60));
			if (useCurrent)
			{
				LicenseKeyProvider.LastCode = text;
			}
			return text;
		}

		internal static string BuildCurrentCode()
		{
			LicenseKeyProvider.CurrentCode = "";
			// An owner string of at least 29 characters replaces the hardware sources entirely; a
			// null or shorter one falls through to the board serial.
			if (LicenseKeyProvider.cachedOwner != null && LicenseKeyProvider.cachedOwner.Length >= 29)
			{
				LicenseKeyProvider.CurrentCode = LicenseKeyProvider.cachedOwner;
			}
			else
			{
				// The fallbacks go from board serial to processor ID to disk serial. A source counts as
				// failed only if it throws. An empty result does not move on to the next source.
				try
				{
					LicenseKeyProvider.CurrentCode = LicenseKeyProvider.GetBoardSerial();
				}
				catch
				{
					try
					{
						LicenseKeyProvider.CurrentCode = LicenseKeyProvider.GetProcessorId();
					}
					catch
					{
						try
						{
							LicenseKeyProvider.CurrentCode = LicenseKeyProvider.GetDiskSerial();
						}
						catch
						{
							LicenseKeyProvider.CurrentCode = "";
						}
					}
				}
			}
			// From here the steps mirror BuildLicenseCode, except KeyPrefix is added whenever it
			// is non-empty and the result is kept in CurrentCode as well as returned.
			LicenseKeyProvider.CurrentCode += StringTable.GetString(1712);
			if (LicenseKeyProvider.KeyPrefix.Length > 0)
			{
				LicenseKeyProvider.CurrentCode = LicenseKeyProvider.KeyPrefix + LicenseKeyProvider.CurrentCode;
			}
			LicenseKeyProvider.CurrentCode = LicenseKeyProvider.EncryptToBase64(LicenseKeyProvider.CurrentCode);
			byte[] bytes = Encoding.Unicode.GetBytes(LicenseKeyProvider.CurrentCode);
			LicenseKeyProvider.CurrentCode = "";
			for (int i = 0; i < 16; i++)
			{
				LicenseKeyProvider.CurrentCode += bytes[i].ToString(StringTable.GetString(1578));
			}
			LicenseKeyProvider.CurrentCode = StringTable.GetString(1700) + LicenseKeyProvider.CurrentCode + StringTable.GetString(1706);
			LicenseKeyProvider.CurrentCode = LicenseKeyProvider.CurrentCode.Insert(9, StringTable.GetString(60));
			LicenseKeyProvider.CurrentCode = LicenseKeyProvider.CurrentCode.Insert(14, StringTable.GetString(60));
			LicenseKeyProvider.CurrentCode = LicenseKeyProvider.CurrentCode.Insert(19, StringTable.GetString(60));
			LicenseKeyProvider.CurrentCode = LicenseKeyProvider.CurrentCode.Insert(24, StringTable.GetString(60));
			return LicenseKeyProvider.CurrentCode;
		}

		/// <summary>
		/// Any exception from the write becomes 0; otherwise the result is whatever WriteFileText
		/// reports.
		/// </summary>
		internal static uint SafeWriteFile(string directory, string fileName, string content)
		{
			uint result;
			try
			{
				result = LicenseKeyProvider.WriteFileText(content, directory, fileName);
			}
			catch
			{
				result = 0U;
			}
			return result;
		}

		/// <summary>
		/// Turns every failure, including the exception ReadFileText throws when the open fails,
		/// into an empty string.
		/// </summary>
		internal static string SafeReadFile(string directory, string fileName)
		{
			string result;
			try
			{
				result = LicenseKeyProvider.ReadFileText(directory, fileName);
			}
			catch
			{
				result = "";
			}
			return result;
		}

		/// <summary>
		/// The verifier is created with the given key size and then loaded from the XML key
		/// description; a malformed XML string throws from FromXmlString.
		/// </summary>
		internal static RsaVerifier LoadRsaVerifier(string xml, int keySize)
		{
			RsaVerifier result = new RsaVerifier(keySize);
			result.FromXmlString(xml);
			return result;
		}

		internal static bool VerifySignature(RsaVerifier verifier, byte[] data, byte[] signature)
		{
			return verifier.VerifyData(data, signature);
		}

		/// <summary>
		/// Stream.Read may return fewer bytes than requested, so the loop keeps reading at the
		/// advancing offset until the whole length, taken once as an int, has been filled.
		/// </summary>
		internal static byte[] ReadFileBytes(string path)
		{
			byte[] result;
			using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				int offset = 0;
				int remaining = (int)fileStream.Length;
				result = new byte[remaining];
				while (remaining > 0)
				{
					int read = fileStream.Read(result, offset, remaining);
					offset += read;
					remaining -= read;
				}
			}
			return result;
		}

		public static void WriteFileBytes(string path, byte[] data)
		{
			// FileMode.Create makes a new file or truncates an existing one, so the file ends up
			// holding exactly the given bytes.
			using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				fileStream.Write(data, 0, data.Length);
			}
		}

		private static string ReadFileText(string directory, string fileName)
		{
			// The path is the directory, a table string and the file name joined together.
			uint handle = LicenseKeyProvider.CreateFile(directory + StringTable.GetString(1796) + fileName, 2147483648U, 1U, IntPtr.Zero, 3U, 0U, IntPtr.Zero);
			// A handle equal to uint.MaxValue signals that the open failed; the exception carries
			// only the directory as its message.
			if (handle == 4294967295U)
			{
				throw new Exception(directory);
			}
			uint size = LicenseKeyProvider.GetFileSize(handle, IntPtr.Zero);
			byte[] array = new byte[size];
			uint read = 0U;
			// The buffer is sized from GetFileSize and decoded as ASCII in full, so the count in
			// read is not used to trim it.
			LicenseKeyProvider.ReadFile(handle, array, size, ref read, IntPtr.Zero);
			LicenseKeyProvider.CloseHandle(handle);
			return Encoding.ASCII.GetString(array, 0, array.Length);
		}

		private static uint WriteFileText(string content, string directory, string fileName)
		{
			uint result = 0U;
			byte[] bytes = new ASCIIEncoding().GetBytes(content);
			uint handle = LicenseKeyProvider.CreateFile(directory + StringTable.GetString(1796) + fileName, 1073741824U, 2U, IntPtr.Zero, 2U, 0U, IntPtr.Zero);
			// result receives the byte count from WriteFile; when WriteFile reports failure the
			// method returns 33 instead.
			bool success = LicenseKeyProvider.WriteFile(handle, bytes, (uint)bytes.Length, ref result, IntPtr.Zero);
			LicenseKeyProvider.CloseHandle(handle);
			if (!success)
			{
				result = 33U;
			}
			return result;
		}

		/// <summary>
		/// Tries a searcher query first and, only if that whole query throws, enumerates a class's
		/// instances instead; in both paths the first instance with a non-empty property wins.
		/// </summary>
		private static string GetDiskSerial()
		{
			if (!LicenseKeyProvider.diskSerialLoaded)
			{
				try
				{
					string serial = string.Empty;
					ManagementObjectCollection instances = new ManagementObjectSearcher(StringTable.GetString(1802)).Get();
					foreach (ManagementObject managementObject in instances.OfType<ManagementObject>())
					{
						if (serial == string.Empty)
						{
							// An instance whose property is missing or null throws here, is
							// swallowed, and the loop moves on to the next instance.
							try
							{
								serial = managementObject[StringTable.GetString(1884)].ToString();
								if (serial.Length == 0)
								{
									serial = string.Empty;
								}
								else
								{
									break;
								}
							}
							catch
							{
							}
						}
					}
					LicenseKeyProvider.cachedDiskSerial = serial;
				}
				catch
				{
					try
					{
						string serial = string.Empty;
						ManagementClass managementClass = new ManagementClass(StringTable.GetString(1910));
						ManagementObjectCollection instances = managementClass.GetInstances();
						foreach (ManagementObject managementObject in instances)
						{
							if (serial == string.Empty)
							{
								try
								{
									serial = managementObject.Properties[StringTable.GetString(1884)].Value.ToString();
									if (serial.Length == 0)
									{
										serial = string.Empty;
									}
									else
									{
										break;
									}
								}
								catch
								{
								}
							}
						}
						LicenseKeyProvider.cachedDiskSerial = serial;
					}
					catch
					{
					}
				}
				// The flag is set even when both queries failed, so a failed lookup is never
				// retried in this process.
				LicenseKeyProvider.diskSerialLoaded = true;
			}
			if (LicenseKeyProvider.cachedDiskSerial == string.Empty)
			{
				LicenseKeyProvider.cachedDiskSerial = "";
			}
			return LicenseKeyProvider.cachedDiskSerial;
		}

		private static string GetBoardSerial()
		{
			if (!LicenseKeyProvider.boardSerialLoaded)
			{
				// The flag is set before the query, so an exception still marks the serial as
				// loaded and the cached value is reused on later calls.
				LicenseKeyProvider.boardSerialLoaded = true;
				try
				{
					ManagementObjectCollection managementObjectCollection = LicenseKeyProvider.GetWmiInstances(StringTable.GetString(1944));
					// Three properties are read from the same instance collection and
					// concatenated; each comes from the first instance that yields it, so parts
					// may come from different instances.
					LicenseKeyProvider.cachedBoardSerial = LicenseKeyProvider.ReadFirstProperty(managementObjectCollection, StringTable.GetString(1978)) + LicenseKeyProvider.ReadFirstProperty(managementObjectCollection, StringTable.GetString(1996)) + LicenseKeyProvider.ReadFirstProperty(managementObjectCollection, StringTable.GetString(2024));
				}
				catch
				{
				}
				if (LicenseKeyProvider.cachedBoardSerial == string.Empty)
				{
					LicenseKeyProvider.cachedBoardSerial = "";
				}
			}
			return LicenseKeyProvider.cachedBoardSerial;
		}

		private static string GetProductUuid()
		{
			if (!LicenseKeyProvider.productUuidLoaded)
			{
				try
				{
					// The adapter address is preferred; WMI is queried only when it comes back
					// empty.
					string text = LicenseKeyProvider.GetAdapterAddress();
					if (text.Length == 0)
					{
						text = string.Empty;
						ManagementClass managementClass = new ManagementClass(StringTable.GetString(2052));
						ManagementObjectCollection instances = managementClass.GetInstances();
						foreach (ManagementObject managementObject in instances)
						{
							if (text != string.Empty)
							{
								break;
							}
							try
							{
								// Picks the first instance whose boolean property is true and
								// whose second property is non-empty, then upper-cases that value
								// and strips a table string from it.
								if (managementObject[StringTable.GetString(2122)] != null && (bool)managementObject[StringTable.GetString(2122)] && managementObject[StringTable.GetString(2144)] != null && managementObject[StringTable.GetString(2144)].ToString().Length > 0)
								{
									text = managementObject[StringTable.GetString(2144)].ToString().ToUpper();
									text = text.Replace(StringTable.GetString(1796), "");
								}
							}
							catch
							{
							}
						}
					}
					LicenseKeyProvider.cachedProductUuid = text;
				}
				catch
				{
				}
				LicenseKeyProvider.productUuidLoaded = true;
			}
			if (LicenseKeyProvider.cachedProductUuid == string.Empty)
			{
				LicenseKeyProvider.cachedProductUuid = "";
			}
			return LicenseKeyProvider.cachedProductUuid;
		}

		/// <summary>
		/// Only codes gathered by an earlier GetMacAddress scan are present, so this returns false
		/// for every code until that scan has run.
		/// </summary>
		internal static bool MacAddressExists(string code)
		{
			return LicenseKeyProvider.macAddressCodes.Contains(code);
		}

		private static string GetMacAddress()
		{
			if (!LicenseKeyProvider.macAddressLoaded)
			{
				try
				{
					List<string> list = new List<string>();
					ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(StringTable.GetString(2168));
					foreach (ManagementObject managementObject in managementObjectSearcher.Get())
					{
						// Collects the addresses of WMI entries whose property contains a table
						// string, with a table string removed, for matching against the interface
						// list below.
						if (managementObject[StringTable.GetString(2396)].ToString().Contains(StringTable.GetString(2422)))
						{
							string address = managementObject[StringTable.GetString(2434)].ToString().Replace(StringTable.GetString(1796), "");
							list.Add(address);
						}
					}
					string selectedAddress = "";
					int lowestIndex = int.MaxValue;
					string formatted = "";
					foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
					{
						// Only Ethernet-type interfaces that support IPv4 are considered.
						if ((networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet || networkInterface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx || networkInterface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT) && networkInterface.Supports(NetworkInterfaceComponent.IPv4))
						{
							string physicalAddress = networkInterface.GetPhysicalAddress().ToString();
							try
							{
								if (physicalAddress != null && physicalAddress.Length > 0)
								{
									formatted = "";
									if (physicalAddress.Length > 0)
									{
										// Splits the hex address into pairs joined by the
										// separator; for example "001A2B3C4D5E" gives 00, 1A, 2B,
										// 3C, 4D and 5E with a separator between each pair, and an
										// odd trailing character is dropped.
										for (int i = 0; i < physicalAddress.Length / 2; i++)
										{
											if (i > 0)
											{
												formatted += StringTable.GetString(60);
											}
											formatted += physicalAddress.Substring(i * 2, 2);
										}
										// Every qualifying interface contributes a code made from
										// bytes 3 and 11 of the MD5 hash of its formatted address,
										// whether or not it is selected below; an exception while
										// hashing or adding is swallowed for that interface.
										byte[] hash = StringTable.ComputeMD5(Encoding.Unicode.GetBytes(formatted));
										string key = hash[3].ToString(StringTable.GetString(1578));
										key += hash[11].ToString(StringTable.GetString(1578));
										LicenseKeyProvider.macAddressCodes.Add(key, key);
									}
								}
							}
							catch
							{
							}
							// Among interfaces also found in the WMI list, the one with the lowest
							// IPv4 interface index is chosen.
							if (list.Contains(physicalAddress))
							{
								IPv4InterfaceProperties iPv4Properties = networkInterface.GetIPProperties().GetIPv4Properties();
								if (iPv4Properties != null && iPv4Properties.Index < lowestIndex)
								{
									lowestIndex = iPv4Properties.Index;
									selectedAddress = physicalAddress;
								}
							}
						}
					}
					formatted = "";
					// With no matching interface, or on any exception above, the product UUID is
					// used instead of a MAC address.
					if (selectedAddress.Length > 0)
					{
						for (int i = 0; i < selectedAddress.Length / 2; i++)
						{
							if (i > 0)
							{
								formatted += StringTable.GetString(60);
							}
							formatted += selectedAddress.Substring(i * 2, 2);
						}
						LicenseKeyProvider.cachedMacAddress = formatted;
					}
					else
					{
						LicenseKeyProvider.cachedMacAddress = LicenseKeyProvider.GetProductUuid();
					}
				}
				catch
				{
					LicenseKeyProvider.cachedMacAddress = LicenseKeyProvider.GetProductUuid();
				}
				LicenseKeyProvider.macAddressLoaded = true;
				if (LicenseKeyProvider.cachedMacAddress == string.Empty)
				{
					LicenseKeyProvider.cachedMacAddress = "";
				}
			}
			return LicenseKeyProvider.cachedMacAddress;
		}

		/// <summary>
		/// Returns the property's text from the first instance where reading it succeeds; a missing
		/// or null property moves on to the next instance, and any other failure yields an empty
		/// string.
		/// </summary>
		internal static string QueryWmiProperty(string className, string propertyName)
		{
			string text = "";
			try
			{
				ManagementClass managementClass = new ManagementClass(className);
				ManagementObjectCollection instances = managementClass.GetInstances();
				foreach (ManagementObject managementObject in instances)
				{
					if (text == "")
					{
						try
						{
							text = managementObject[propertyName].ToString();
							break;
						}
						catch
						{
							text = "";
						}
					}
				}
			}
			catch
			{
				text = "";
			}
			return text;
		}

		/// <summary>
		/// Works like QueryWmiProperty but over a collection supplied by the caller, so one query
		/// can serve several property reads.
		/// </summary>
		internal static string ReadFirstProperty(ManagementObjectCollection collection, string propertyName)
		{
			string text = "";
			try
			{
				foreach (ManagementObject managementObject in collection)
				{
					if (text == "")
					{
						try
						{
							// The loop stops at the first read that does not throw, even when the
							// value read is an empty string.
							text = managementObject[propertyName].ToString();
							break;
						}
						catch
						{
							text = "";
						}
					}
				}
			}
			catch
			{
				text = "";
			}
			return text;
		}

		internal static ManagementObjectCollection GetWmiInstances(string className)
		{
			return new ManagementClass(className).GetInstances();
		}

		private static string GetSystemId()
		{
			if (!LicenseKeyProvider.systemIdLoaded)
			{
				try
				{
					// The flag is set before the query, so a failure caches an empty string and
					// the query is not repeated.
					LicenseKeyProvider.systemIdLoaded = true;
					ManagementObjectCollection managementObjectCollection = LicenseKeyProvider.GetWmiInstances(StringTable.GetString(2458));
					// Four properties of the same class are concatenated in a fixed order; a
					// property that cannot be read contributes an empty string.
					LicenseKeyProvider.cachedSystemId = LicenseKeyProvider.ReadFirstProperty(managementObjectCollection, StringTable.GetString(1996)) + LicenseKeyProvider.ReadFirstProperty(managementObjectCollection, StringTable.GetString(2482)) + LicenseKeyProvider.ReadFirstProperty(managementObjectCollection, StringTable.GetString(2520)) + LicenseKeyProvider.ReadFirstProperty(managementObjectCollection, StringTable.GetString(2546));
				}
				catch
				{
					LicenseKeyProvider.cachedSystemId = "";
				}
			}
			return LicenseKeyProvider.cachedSystemId;
		}

		private static string GetVolumeSerial()
		{
			if (!LicenseKeyProvider.volumeSerialLoaded)
			{
				try
				{
					LicenseKeyProvider.volumeSerialLoaded = true;
					// QueryWmiProperty already turns its own failures into an empty string, so the
					// catch below handles only exceptions from the table lookups.
					LicenseKeyProvider.cachedVolumeSerial = LicenseKeyProvider.QueryWmiProperty(StringTable.GetString(2564), StringTable.GetString(2024));
				}
				catch
				{
					LicenseKeyProvider.cachedVolumeSerial = "";
				}
			}
			return LicenseKeyProvider.cachedVolumeSerial;
		}
	}
}
