using Licensing;
using Xunit;

public class RandomTests
{
	[Fact]
	public void SameSeedGivesSameSequence()
	{
		LicenseKeyProvider a = new LicenseKeyProvider();
		LicenseKeyProvider b = new LicenseKeyProvider();
		a.SeedRandom(42);
		b.SeedRandom(42);
		Assert.Equal(a.NextRandomUInt(), b.NextRandomUInt());
	}
}
