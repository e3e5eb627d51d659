/*
 * Unsigned multi-word integer arithmetic on BigNumber, whose words array holds 32-bit words least
 * significant first, with wordCount of them in use. ModPow builds on the number's operators by
 * repeated squaring and multiplying, reducing by the modulus at each step. BigNumberMath holds the
 * word-level routines: add, subtract, compare, short and long division, multiply-accumulate and
 * shifts. Long division leans on Compare, UsedWords, the short-division pair and both shifts. Most
 * results are built at their largest possible size and then passed to Normalize.
 */
using System;

namespace Licensing
{
	internal partial class LicenseKeyProvider
	{
		internal partial class BigNumber
		{
			/// <summary>
			/// The values are -1, 0 and 1, so a cast to int can be tested against zero, as
			/// DivideWithRemainder does.
			/// </summary>
			internal enum CompareResult
			{
				Less = -1,
				Equal = 0,
				Greater = 1
			}

			/// <summary>
			/// this ^ exponent mod modulus, square-and-multiply from the top bit of the exponent.
			/// </summary>
			public LicenseKeyProvider.BigNumber ModPow(LicenseKeyProvider.BigNumber exponent, LicenseKeyProvider.BigNumber modulus)
			{
				// Starting from 1 % modulus rather than 1 makes a modulus of 1 give 0, and a zero
				// exponent leaves the result at 1 % modulus.
				LicenseKeyProvider.BigNumber result = new LicenseKeyProvider.BigNumber(1u) % modulus;
				LicenseKeyProvider.BigNumber value = this % modulus;
				// Each step squares, then multiplies in the base when the bit is set: for exponent
				// 5 (binary 101) the result goes from 1 to v, then to v squared, to v to the
				// fourth, and to v to the fifth.
				for (int i = exponent.BitLength() - 1; i >= 0; i--)
				{
					result = (result * result) % modulus;
					if (exponent.TestBit(i))
					{
						result = (result * value) % modulus;
					}
				}
				return result;
			}

			internal static class BigNumberMath
			{
				internal static LicenseKeyProvider.BigNumber Add(LicenseKeyProvider.BigNumber a, LicenseKeyProvider.BigNumber b)
				{
					// One word beyond the longer operand holds the final carry: 0xFFFFFFFF plus 1
					// leaves word 0 as 0 and a carry of 1 in word 1.
					uint length = Math.Max(a.wordCount, b.wordCount);
					LicenseKeyProvider.BigNumber result = new LicenseKeyProvider.BigNumber(LicenseKeyProvider.BigNumber.CompareResult.Greater, length + 1u);
					ulong carry = 0ul;
					for (uint i = 0u; i < length; i += 1u)
					{
						// The sum is at most two words of 0xFFFFFFFF plus a carry of 1, below
						// 2^33, so the ulong cannot overflow.
						ulong sum = carry;
						if (i < a.wordCount)
						{
							sum += a.words[i];
						}
						if (i < b.wordCount)
						{
							sum += b.words[i];
						}
						result.words[i] = (uint)sum;
						carry = sum >> 32;
					}
					result.words[length] = (uint)carry;
					result.Normalize();
					return result;
				}

				internal static LicenseKeyProvider.BigNumber Subtract(LicenseKeyProvider.BigNumber big, LicenseKeyProvider.BigNumber small)
				{
					// The caller must pass big >= small; a borrow still set after the top word
					// means small was larger, and ArithmeticException is thrown.
					LicenseKeyProvider.BigNumber result = new LicenseKeyProvider.BigNumber(LicenseKeyProvider.BigNumber.CompareResult.Greater, big.wordCount);
					long borrow = 0L;
					for (uint i = 0u; i < big.wordCount; i += 1u)
					{
						// Working in long lets the difference go as low as -2^32, and the uint
						// cast keeps the wrapped low 32 bits: 0 minus 1 gives -1, stored as
						// 0xFFFFFFFF with a borrow of 1.
						long difference = (long)big.words[i] - borrow;
						if (i < small.wordCount)
						{
							difference -= small.words[i];
						}
						borrow = difference < 0L ? 1L : 0L;
						result.words[i] = (uint)difference;
					}
					if (borrow != 0L)
					{
						throw new ArithmeticException();
					}
					result.Normalize();
					return result;
				}

