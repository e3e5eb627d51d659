/*
 * Checks the path and hashing helpers of LicenseKeyProvider: where the licence directory comes
 * from, how licence paths are formatted, the MD5 hex string, and the AES encryption to Base64.
 * DesignContext is a LicenseContext that offers only ITypeResolutionService, so
 * GetLicenseDirectory takes the assembly's path from it instead of from the loaded module.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Licensing;
using Utilities;
using Xunit;

public class PathAndHashTests
{
	private class DesignContext : LicenseContext, ITypeResolutionService
	{
		/// <summary>
		/// Only the type resolution service is offered, and every other service type gets null.
		/// </summary>
		public override object GetService(Type type) { return type == typeof(ITypeResolutionService) ? this : null; }
		/// <summary>
		/// A fixed path built from the assembly name lets the test predict the directory.
		/// </summary>
		public string GetPathOfAssembly(AssemblyName name) { return "/design/bin/" + name.Name + ".dll"; }
		public Assembly GetAssembly(AssemblyName name) { return null; }
		public Assembly GetAssembly(AssemblyName name, bool throwOnError) { return null; }
		public Type GetType(string name) { return null; }
		public Type GetType(string name, bool throwOnError) { return null; }
		public Type GetType(string name, bool throwOnError, bool ignoreCase) { return null; }
		public void ReferenceAssembly(AssemblyName name) { }
	}

	[Fact]
	public void LicenseDirectoryComesFromTheDesignHostOrTheLoadedModule()
	{
		Assert.Equal(Path.GetDirectoryName("/design/bin/Licensing.dll"), LicenseKeyProvider.GetLicenseDirectory(new DesignContext()));
		string loaded = Path.GetDirectoryName(typeof(LicenseKeyProvider).Module.FullyQualifiedName);
		// With no context, or with the runtime's current context, the directory is the one holding
		// the module that contains LicenseKeyProvider.
		Assert.Equal(loaded, LicenseKeyProvider.GetLicenseDirectory(null));
		Assert.Equal(loaded, LicenseKeyProvider.GetLicenseDirectory(LicenseManager.CurrentContext));
	}

	[Fact]
	public void LicensePathsAreBuiltFromTheirEntries()
	{
		// The path formats are string-table entries, which come back as tokens here.
		Assert.Equal(string.Format(StringTable.GetString(0), "x", "y"), LicenseKeyProvider.BuildLicensePath("a"));
		Assert.Equal(string.Format(StringTable.GetString(32), "x", "y"), LicenseKeyProvider.BuildLicenseBackupPath("a"));
		// string.Format returns an entry with no placeholders unchanged, so these paths do not
		// depend on their argument.
		Assert.Equal(LicenseKeyProvider.BuildLicensePath("a"), LicenseKeyProvider.BuildTempPath("b"));
	}

	[Fact]
	public void ComputeHashHexIsTheMd5OfTheText()
	{
		// Both empty and null give an empty string.
		Assert.Equal("", LicenseKeyProvider.ComputeHashHex(""));
		Assert.Equal("", LicenseKeyProvider.ComputeHashHex(null));
		byte[] md5 = MD5.Create().ComputeHash(Encoding.Default.GetBytes("licence"));
		// The expected value is the MD5 of the text's Encoding.Default bytes, turned to hex by
		// BitConverter with entry 60 removed.
		string expected = BitConverter.ToString(md5).Replace(StringTable.GetString(60), "");
		Assert.Equal(expected, LicenseKeyProvider.ComputeHashHex("licence"));
		Assert.NotEqual(expected, LicenseKeyProvider.ComputeHashHex("licencf"));
	}

	[Fact]
	public void EncryptToBase64DecryptsBackWithThePlaceholderKey()
	{
		string encrypted = LicenseKeyProvider.EncryptToBase64("hardware 42");
		Rijndael aes = Rijndael.Create();
		// CBC mode with the 32-byte key and 16-byte IV. The plaintext is read as UTF-16, so
		// decryption must give back the original string.
		aes.Mode = CipherMode.CBC;
		byte[] cipher = Convert.FromBase64String(encrypted);
		byte[] plain = aes.CreateDecryptor(Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_KEY_PLACEHOLDER_"), Encoding.ASCII.GetBytes("IV_PLACEHOLDER__")).TransformFinalBlock(cipher, 0, cipher.Length);
		Assert.Equal("hardware 42", Encoding.Unicode.GetString(plain));
	}
}
