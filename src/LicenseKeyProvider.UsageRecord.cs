using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
	internal partial class LicenseKeyProvider
	{
		/// <summary>
		/// The trial state kept between runs, stored encrypted (AES-CBC, Base64) in the registry and
		/// in files. Of two stored records the one with the newer Timestamp wins.
		/// </summary>
		internal class UsageRecord
		{
			internal DateTime Timestamp;
			internal string IdAndHashStr = "";
			internal string SerialKey = "";
			internal DateTime LastSeenDate = DateTime.Now;
			internal int UsageDays;
			internal DateTime LastUsageDate = DateTime.Now;
			internal int ElapsedTicks;

			internal void FromBase64String(string text, byte[] key, byte[] iv)
			{
				SymmetricAlgorithm cipher = Utilities.StringTable.CreateSymmetricAlgorithm();
				cipher.Mode = CipherMode.CBC;
				byte[] encrypted = Convert.FromBase64String(text);
				byte[] plain = cipher.CreateDecryptor(key, iv).TransformFinalBlock(encrypted, 0, encrypted.Length);
				using (BinaryReader reader = new BinaryReader(new MemoryStream(plain), Encoding.UTF8))
				{
					Timestamp = DateTime.FromBinary(reader.ReadInt64());
					IdAndHashStr = reader.ReadString();
					SerialKey = reader.ReadString();
					LastSeenDate = DateTime.FromBinary(reader.ReadInt64());
					UsageDays = reader.ReadInt32();
					LastUsageDate = DateTime.FromBinary(reader.ReadInt64());
					ElapsedTicks = reader.ReadInt32();
				}
			}

			internal string ToBase64String(byte[] key, byte[] iv)
			{
				MemoryStream stream = new MemoryStream();
				using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
				{
					writer.Write(Timestamp.ToBinary());
					writer.Write(IdAndHashStr ?? "");
					writer.Write(SerialKey ?? "");
					writer.Write(LastSeenDate.ToBinary());
					writer.Write(UsageDays);
					writer.Write(LastUsageDate.ToBinary());
					writer.Write(ElapsedTicks);
				}
				SymmetricAlgorithm cipher = Utilities.StringTable.CreateSymmetricAlgorithm();
				cipher.Mode = CipherMode.CBC;
				byte[] plain = stream.ToArray();
				return Convert.ToBase64String(cipher.CreateEncryptor(key, iv).TransformFinalBlock(plain, 0, plain.Length));
			}
		}

		/// <summary>
		/// Stamps the record and writes it to every store the readers look in: the registry key, the
		/// file beside the type's assembly, the drive folder and the CommonApplicationData file, under
		/// name (LastCode when empty), and under CurrentCode too when includeCurrent is set. Each store
		/// fails quietly, as its reader does.
		/// </summary>
		internal static void SaveUsageRecord(ref UsageRecord record, Type type, bool includeCurrent, string name)
		{
			record.Timestamp = DateTime.Now;
			string text = record.ToBase64String(KeyTableA, KeyBuffer);
			string[] names = includeCurrent ? new string[] { name, CurrentCode } : new string[] { name };
			foreach (string entry in names)
			{
				string fileName = string.IsNullOrEmpty(entry) ? LastCode : entry;
				try
				{
					using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(LicenseConstants.RegistryPath + fileName + Utilities.StringTable.GetString(290)))
						key.SetValue(Utilities.StringTable.GetString(296), text);
				}
				catch
				{
				}
				SafeWriteFile(Path.GetDirectoryName(Utilities.StringTable.GetLocation(type.Assembly)), fileName, text);
				try
				{
					// The first folder ReadLicenseFromDrive tries for this name.
					int letter = Encoding.UTF8.GetBytes(fileName)[0];
					if (letter > 26)
						letter &= 15;
					letter += 65;
					string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), (char)letter + Utilities.StringTable.GetString(328));
					Directory.CreateDirectory(folder);
					SafeWriteFile(folder, fileName, text);
				}
				catch
				{
				}
				try
				{
					string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + LicenseConstants.DataFolderPath;
					Directory.CreateDirectory(folder);
					WriteFileBytes(folder + fileName, Encoding.Unicode.GetBytes(text));
				}
				catch
				{
				}
			}
		}
	}
}