				internal static LicenseKeyProvider.BigNumber.CompareResult Compare(LicenseKeyProvider.BigNumber a, LicenseKeyProvider.BigNumber b)
				{
					// Leading zero words are skipped, so the same value stored with different
					// wordCount compares Equal; after that, words are compared from the most
					// significant down.
					uint lengthA = LicenseKeyProvider.BigNumber.BigNumberMath.UsedWords(a);
					uint lengthB = LicenseKeyProvider.BigNumber.BigNumberMath.UsedWords(b);
					if (lengthA != lengthB)
					{
						return lengthA > lengthB ? LicenseKeyProvider.BigNumber.CompareResult.Greater : LicenseKeyProvider.BigNumber.CompareResult.Less;
					}
					for (uint i = lengthA; i > 0u; i -= 1u)
					{
						if (a.words[i - 1u] != b.words[i - 1u])
						{
							return a.words[i - 1u] > b.words[i - 1u] ? LicenseKeyProvider.BigNumber.CompareResult.Greater : LicenseKeyProvider.BigNumber.CompareResult.Less;
						}
					}
					return LicenseKeyProvider.BigNumber.CompareResult.Equal;
				}

				internal static uint Remainder(LicenseKeyProvider.BigNumber n, uint divisor)
				{
					// Horner's rule from the top word: the remainder stays below divisor, so
					// shifting it 32 bits still fits a ulong. For words {5, 1} (2^32 + 5) and
					// divisor 10, the steps give 1, then 4294967301 % 10 = 1. A zero divisor
					// throws DivideByZeroException.
					ulong remainder = 0ul;
					for (uint i = n.wordCount; i > 0u; i -= 1u)
					{
						remainder = ((remainder << 32) | n.words[i - 1u]) % divisor;
					}
					return (uint)remainder;
				}

				/// <summary>
				/// Same top-down pass as Remainder, writing each partial quotient; every quotient
				/// word fits 32 bits because the carried remainder stays below divisor.
				/// </summary>
				internal static LicenseKeyProvider.BigNumber Divide(LicenseKeyProvider.BigNumber n, uint divisor)
				{
					LicenseKeyProvider.BigNumber result = new LicenseKeyProvider.BigNumber(LicenseKeyProvider.BigNumber.CompareResult.Greater, n.wordCount);
					ulong remainder = 0ul;
					for (uint i = n.wordCount; i > 0u; i -= 1u)
					{
						ulong current = (remainder << 32) | n.words[i - 1u];
						result.words[i - 1u] = (uint)(current / divisor);
						remainder = current % divisor;
					}
					result.Normalize();
					return result;
				}

