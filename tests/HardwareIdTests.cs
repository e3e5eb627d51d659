/*
 * Checks the three hardware-ID forms (MAC address, local IP address, machine code) and how a
 * licence's ID is matched against them. Each form is six four-digit uppercase hex segments joined
 * by hyphens. Six flags each switch one segment, a kept static value can replace the computed ID,
 * and CountMatchingSegments accepts a licence ID whose differing segments stay within a tolerance.
 * Check puts the licence ID, the tolerance and the flags into LicenseSettings fields, whatever
 * those fields are named, and reads back which segments matched.
 */
using System.Linq;
using System.Reflection;
using Licensing;
using Xunit;

public class HardwareIdTests
{
	// The segment each flag of the ID methods switches, in argument order.
	private static readonly int[] SegmentOfFlag = { 1, 2, 3, 4, 0, 5 };
	/// <summary>
	/// The static fields that keep the ID of forms 0, 1 and 2, in that order.
	/// </summary>
	private static readonly string[] KeptField = { "cachedTag", "cachedName", "cachedPath" };

	private static bool[] AllOn()
	{
		return new bool[] { true, true, true, true, true, true };
	}

	/// <summary>
	/// Form 0 or 1 picks the MAC or IP method, and any other value falls through to GetMachineCode.
	/// </summary>
	private static string Id(int form, bool[] f, bool useKept = false)
	{
		if (form == 0)
			return LicenseKeyProvider.GetMACAddress(f[0], f[1], f[2], f[3], f[4], f[5], useKept);
		if (form == 1)
			return LicenseKeyProvider.GetLocalIPAddress(f[0], f[1], f[2], f[3], f[4], f[5], useKept);
		return LicenseKeyProvider.GetMachineCode(f[0], f[1], f[2], f[3], f[4], f[5], useKept);
	}

	private static string Segment(string id, int segment)
	{
		// Segment s starts at s*5, since each segment is four digits plus a hyphen. For example,
		// segment 2 is characters 10 to 13.
		return id.Substring(segment * 5, 4);
	}

	// Replaces the given segments with a non-hex value no form can produce.
	private static string Alter(string id, params int[] segments)
	{
		foreach (int s in segments)
			id = id.Substring(0, s * 5) + "GGGG" + id.Substring(s * 5 + 4);
		return id;
	}

	// Runs CountMatchingSegments with both tolerances set; matched is in segment order 0 to 5.
	private static bool Check(string licenceId, int tolerance, bool[] f, out bool[] matched)
	{
		LicenseKeyProvider.LicenseSettings s = new LicenseKeyProvider.LicenseSettings();
		s.CustomerName = licenceId;
		s.GracePeriodDays = tolerance;
		s.EnableLogging = f[0];
		s.AllowRemote = f[1];
		s.RequireActivation = f[2];
		s.ShowWarning = f[3];
		s.IsEvaluation = f[4];
		s.IsExpired = f[5];
		bool m0 = false, m1 = false, m2 = false, m3 = false, m4 = false, m5 = false;
		// The refs are passed as m1 to m4, then m0, then m5, because the method's outputs follow
		// flag order, in which segment 0 comes fifth. The array puts them back in segment order.
		bool result = LicenseKeyProvider.CountMatchingSegments(tolerance, s, ref m1, ref m2, ref m3, ref m4, ref m0, ref m5);
		matched = new bool[] { m0, m1, m2, m3, m4, m5 };
		return result;
	}

