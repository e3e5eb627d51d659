/*
 * Checks how GetLicense and the start-up check answer when no valid licence exists. Licensed is
 * the type whose licence is sought, resolved from a resource token. The tests cover refusal at run
 * time and design time, a licence file at the built path that fails its signature, the placeholder
 * returned while the static isResolving flag is set, and a start-up check that runs only once.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using Licensing;
using Xunit;

public class StartupTests
{
	private static readonly Type Licensed = Type.GetTypeFromHandle(Resources.ResourceTokens.ResolveTypeHandle(33554599));

	private class DesignContext : LicenseContext
	{
		/// <summary>
		/// Forces design-time mode, so refusal is checked under the second usage mode too.
		/// </summary>
		public override LicenseUsageMode UsageMode { get { return LicenseUsageMode.Designtime; } }
	}

	[Fact]
	public void WithoutALicenceFileEveryCheckIsRefused()
	{
		// With allowExceptions false, a refusal comes back as null rather than an exception.
		Assert.Null(new LicenseKeyProvider().GetLicense(null, Licensed, null, false));
		Assert.Null(new LicenseKeyProvider().GetLicense(new DesignContext(), Licensed, null, false));
		// A refusal thrown as LicenseException does not leave the next call a placeholder.
		Assert.Throws<LicenseException>(() => LicenseManager.Validate(Licensed));
		Assert.Throws<LicenseException>(() => LicenseManager.Validate(Licensed));
		Assert.False(LicenseManager.IsValid(Licensed));
	}

	[Fact]
	public void ALicenceFileThatFailsItsSignatureIsRefused()
	{
		string path = LicenseKeyProvider.BuildLicensePath("");
		try
		{
			// A well-formed record (it parses), with a header that is no signature of the product key.
			byte[] record = LicenseDataTests.Record(LicenseDataTests.CustomerName, LicenseDataTests.Text("ACME"));
			Assert.True(new LicenseKeyProvider.LicenseSettings().ParseLicenseData(record));
			File.WriteAllBytes(path, record);
			Assert.Null(new LicenseKeyProvider().GetLicense(null, Licensed, null, false));
			// The same refusal with allowExceptions true throws LicenseException.
			Assert.Throws<LicenseException>(() => new LicenseKeyProvider().GetLicense(null, Licensed, null, true));
		}
		finally
		{
			// Deleting in finally keeps the bad file from reaching other tests.
			File.Delete(path);
		}
	}

	[Fact]
	public void ANestedCallGetsThePlaceholderLicence()
	{
		FieldInfo resolving = typeof(LicenseKeyProvider).GetField("isResolving", BindingFlags.NonPublic | BindingFlags.Static);
		// Setting the private static flag by reflection stands for a call made while a licence is
		// already being resolved. It is reset in finally so other tests see normal behaviour.
		resolving.SetValue(null, true);
		try
		{
			License license = new LicenseKeyProvider().GetLicense(null, Licensed, null, true);
			Assert.IsType<LicenseKeyProvider.LicenseInstance>(license);
			Assert.Equal("", license.LicenseKey);
		}
		finally
		{
			resolving.SetValue(null, false);
		}
	}

	[Fact]
	public void EnsureInitializedChecksOnce()
	{
		// With no licence present, the first call throws.
		Assert.Throws<LicenseException>(() => LicenseKeyProvider.EnsureInitialized());
		// The start-up check ran; a later call returns at once.
		LicenseKeyProvider.EnsureInitialized();
	}
}