				/// <summary>
				/// Long division (Knuth's algorithm D): returns { quotient, remainder }.
				/// </summary>
				internal static LicenseKeyProvider.BigNumber[] DivideWithRemainder(LicenseKeyProvider.BigNumber n, LicenseKeyProvider.BigNumber divisor)
				{
					// A dividend below the divisor gives quotient 0 and a copy of the dividend as
					// the remainder.
					if ((int)LicenseKeyProvider.BigNumber.BigNumberMath.Compare(n, divisor) < 0)
					{
						LicenseKeyProvider.BigNumber rest = new LicenseKeyProvider.BigNumber(n);
						rest.Normalize();
						return new LicenseKeyProvider.BigNumber[] { new LicenseKeyProvider.BigNumber(0u), rest };
					}
					uint divisorLength = LicenseKeyProvider.BigNumber.BigNumberMath.UsedWords(divisor);
					// A one-word divisor goes to the short-division routines, which also keeps the
					// read of v at divisorLength - 2 below in range.
					if (divisorLength == 1u)
					{
						uint word = divisor.words[0];
						return new LicenseKeyProvider.BigNumber[] { LicenseKeyProvider.BigNumber.BigNumberMath.Divide(n, word), new LicenseKeyProvider.BigNumber(LicenseKeyProvider.BigNumber.BigNumberMath.Remainder(n, word)) };
					}
					// shift counts the leading zero bits of the divisor's top word (0x00010000
					// gives 15), so that after shifting both numbers its top bit is set, which
					// keeps each quotient-digit estimate within a small correction of the true
					// digit.
					int shift = 0;
					for (uint top = divisor.words[divisorLength - 1u]; (top & 0x80000000u) == 0u; top <<= 1)
					{
						shift++;
					}
					uint length = LicenseKeyProvider.BigNumber.BigNumberMath.UsedWords(n);
					uint[] v = LicenseKeyProvider.BigNumber.BigNumberMath.ShiftLeft(divisor, shift).words;
					// The loop indexes u up to k + divisorLength, which reaches length, so the
					// shifted dividend is held in length + 1 words; u is changed in place and ends
					// as the remainder.
					LicenseKeyProvider.BigNumber remainder = new LicenseKeyProvider.BigNumber(LicenseKeyProvider.BigNumber.BigNumberMath.ShiftLeft(n, shift), length + 1u);
					uint[] u = remainder.words;
					LicenseKeyProvider.BigNumber quotient = new LicenseKeyProvider.BigNumber(LicenseKeyProvider.BigNumber.CompareResult.Greater, length - divisorLength + 1u);
					ulong vTop = v[divisorLength - 1u];
					ulong vNext = v[divisorLength - 2u];
					// j counts the quotient words from the top; quotient word k comes from
					// dividing the window u[k .. k + divisorLength] by v.
					for (uint j = length - divisorLength + 1u; j > 0u; j -= 1u)
					{
						uint k = j - 1u;
						ulong top = ((ulong)u[k + divisorLength] << 32) | u[k + divisorLength - 1u];
						ulong qhat = top / vTop;
						ulong rhat = top % vTop;
						// The second test runs only once qhat fits a word, so qhat * vNext cannot
						// overflow. Each round lowers the estimate by one, and once rhat exceeds a
						// word the test can no longer hold, so the loop stops.
						while (qhat > 0xFFFFFFFFul || qhat * vNext > ((rhat << 32) | u[k + divisorLength - 2u]))
						{
							qhat -= 1ul;
							rhat += vTop;
							if (rhat > 0xFFFFFFFFul)
							{
								break;
							}
						}
						ulong carry = 0ul;
						long borrow = 0L;
						// qhat * v is subtracted from the window of u word by word, carrying the
						// product's high half and a one-word borrow.
						for (uint i = 0u; i < divisorLength; i += 1u)
						{
							ulong product = qhat * v[i] + carry;
							carry = product >> 32;
							long difference = (long)u[k + i] - (long)(uint)product - borrow;
							u[k + i] = (uint)difference;
							borrow = difference < 0L ? 1L : 0L;
						}
						long last = (long)u[k + divisorLength] - (long)carry - borrow;
						u[k + divisorLength] = (uint)last;
						// A negative top word means qhat was still one too large: the digit is
						// lowered and v is added back once, and the wrap in the top word's
						// addition cancels the earlier negative.
						if (last < 0L)
						{
							qhat -= 1ul;
							ulong sum = 0ul;
							for (uint i = 0u; i < divisorLength; i += 1u)
							{
								sum += (ulong)u[k + i] + v[i];
								u[k + i] = (uint)sum;
								sum >>= 32;
							}
							u[k + divisorLength] += (uint)sum;
						}
						quotient.words[k] = (uint)qhat;
					}
					quotient.Normalize();
					// What is left in u is below the shifted divisor, so only its low
					// divisorLength words are kept before the right shift undoes the
					// normalization.
					remainder.wordCount = divisorLength;
					return new LicenseKeyProvider.BigNumber[] { quotient, LicenseKeyProvider.BigNumber.BigNumberMath.ShiftRight(remainder, shift) };
				}

