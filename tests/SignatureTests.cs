/*
 * Compares the provider's BigNumber arithmetic with System.Numerics.BigInteger, and its RSA
 * verifier with the platform RSA classes. Helpers convert between big-endian byte arrays and
 * BigInteger, so each BigNumber result is checked byte for byte. One shared 2048-bit key signs
 * test data with MD5. The verifier, loaded from an XML public key built from that key, must accept
 * the signature and refuse altered data or a shortened signature.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using Licensing;
using Utilities;
using Xunit;

public class SignatureTests
{
	/// <summary>
	/// Shared by all tests, so signatures from Sign verify under the XML key built from these same
	/// parameters.
	/// </summary>
	private static readonly RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider(2048);

	private static BigInteger ToBig(byte[] bigEndian)
	{
		// BigInteger reads little-endian two's complement, so the bytes are reversed and a zero
		// byte is appended to keep the value non-negative. For example, {0x80} becomes 128, not
		// -128.
		return new BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray());
	}

	private static byte[] ToBytes(BigInteger value)
	{
		byte[] little = value.ToByteArray();
		int length = little.Length;
		// ToByteArray can add a zero sign byte (128 gives {0x80, 0x00}). Such zeros are trimmed,
		// but one byte is always kept, so zero yields {0}.
		while (length > 1 && little[length - 1] == 0)
		{
			length--;
		}
		return little.Take(length).Reverse().ToArray();
	}

	private static LicenseKeyProvider.BigNumber Num(BigInteger value)
	{
		return new LicenseKeyProvider.BigNumber(ToBytes(value));
	}

	private static void Same(BigInteger expected, LicenseKeyProvider.BigNumber actual)
	{
		// This passes only if BigNumber.ToByteArray gives the same minimal big-endian form as
		// ToBytes.
		Assert.Equal(ToBytes(expected), actual.ToByteArray());
	}

	// Bytes that are mostly 0xFF or 0x00, so carries and borrows run across whole words.
	private static BigInteger RandomValue(Random random, int maxBytes)
	{
		byte[] bytes = new byte[random.Next(1, maxBytes + 1)];
		for (int i = 0; i < bytes.Length; i++)
		{
			int kind = random.Next(4);
			// About half the bytes are 0xFF, a quarter 0x00 and a quarter random.
			bytes[i] = kind < 2 ? (byte)255 : kind == 2 ? (byte)0 : (byte)random.Next(256);
		}
		return ToBig(bytes);
	}

	[Fact]
	public void ArithmeticMatchesBigInteger()
	{
		BigInteger allOnes = (BigInteger.One << 96) - 1;
		// 2^96 - 1 has all of its low 96 bits set, so adding one carries out of every one of them.
		// Subtracting one from 2^96 borrows back across them all.
		Same(BigInteger.One << 96, Num(allOnes) + Num(1));
		Same(allOnes, Num(BigInteger.One << 96) - Num(1));
		// Needs the add-back step of long division.
		BigInteger n = (BigInteger.One << 95) + 3;
		BigInteger d = (BigInteger.One << 93) + 1;
		Same(n / d, Num(n) / Num(d));
		Same(n % d, Num(n) % Num(d));
		// Zero held in three words must still compare below one.
		Assert.True(new LicenseKeyProvider.BigNumber(LicenseKeyProvider.BigNumber.CompareResult.Greater, 3u) < Num(1));

		Random random = new Random(1234);
		for (int i = 0; i < 50; i++)
		{
			BigInteger a = RandomValue(random, 40);
			BigInteger b = RandomValue(random, 24);
			int small = random.Next(1, int.MaxValue);
			int shift = random.Next(0, 100);
			// Subtraction is checked as the larger minus the smaller, so the expected result is
			// never negative.
			BigInteger big = BigInteger.Max(a, b), less = BigInteger.Min(a, b);
			Same(a + b, Num(a) + Num(b));
			Same(big - less, Num(big) - Num(less));
			Same(a * b, Num(a) * Num(b));
			if (!b.IsZero)
			{
				Same(a / b, Num(a) / Num(b));
				Same(a % b, Num(a) % Num(b));
			}
			// small is between 1 and int.MaxValue - 1, so it is never zero and fits both int and
			// uint.
			Same(a / small, Num(a) / small);
			Assert.Equal((uint)(a % small), Num(a) % (uint)small);
			Same(a << shift, Num(a) << shift);
			Same(a >> shift, Num(a) >> shift);
			// A modulus above 1 keeps ModPow defined; b of 0 would divide by zero.
			if (b > 1)
			{
				BigInteger e = RandomValue(random, 8);
				Same(BigInteger.ModPow(a, e, b), Num(a).ModPow(Num(e), Num(b)));
			}
		}
	}

	private static string PublicKeyXml(RSAParameters key)
	{
		// Builds the XML public key form from the exported modulus and exponent, each
		// Base64-encoded, with element names taken from StringTable.
		return "<RSAKeyValue><" + StringTable.GetString(9088) + ">" + Convert.ToBase64String(key.Modulus) + "</" + StringTable.GetString(9088) + "><"
			+ StringTable.GetString(9106) + ">" + Convert.ToBase64String(key.Exponent) + "</" + StringTable.GetString(9106) + "></RSAKeyValue>";
	}

	private static byte[] Sign(byte[] data)
	{
		// Signs with the platform key using MD5 as the hash, which the verifier must match to
		// accept the signature.
		return Rsa.SignData(data, new MD5CryptoServiceProvider());
	}

	[Fact]
	public void SignatureUnderXmlKeyIsAcceptedAndTamperingRefused()
	{
		LicenseKeyProvider.RsaVerifier verifier = LicenseKeyProvider.LoadRsaVerifier(PublicKeyXml(Rsa.ExportParameters(false)), 2048);
		byte[] data = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
		byte[] signature = Sign(data);
		Assert.True(LicenseKeyProvider.VerifySignature(verifier, data, signature));
		byte[] changed = (byte[])data.Clone();
		// Flipping a single bit of the data must break verification, and so must a signature one
		// byte short.
		changed[4] ^= 1;
		Assert.False(LicenseKeyProvider.VerifySignature(verifier, changed, signature));
		Assert.False(LicenseKeyProvider.VerifySignature(verifier, data, signature.Take(signature.Length - 1).ToArray()));
	}

	[Fact]
	public void RawEncryptMatchesModPowAndDecryptGivesInputBack()
	{
		RSAParameters key = Rsa.ExportParameters(true);
		LicenseKeyProvider.RsaVerifier verifier = new LicenseKeyProvider.RsaVerifier(2048);
		verifier.ImportParameters(key);
		// 256 bytes matches the 2048-bit modulus. Zeroing the first byte keeps the input below the
		// modulus, so decrypting the encrypted value returns the input unchanged.
		byte[] input = new byte[256];
		new Random(99).NextBytes(input);
		input[0] = 0;
		byte[] encrypted = verifier.RawPublicEncrypt(input);
		// Raw encryption is unpadded and must equal input^e mod n exactly.
		BigInteger expected = BigInteger.ModPow(ToBig(input), ToBig(key.Exponent), ToBig(key.Modulus));
		Assert.Equal(expected, ToBig(encrypted));
		Assert.Equal(input, verifier.RawPrivateDecrypt(encrypted));
	}

	[Fact]
	public void ReplyCheckRefusesReplySignedByAnotherKey()
	{
		byte[] data = new byte[] { 10, 20, 30, 40 };
		byte[] header = Sign(data);
		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		// The reply is laid out as a 4-byte length, then the signature, then the data.
		writer.Write(header.Length);
		writer.Write(header);
		writer.Write(data);
		LicenseKeyProvider.RsaVerifier own = LicenseKeyProvider.LoadRsaVerifier(PublicKeyXml(Rsa.ExportParameters(false)), 2048);
		// The signature is valid under the test key, yet VerifyResponse must still refuse the
		// reply, so the reply check does not use the test's key.
		Assert.True(LicenseKeyProvider.VerifySignature(own, data, header));
		Assert.False(LicenseKeyProvider.LicenseSettings.VerifyResponse(stream.ToArray()));
	}
}
