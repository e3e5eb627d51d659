/*
 * Checks the provider's seeded random generator by seeding two or more providers alike and
 * comparing one output form against the raw 32-bit words. This pins down how every form draws from
 * the same sequence and how far each call moves it on.
 */
using System;
using Licensing;
using Xunit;

public class RandomTests
{
	private static LicenseKeyProvider Seeded(int seed)
	{
		LicenseKeyProvider provider = new LicenseKeyProvider();
		// Seeding is what lets two providers built here give the same sequence, which every test
		// below relies on.
		provider.SeedRandom(seed);
		return provider;
	}

	[Fact]
	public void SeedFixesTheSequenceAndSeedsDiffer()
	{
		LicenseKeyProvider a = Seeded(42), b = Seeded(42), c = Seeded(43);
		for (int i = 0; i < 5; i++)
		{
			uint value = a.NextRandomUInt();
			Assert.Equal(value, b.NextRandomUInt());
			Assert.NotEqual(value, c.NextRandomUInt());
		}
		// A seed of 0 still gives a live generator.
		Assert.NotEqual(0u, Seeded(0).NextRandomUInt());
	}

	[Fact]
	public void EachFormTakesOneStepOfTheSameGenerator()
	{
		// Four providers on one seed let each output form be compared step by step with the same
		// word stream.
		LicenseKeyProvider words = Seeded(7), ints = Seeded(7), ints2 = Seeded(7), doubles = Seeded(7);
		for (int i = 0; i < 200; i++)
		{
			uint word = words.NextRandomUInt();
			// Masking with int.MaxValue clears the top bit, so a word of 0x80000005 gives 5. The
			// double is that masked value divided by 2^31, so it lies in [0, 1).
			Assert.Equal((int)(word & int.MaxValue), ints2.NextRandomNonNegativeInt());
			Assert.Equal((word & int.MaxValue) / 2147483648.0, doubles.NextRandomDouble(), 12);
			// The NextRandomInt comparison is skipped when the masked word equals int.MaxValue, so
			// the test asserts nothing for that one value.
			if ((word & int.MaxValue) != int.MaxValue)
				Assert.Equal((int)(word & int.MaxValue), ints.NextRandomInt());
		}
	}

	[Fact]
	public void ScaledAndRangedValuesStayInBounds()
	{
		LicenseKeyProvider provider = Seeded(3);
		for (int i = 0; i < 500; i++)
		{
			// NextRandomScaled(10) excludes its bound and lands in 0..9, while NextRandomRange(5,
			// 15) includes 15.
			int scaled = provider.NextRandomScaled(10);
			Assert.InRange(scaled, 0, 9);
			Assert.InRange(provider.NextRandomRange(5, 15), 5, 15);
			// A span wider than int.MaxValue takes the long path.
			provider.NextRandomRange(int.MinValue, int.MaxValue);
		}
		// A scale of 0 gives 0, and a range with equal bounds returns that value. A negative scale
		// or reversed bounds must throw.
		Assert.Equal(0, provider.NextRandomScaled(0));
		Assert.Equal(4, provider.NextRandomRange(4, 4));
		Assert.ThrowsAny<Exception>(() => provider.NextRandomScaled(-1));
		Assert.ThrowsAny<Exception>(() => provider.NextRandomRange(2, 1));
	}

	[Fact]
	public void FillRandomBytesWritesWordsLowByteFirstAndKeepsTheTail()
	{
		LicenseKeyProvider words = Seeded(11), bytes = Seeded(11);
		byte[] buffer = new byte[6];
		bytes.FillRandomBytes(buffer);
		byte[] first = BitConverter.GetBytes(words.NextRandomUInt());
		byte[] second = BitConverter.GetBytes(words.NextRandomUInt());
		// Six bytes use two words: all four bytes of the first in BitConverter order, then the
		// first two bytes of the second. The second word's other two bytes are not carried into
		// later calls.
		Assert.Equal(new byte[] { first[0], first[1], first[2], first[3], second[0], second[1] }, buffer);
		// The generator moved on by the two words it used.
		Assert.Equal(words.NextRandomUInt(), bytes.NextRandomUInt());
		// An empty buffer must not throw.
		bytes.FillRandomBytes(new byte[0]);
	}

	[Fact]
	public void NextRandomBitReadsOneWordFromTheTopBitDown()
	{
		LicenseKeyProvider words = Seeded(5), bits = Seeded(5);
		uint word = words.NextRandomUInt();
		// Bits come from bit 31 down to bit 0 of one word, and NextRandomBit returns true where
		// the bit is clear.
		for (int bit = 31; bit >= 0; bit--)
			Assert.Equal((word & (1u << bit)) == 0, bits.NextRandomBit());
		// The 33rd call draws the next word.
		Assert.Equal((words.NextRandomUInt() & 0x80000000u) == 0, bits.NextRandomBit());
	}
}