				/// <summary>
				/// Adds x * y into product, starting at product[productOffset].
				/// </summary>
				internal static void MultiplyWords(uint[] x, uint xOffset, uint xLength, uint[] y, uint yOffset, uint yLength, uint[] product, uint productOffset)
				{
					// Schoolbook multiply-accumulate: product must already hold zero or the value
					// to add to. Each sum is at most (2^32-1)^2 + 2(2^32-1) = 2^64-1, so it fits a
					// ulong, and zero words of x are skipped because they add nothing.
					for (uint i = 0u; i < xLength; i += 1u)
					{
						ulong xWord = x[xOffset + i];
						if (xWord == 0ul)
						{
							continue;
						}
						ulong carry = 0ul;
						uint k = productOffset + i;
						for (uint j = 0u; j < yLength; j += 1u, k += 1u)
						{
							ulong sum = xWord * y[yOffset + j] + product[k] + carry;
							product[k] = (uint)sum;
							carry = sum >> 32;
						}
						// The carry runs on through the higher words of product but stops at its
						// end.
						for (; carry != 0ul && k < product.Length; k += 1u)
						{
							ulong sum = product[k] + carry;
							product[k] = (uint)sum;
							carry = sum >> 32;
						}
					}
				}

				internal static LicenseKeyProvider.BigNumber MultiplyByUInt(LicenseKeyProvider.BigNumber n, uint factor)
				{
					// One extra word takes the final carry.
					LicenseKeyProvider.BigNumber result = new LicenseKeyProvider.BigNumber(LicenseKeyProvider.BigNumber.CompareResult.Greater, n.wordCount + 1u);
					ulong carry = 0ul;
					for (uint i = 0u; i < n.wordCount; i += 1u)
					{
						ulong product = (ulong)n.words[i] * factor + carry;
						result.words[i] = (uint)product;
						carry = product >> 32;
					}
					result.words[n.wordCount] = (uint)carry;
					result.Normalize();
					return result;
				}

				internal static LicenseKeyProvider.BigNumber ShiftLeft(LicenseKeyProvider.BigNumber n, int bits)
				{
					// bits splits into whole words and a remainder: 40 gives wordShift 1 and
					// bitShift 8.
					uint wordShift = (uint)(bits >> 5);
					int bitShift = bits & 31;
					LicenseKeyProvider.BigNumber result = new LicenseKeyProvider.BigNumber(LicenseKeyProvider.BigNumber.CompareResult.Greater, n.wordCount + wordShift + 1u);
					for (uint i = 0u; i < n.wordCount; i += 1u)
					{
						uint word = n.words[i];
						result.words[i + wordShift] |= word << bitShift;
						// C# masks a uint shift count to five bits, so word >> 32 would return
						// word unchanged; the spill is written only for a partial shift. It lands
						// with = in the next slot, and the next source word ORs into that slot on
						// the following pass.
						if (bitShift != 0)
						{
							result.words[i + wordShift + 1u] = word >> (32 - bitShift);
						}
					}
					result.Normalize();
					return result;
				}

				internal static LicenseKeyProvider.BigNumber ShiftRight(LicenseKeyProvider.BigNumber n, int bits)
				{
					uint wordShift = (uint)(bits >> 5);
					int bitShift = bits & 31;
					// Shifting out every word gives zero.
					if (wordShift >= n.wordCount)
					{
						return new LicenseKeyProvider.BigNumber(0u);
					}
					uint length = n.wordCount - wordShift;
					LicenseKeyProvider.BigNumber result = new LicenseKeyProvider.BigNumber(LicenseKeyProvider.BigNumber.CompareResult.Greater, length);
					for (uint i = 0u; i < length; i += 1u)
					{
						uint word = n.words[i + wordShift] >> bitShift;
						// The top result word has no higher source word to take bits from.
						if (bitShift != 0 && i + 1u < length)
						{
							word |= n.words[i + wordShift + 1u] << (32 - bitShift);
						}
						result.words[i] = word;
					}
					result.Normalize();
					return result;
				}

				/// <summary>
				/// The result never drops below 1, so zero counts as one word.
				/// </summary>
				private static uint UsedWords(LicenseKeyProvider.BigNumber n)
				{
					uint length = n.wordCount;
					while (length > 1u && n.words[length - 1u] == 0u)
					{
						length -= 1u;
					}
					return length;
				}
			}
		}
	}
}