	[Fact]
	public void EachFormIsSixHexSegmentsStableAndDistinct()
	{
		string[] ids = new string[3];
		for (int form = 0; form < 3; form++)
		{
			ids[form] = Id(form, AllOn());
			Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){5}$", ids[form]);
			Assert.Equal(ids[form], Id(form, AllOn()));
		}
		// With all flags on, the three forms must all differ from one another.
		Assert.Equal(3, ids.Distinct().Count());
		Assert.False(string.IsNullOrEmpty(LicenseKeyProvider.GetSerialNumber()));
	}

	[Fact]
	public void SwitchedOffFlagFixesOnlyItsSegment()
	{
		for (int flag = 0; flag < 6; flag++)
		{
			bool[] f = AllOn();
			f[flag] = false;
			int off = SegmentOfFlag[flag];
			string fixedValue = Segment(Id(0, f), off);
			for (int form = 0; form < 3; form++)
			{
				string on = Id(form, AllOn());
				string id = Id(form, f);
				Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){5}$", id);
				// A switched-off segment takes one fixed value, read here from form 0 and expected
				// in all three forms. It must differ from the segment's computed value, and the
				// other five segments must not change.
				Assert.NotEqual(Segment(on, off), fixedValue);
				for (int s = 0; s < 6; s++)
					Assert.Equal(s == off ? fixedValue : Segment(on, s), Segment(id, s));
			}
		}
	}

	[Fact]
	public void KeptIdIsUsedOnlyWhenAskedAndWhole()
	{
		const string kept = "AAAA-BBBB-CCCC-DDDD-EEEE-FFFF";
		bool[] f = AllOn();
		// Flag 4 off fixes segment 0, so the kept ID comes back with 0000 in front and its other
		// segments unchanged.
		f[4] = false;
		for (int form = 0; form < 3; form++)
		{
			FieldInfo field = typeof(LicenseKeyProvider).GetField(KeptField[form], BindingFlags.NonPublic | BindingFlags.Static);
			object saved = field.GetValue(null);
			string computed = Id(form, AllOn());
			try
			{
				field.SetValue(null, kept);
				Assert.Equal(kept, Id(form, AllOn(), true));
				Assert.Equal("0000" + kept.Substring(4), Id(form, f, true));
				Assert.Equal(computed, Id(form, AllOn()));
				// A kept value one character short is not used even when asked for, so the
				// computed ID comes back.
				field.SetValue(null, kept.Substring(1));
				Assert.Equal(computed, Id(form, AllOn(), true));
			}
			finally
			{
				field.SetValue(null, saved);
			}
		}
	}

	[Theory]
	[InlineData(0)]
	[InlineData(1)]
	[InlineData(2)]
	public void LicenceIdMatchesWithinTolerance(int tolerance)
	{
		string machine = Id(0, AllOn());
		bool[] matched;
		Assert.True(Check(machine, tolerance, AllOn(), out matched));
		Assert.All(matched, Assert.True);

		// For tolerance 2, within is {5, 0} and beyond is {5, 0, 3}. Two altered segments still
		// match, but three do not.
		int[] within = new int[] { 5, 0, 3 }.Take(tolerance).ToArray();
		int[] beyond = new int[] { 5, 0, 3 }.Take(tolerance + 1).ToArray();
		Assert.True(Check(Alter(machine, within), tolerance, AllOn(), out matched));
		for (int s = 0; s < 6; s++)
			Assert.Equal(!within.Contains(s), matched[s]);

		// The later forms do not rescue it, and the outputs still tell the segments apart.
		Assert.False(Check(Alter(machine, beyond), tolerance, AllOn(), out matched));
		for (int s = 0; s < 6; s++)
			Assert.Equal(!beyond.Contains(s), matched[s]);

		// Turning off the flag of every altered segment lets the same ID pass, so a switched-off
		// segment does not count against the tolerance.
		bool[] f = AllOn();
		foreach (int s in beyond)
			f[System.Array.IndexOf(SegmentOfFlag, s)] = false;
		Assert.True(Check(Alter(machine, beyond), tolerance, f, out matched));
	}

	[Fact]
	public void SegmentFourAcceptsThisMachinesCodeFromAnyForm()
	{
		string machine = Id(0, AllOn());
		// Segment 4 of form 2 differs from form 0's, yet IsIPAddressOnBlacklist accepts both. At
		// tolerance 0, CountMatchingSegments then counts segment 4 as matched, while the non-hex
		// value fails.
		string other = Segment(Id(2, AllOn()), 4);
		Assert.NotEqual(Segment(machine, 4), other);
		Assert.True(LicenseKeyProvider.IsIPAddressOnBlacklist(other));
		Assert.True(LicenseKeyProvider.IsIPAddressOnBlacklist(Segment(machine, 4)));
		Assert.False(LicenseKeyProvider.IsIPAddressOnBlacklist("GGGG"));

		bool[] matched;
		Assert.True(Check(machine.Substring(0, 20) + other + machine.Substring(24), 0, AllOn(), out matched));
		Assert.True(matched[4]);
		Assert.False(Check(Alter(machine, 4), 0, AllOn(), out matched));
		Assert.False(matched[4]);
	}

	[Fact]
	public void KeyPrefixChangesTheCodesOfALicenceRequest()
	{
		// BuildCurrentCode returns the same code on each call. BuildLicenseCode(true) also stores
		// LastCode and CurrentCode, which the next two asserts read.
		string current = LicenseKeyProvider.BuildCurrentCode();
		Assert.Equal(current, LicenseKeyProvider.BuildCurrentCode());
		string code = LicenseKeyProvider.BuildLicenseCode(true);
		Assert.Equal(code, LicenseKeyProvider.LastCode);
		Assert.Equal(current, LicenseKeyProvider.CurrentCode);
		string stored = LicenseKeyProvider.BuildLicenseCode(false);
		LicenseKeyProvider.KeyPrefix = "ACME";
		try
		{
			Assert.NotEqual(current, LicenseKeyProvider.BuildCurrentCode());
			Assert.NotEqual(code, LicenseKeyProvider.BuildLicenseCode(true));
			// The code of the stored record never depends on the prefix.
			Assert.Equal(stored, LicenseKeyProvider.BuildLicenseCode(false));
		}
		finally
		{
			// Restoring the empty prefix and rebuilding resets LastCode and CurrentCode for later
			// tests.
			LicenseKeyProvider.KeyPrefix = "";
			LicenseKeyProvider.BuildLicenseCode(true);
		}
	}
}
