using System;

namespace Licensing
{
	internal partial class LicenseKeyProvider
	{
		internal partial class BigNumber
		{
			internal enum CompareResult
			{
				Less = -1,
				Equal = 0,
				Greater = 1
			}

			public BigNumber ModPow(BigNumber exponent, BigNumber modulus)
			{
				throw new NotImplementedException();
			}

			internal static class BigNumberMath
			{
				internal static BigNumber Add(BigNumber a, BigNumber b) { throw new NotImplementedException(); }
				internal static BigNumber Subtract(BigNumber big, BigNumber small) { throw new NotImplementedException(); }
				internal static CompareResult Compare(BigNumber a, BigNumber b) { throw new NotImplementedException(); }
				internal static uint Remainder(BigNumber n, uint divisor) { throw new NotImplementedException(); }
				internal static BigNumber Divide(BigNumber n, uint divisor) { throw new NotImplementedException(); }
				internal static BigNumber[] DivideWithRemainder(BigNumber n, BigNumber divisor) { throw new NotImplementedException(); }
				internal static void MultiplyWords(uint[] x, uint xOffset, uint xLength, uint[] y, uint yOffset, uint yLength, uint[] product, uint productOffset) { throw new NotImplementedException(); }
				internal static BigNumber MultiplyByUInt(BigNumber n, uint factor) { throw new NotImplementedException(); }
				internal static BigNumber ShiftLeft(BigNumber n, int bits) { throw new NotImplementedException(); }
				internal static BigNumber ShiftRight(BigNumber n, int bits) { throw new NotImplementedException(); }
			}
		}
	}
}
