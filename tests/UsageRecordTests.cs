/*
 * Round-trips usage records through two stores: a registry key under the current user and a file
 * in the common application data folder. Each test saves under a fresh or code-derived name and
 * reads back through both readers. Most tests remove what they wrote in finally. The readers take
 * the record by ref, fill a null one, keep whichever record has the later Timestamp, and skip
 * stores they cannot decode.
 */
using System;
using System.IO;
using System.Text;
using Licensing;
using Microsoft.Win32;
using Utilities;
using Xunit;

public class UsageRecordTests
{
	private static string DataFile(string name)
	{
		// This is plain concatenation, so the separator between the folder and the name has to
		// come from DataFolderPath.
		return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + LicenseConstants.DataFolderPath + name;
	}

	internal static void Remove(string name)
	{
		// A checker's timer may still be saving: the cleanup is best effort.
		try
		{
			// With false, a missing key does not throw.
			Registry.CurrentUser.DeleteSubKeyTree(LicenseConstants.RegistryPath + name + StringTable.GetString(290), false);
			File.Delete(DataFile(name));
		}
		catch (Exception)
		{
		}
		// The drive folder SaveUsageRecord makes for the name; nothing lands in it under Mono.
		string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), (char)((name[0] > 26 ? name[0] & 15 : name[0]) + 65) + StringTable.GetString(328));
		// Only an empty folder is removed; anything else in it stays.
		if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
			Directory.Delete(folder);
	}

	[Fact]
	public void SavedRecordIsReadBackFromRegistryAndDataFile()
	{
		// A fresh GUID name keeps this record apart from those of other runs.
		string name = "usage-" + Guid.NewGuid().ToString("N");
		try
		{
			LicenseKeyProvider.UsageRecord saved = new LicenseKeyProvider.UsageRecord();
			saved.UsageDays = 12;
			saved.ElapsedTicks = 345;
			// The text holds backslashes and must come back unchanged from both stores.
			saved.IdAndHashStr = "a\\b\\c";
			saved.LastSeenDate = new DateTime(2031, 5, 6, 7, 8, 9);
			LicenseKeyProvider.SaveUsageRecord(ref saved, typeof(LicenseKeyProvider), false, name);

			LicenseKeyProvider.UsageRecord fromRegistry = null, fromFile = null;
			LicenseKeyProvider.ReadLicenseFromRegistry(ref fromRegistry, null, name);
			LicenseKeyProvider.ReadLicenseFromDataFolder(ref fromFile, null, name);
			foreach (LicenseKeyProvider.UsageRecord read in new[] { fromRegistry, fromFile })
			{
				Assert.Equal(12, read.UsageDays);
				Assert.Equal(345, read.ElapsedTicks);
				Assert.Equal("a\\b\\c", read.IdAndHashStr);
				Assert.Equal(saved.LastSeenDate, read.LastSeenDate);
				// saved is passed by ref, so its Timestamp is whatever the save left in it, and
				// both stores must hold that value.
				Assert.Equal(saved.Timestamp, read.Timestamp);
			}

			// Of two records the newer one wins, whichever is met first.
			LicenseKeyProvider.UsageRecord older = new LicenseKeyProvider.UsageRecord();
			older.Timestamp = saved.Timestamp.AddDays(-1);
			LicenseKeyProvider.ReadLicenseFromRegistry(ref older, null, name);
			Assert.Equal(12, older.UsageDays);
			LicenseKeyProvider.UsageRecord newer = new LicenseKeyProvider.UsageRecord();
			newer.Timestamp = saved.Timestamp.AddDays(1);
			LicenseKeyProvider.ReadLicenseFromDataFolder(ref newer, null, name);
			// The passed-in record is the newer one, so it is kept and its UsageDays stays 0.
			Assert.Equal(0, newer.UsageDays);
		}
		finally
		{
			Remove(name);
		}
	}

	[Fact]
	public void RecordSavedUnderTheCodesIsReadBackByTheirReaders()
	{
		// Built first, so the codes used by the save without a name and by the readers below are
		// in place.
		LicenseKeyProvider.BuildLicenseCode(true);
		try
		{
			LicenseKeyProvider.UsageRecord saved = new LicenseKeyProvider.UsageRecord();
			saved.UsageDays = 7;
			// No name: LastCode, and CurrentCode too.
			LicenseKeyProvider.SaveUsageRecord(ref saved, typeof(LicenseKeyProvider), true, null);
			LicenseKeyProvider.UsageRecord current = null, last = null, files = null;
			LicenseKeyProvider.ReadLicenseFromRegistry(ref current, null, LicenseKeyProvider.CurrentCode);
			LicenseKeyProvider.ReadUserLicense(ref last, null, false);
			// The registry reader under CurrentCode, the user reader and the file loader must all
			// see the single record saved without a name.
			LicenseKeyProvider.LoadLicenseFiles(ref files, null, true);
			Assert.Equal(7, current.UsageDays);
			Assert.Equal(7, last.UsageDays);
			Assert.Equal(7, files.UsageDays);
		}
		finally
		{
			Remove(LicenseKeyProvider.LastCode);
			Remove(LicenseKeyProvider.CurrentCode);
		}
	}

	[Fact]
	public void UnreadableRecordsAreSkipped()
	{
		string name = "broken-" + Guid.NewGuid().ToString("N");
		try
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LicenseConstants.RegistryPath + name + StringTable.GetString(290)))
				key.SetValue(StringTable.GetString(296), "not base64 at all");
			Directory.CreateDirectory(Path.GetDirectoryName(DataFile(name)));
			// Valid Base64, but not a record encrypted with the record key.
			LicenseKeyProvider.WriteFileBytes(DataFile(name), Encoding.Unicode.GetBytes(Convert.ToBase64String(new byte[32])));
			LicenseKeyProvider.UsageRecord record = null;
			LicenseKeyProvider.ReadLicenseFromRegistry(ref record, null, name);
			LicenseKeyProvider.ReadLicenseFromDataFolder(ref record, null, name);
			// Both stores are unreadable, so the record stays null and nothing throws.
			Assert.Null(record);
		}
		finally
		{
			Remove(name);
		}
	}

	[Fact]
	public void LoadLicenseStateSavesTheIdsItKeeps()
	{
		string code = LicenseKeyProvider.BuildLicenseCode(false);
		// LoadLicenseState(true) must save a record under the code built above.
		LicenseKeyProvider.LoadLicenseState(true);
		LicenseKeyProvider.UsageRecord record = null;
		LicenseKeyProvider.ReadLicenseFromRegistry(ref record, null, code);
		string separator = StringTable.GetString(290);
		// IdAndHashStr joins the machine code, local IP address and MAC address with the
		// StringTable separator.
		Assert.Equal(LicenseKeyProvider.GetMachineCode(true, true, true, true, true, true, false) + separator
			+ LicenseKeyProvider.GetLocalIPAddress(true, true, true, true, true, true, false) + separator
			+ LicenseKeyProvider.GetMACAddress(true, true, true, true, true, true, false), record.IdAndHashStr);
		// FromBase64String throws on anything but valid Base64, so this checks the form of
		// SerialKey.
		Assert.NotNull(Convert.FromBase64String(record.SerialKey));
		// The data file holds the same record.
		LicenseKeyProvider.UsageRecord fromFile = null;
		LicenseKeyProvider.ReadLicenseFromDataFolder(ref fromFile, null, code);
		Assert.Equal(record.Timestamp, fromFile.Timestamp);
	}
}
