/*
 * Feeds hand-built licence records to LicenseSettings.ParseLicenseData and checks each parsed
 * value and each refusal. Record writes an Int32 length, that many header bytes, and then the key
 * and value text in UTF-16, taking each key from the string table at the index constants below.
 * Text values are Base64 of UTF-16, numbers and dates are plain text, and a boolean is true only
 * when it equals entry 296.
 */
using System;
using System.IO;
using System.Text;
using Licensing;
using Utilities;
using Xunit;

public class LicenseDataTests
{
	// Licence-data keys are string-table entries, as ParseLicenseData looks them up.
	internal const int MessageText = 6760, AlternateMessage = 6802, UseFallbackMessage = 6830, ShowWarning = 6948,
		IsNetworkLicense = 7174, CustomerName = 7242, GracePeriodDays = 7310, AllowHardwareBinding = 7380, MaxDevices = 7412,
		IsPerpetual = 7456, ExpirationDate = 7488, RequireNetwork = 7756, Attributes = 9022;

	/// <summary>
	/// ParsesEachKindOfValue expects trailing spaces in such a value to be trimmed after decoding.
	/// </summary>
	internal static string Text(string value) { return Convert.ToBase64String(Encoding.Unicode.GetBytes(value)); }
	internal static string True { get { return StringTable.GetString(296); } }

	/// <summary>A licence record: Int32 header length, the header, then "key|value|..." in UTF-16.</summary>
	internal static byte[] Record(params object[] pairs)
	{
		StringBuilder text = new StringBuilder();
		for (int i = 0; i < pairs.Length; i += 2)
			text.Append(StringTable.GetString((int)pairs[i])).Append('|').Append(pairs[i + 1]).Append('|');
		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		// A 3-byte header, with the key and value text starting right after it.
		writer.Write(3);
		writer.Write(new byte[] { 1, 2, 3 });
		writer.Write(Encoding.Unicode.GetBytes(text.ToString()));
		return stream.ToArray();
	}

	[Fact]
	public void ParsesEachKindOfValue()
	{
		LicenseKeyProvider.LicenseSettings settings = new LicenseKeyProvider.LicenseSettings();
		Assert.True(settings.ParseLicenseData(Record(
			CustomerName, Text("ACME  "), MaxDevices, "30", ShowWarning, True, IsNetworkLicense, "yes",
			ExpirationDate, "203001021530", Attributes, Text("edition|pro|seats|5"))));
		Assert.Equal("ACME", settings.CustomerName);
		Assert.Equal(30, settings.MaxDevices);
		Assert.True(settings.ShowWarning);
		// "yes" is not the true entry, so IsNetworkLicense stays false and the record is still
		// accepted.
		Assert.False(settings.IsNetworkLicense);
		// Dates are read as yyyyMMddHHmm, so 203001021530 is 2 January 2030 at 15:30.
		Assert.Equal(new DateTime(2030, 1, 2, 15, 30, 0), settings.ExpirationDate);
		// Attributes is one Text value holding its own key|value pairs, two of them here.
		Assert.Equal("pro", settings.Attributes["edition"]);
		Assert.Equal("5", settings.Attributes["seats"]);
	}

	[Fact]
	public void UtcDatesAreReadAsUtc()
	{
		LicenseKeyProvider.LicenseSettings settings = new LicenseKeyProvider.LicenseSettings();
		// Appending entry 4054 marks the time as UTC, and ExpirationDate holds that time converted
		// to local time.
		Assert.True(settings.ParseLicenseData(Record(ExpirationDate, "203001021530" + StringTable.GetString(4054))));
		Assert.Equal(new DateTime(2030, 1, 2, 15, 30, 0, DateTimeKind.Utc).ToLocalTime(), settings.ExpirationDate);
	}

	[Fact]
	public void FallbackMessageAndTrialLocksAdjustTheSettings()
	{
		LicenseKeyProvider.LicenseSettings settings = new LicenseKeyProvider.LicenseSettings();
		Assert.True(settings.ParseLicenseData(Record(MessageText, Text("a"), AlternateMessage, Text("b"), UseFallbackMessage, True,
			RequireNetwork, True, AllowHardwareBinding, True)));
		// With UseFallbackMessage true, MessageText takes AlternateMessage's value. With
		// AllowHardwareBinding set, RequireNetwork is cleared, but on its own it stays true.
		Assert.Equal("b", settings.MessageText);
		Assert.False(settings.RequireNetwork);
		settings = new LicenseKeyProvider.LicenseSettings();
		Assert.True(settings.ParseLicenseData(Record(RequireNetwork, True)));
		Assert.True(settings.RequireNetwork);
	}

	[Fact]
	public void BadRecordsAreRefused()
	{
		LicenseKeyProvider.LicenseSettings settings = new LicenseKeyProvider.LicenseSettings();
		// No key that marks a record: ShowWarning alone does not.
		Assert.False(settings.ParseLicenseData(Record(ShowWarning, True)));
		// A value that fails to convert, such as non-Base64 text or a non-numeric count, refuses
		// the whole record.
		Assert.False(settings.ParseLicenseData(Record(CustomerName, "not base64!")));
		Assert.False(settings.ParseLicenseData(Record(MaxDevices, "many")));
		// A date without hour and minute reads its default hour from an entry, a token here.
		Assert.False(settings.ParseLicenseData(Record(ExpirationDate, "20300102")));
		// Two bytes are too few to hold even the Int32 header length.
		Assert.False(settings.ParseLicenseData(new byte[] { 1, 0 }));
	}
}
