/*
 * Enforces a license and checks RSA signatures. A timer callback counts ticks under a shared lock
 * and saves usage on each tick. Once a configured threshold and counter limit are reached, it
 * raises an event, notifies the host, stops its timer and may show a message and end the process.
 * RsaVerifier does raw modular exponentiation over BigNumber and checks signature blocks with
 * padding against a 16-byte hash. BigNumber holds a non-negative magnitude as 32-bit words, least
 * significant first, and Normalize keeps at least one word so zero is a single 0 word.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
namespace Licensing
{
	internal partial class LicenseKeyProvider : LicenseProvider
	{
		private partial class PeriodicChecker
		{
			/// <summary>
			/// Timer callback; all its work runs inside the LicenseKeyProvider.SyncRoot lock, so
			/// counting, saving and shutdown don't interleave with other holders of that lock.
			/// </summary>
			internal void OnReminderTick(object c)
			{
				bool lockTaken = false;
				object syncRoot = null;
				try
				{
					// Assigning syncRoot inside the call records exactly the object locked, and
					// lockTaken becomes true only if the lock was acquired, so the finally block
					// releases only a lock it holds.
					Monitor.Enter(syncRoot = LicenseKeyProvider.SyncRoot, ref lockTaken);
					// The tick is counted, pushed to the host and saved before the threshold test,
					// so the saved record already includes this tick.
					this.State.ElapsedTicks++;
					Tracking.LicenseHost.GetInstance().SetElapsedTicks(this.State.ElapsedTicks);
					LicenseKeyProvider.SaveUsageRecord(ref this.State, this.HostType, true, null);
					// With HeartbeatIntervalSeconds at 60, enforcement is first considered on the
					// 60th tick and on every later one while the timer still fires.
					if (this.State.ElapsedTicks >= this.Settings.HeartbeatIntervalSeconds)
					{
						// Reported keeps Counter.Count from growing more than once per checker,
						// even when ticks keep arriving past the threshold.
						if (!this.Reported)
						{
							this.Counter.Count++;
							this.Reported = true;
						}
						// With AllowOverride, enforcement starts once Count reaches Limit (Limit
						// 3: on the third counted run); without it, any count above zero triggers
						// it.
						if ((this.Settings.AllowOverride && this.Counter.Limit <= this.Counter.Count) || (!this.Settings.AllowOverride && this.Counter.Count > 0))
						{
							if (this.Settings != null && this.Settings.AllowPrint)
							{
								Tracking.LicenseHost.GetInstance().RaiseEvent(LicenseCodes.LicenseEvent.ReadOnlyMode);
							}
							else
							{
								Tracking.LicenseHost.GetInstance().RaiseEvent(LicenseCodes.LicenseEvent.Expired);
							}
							// The event just raised is read back and forwarded by license mode:
							// HDD goes to NotifyHost, ExternalAssembly to NotifyAssembly, and
							// other modes get neither.
							if (Tracking.LicenseHost.GetInstance().GetLicenseMode() == LicenseModes.LicenseMode.HDD)
							{
								Tracking.LicenseHost.GetInstance().NotifyHost(Tracking.LicenseHost.GetInstance().GetCurrentEvent());
							}
							if (Tracking.LicenseHost.GetInstance().GetLicenseMode() == LicenseModes.LicenseMode.ExternalAssembly)
							{
								Tracking.LicenseHost.GetInstance().NotifyAssembly(Tracking.LicenseHost.GetInstance().GetCurrentEvent());
							}
							// Disposing CheckTimer stops new ticks from being scheduled, so this
							// branch isn't entered again by later periods.
							this.CheckTimer.Dispose();
							if (this.Settings.AllowCrashReports)
							{
								// Remaining ticks are clamped at zero; interval 60 with 62 elapsed
								// gives -2, which becomes 0.
								int num = this.Settings.HeartbeatIntervalSeconds - this.State.ElapsedTicks;
								if (num < 0)
								{
									num = 0;
								}
								// The message template is taken from Settings.ProxyPassword, and
								// three tokens are replaced. Elapsed 60 and total 60 fill in 60,
								// 60 and 0.
								string text = this.Settings.ProxyPassword;
								text = text.Replace(LicenseConstants.ElapsedToken, this.State.ElapsedTicks.ToString());
								text = text.Replace(LicenseConstants.TotalToken, this.Settings.HeartbeatIntervalSeconds.ToString());
								text = text.Replace(LicenseConstants.RemainingToken, num.ToString());
								if (this.Settings.ShowErrorDialog)
								{
									if (LicenseKeyProvider.isEnabled)
									{
										// Stored in a static field so the timer stays referenced;
										// OnRestartDue first fires after activeIndex milliseconds
										// and then every 30000 ms.
										LicenseKeyProvider.TimerChecker.RestartTimer = new Timer(new TimerCallback(new LicenseKeyProvider.TimerChecker().OnRestartDue), null, LicenseKeyProvider.activeIndex, 30000);
									}
									try
									{
										// The main window is disabled before the message appears.
										// Any failure is swallowed so the message and shutdown
										// still happen.
										IntPtr mainWindowHandle = Process.GetCurrentProcess().MainWindowHandle;
										LicenseKeyProvider.EnableWindow(mainWindowHandle, false);
									}
									catch
									{
									}
								}
								LicenseKeyProvider.ShowMessage(text);
							}
							// Runs whether or not a message was shown.
							Tracking.LicenseHost.Shutdown();
							if (this.Settings.ShowErrorDialog)
							{
								try
								{
									// Ends the current process with exit code 1; exceptions are
									// swallowed.
									IntPtr handle = LicenseKeyProvider.GetCurrentProcess();
									LicenseKeyProvider.TerminateProcess(handle, 1);
								}
								catch
								{
								}
							}
						}
					}
				}
				finally
				{
					// Releases the lock on every exit path, including exceptions from the steps
					// above.
					if (lockTaken)
					{
						Monitor.Exit(syncRoot);
					}
				}
			}

			static PeriodicChecker()
			{
				Internal.Monitor2.Initialize();
			}
		}

		/// <summary>
		/// LicenseManager.Validate throws LicenseException when no valid license is granted for the
		/// type it is given. Here that type is resolved from a numeric handle through
		/// ResolveTypeHandle.
		/// </summary>
		[LicenseProvider(typeof(LicenseKeyProvider))]
		private class LicenseValidator
		{
			private void ValidateLicense()
			{
				LicenseManager.Validate(Type.GetTypeFromHandle(Resources.ResourceTokens.ResolveTypeHandle(33554599)));
			}

			public LicenseValidator()
			{
				Internal.Monitor2.Initialize();
			}
		}

		/// <summary>
		/// Holds the licensed object and key exactly as given; Dispose releases nothing because the
		/// class holds no resources.
		/// </summary>
		internal class LicenseInstance : License
		{
			public LicenseInstance(object instance, string key)
			{
				Internal.Monitor2.Initialize();
				this.licensedObject = instance;
				this.licenseKeyValue = key;
			}

			public override string LicenseKey
			{
				get
				{
					return this.licenseKeyValue;
				}
			}

			public override void Dispose()
			{
			}

			private object licensedObject;

			private string licenseKeyValue;

			internal object Tag;
		}

		/// <summary>
		/// KeySizeBytes fixes the exact block length that every raw operation and signature check
		/// requires: 256 bytes by default (2048 bits), or keySize / 8, so 1024 gives 128. KeySize
		/// can't be set afterwards.
		/// </summary>
		internal class RsaVerifier : RSA
		{
			public RsaVerifier()
			{
				Internal.Monitor2.Initialize();
				this.KeySizeBytes = 256;
			}

			public RsaVerifier(int keySize)
			{
				Internal.Monitor2.Initialize();
				this.KeySizeBytes = keySize / 8;
			}

			/// <summary>
			/// All eight fields are cleared first, so values from an earlier key don't survive and
			/// elements missing from the XML stay null. Element names are matched without regard to
			/// case, and text is base64-decoded. An unmatched element, such as the enclosing root,
			/// is passed over with ReadString. End elements are consumed, a None node ends parsing,
			/// and any other node type throws ArgumentException.
			/// </summary>
			public override void FromXmlString(string xmlString)
			{
				StringReader input = new StringReader(xmlString);
				XmlTextReader reader = new XmlTextReader(input);
				// A null resolver keeps the reader from resolving external resources.
				reader.XmlResolver = null;
				this.Modulus = (this.Exponent = (this.P = (this.Q = (this.DP = (this.DQ = (this.InverseQ = (this.D = null)))))));
				for (;;)
				{
					XmlNodeType nodeType = reader.MoveToContent();
					if (nodeType == XmlNodeType.None)
					{
						return;
					}
					if (nodeType != XmlNodeType.Element)
					{
						if (nodeType != XmlNodeType.EndElement)
						{
							throw new ArgumentException();
						}
						reader.ReadEndElement();
					}
					else
					{
						string name = reader.Name;
						if (!this.ReadBigNumberElement(reader, name, Utilities.StringTable.GetString(9088), ref this.Modulus))
						{
							if (!this.ReadBigNumberElement(reader, name, Utilities.StringTable.GetString(9106), ref this.Exponent))
							{
								if (!this.ReadBigNumberElement(reader, name, Utilities.StringTable.GetString(9126), ref this.P))
								{
									if (!this.ReadBigNumberElement(reader, name, Utilities.StringTable.GetString(9132), ref this.Q))
									{
										if (!this.ReadBigNumberElement(reader, name, Utilities.StringTable.GetString(9138), ref this.DP))
										{
											if (!this.ReadBigNumberElement(reader, name, Utilities.StringTable.GetString(9146), ref this.DQ))
											{
												if (!this.ReadBigNumberElement(reader, name, Utilities.StringTable.GetString(9154), ref this.InverseQ))
												{
													if (!this.ReadBigNumberElement(reader, name, Utilities.StringTable.GetString(3992), ref this.D))
													{
														reader.ReadString();
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			/// <summary>
			/// Modulus and Exponent are always wrapped; each private part is wrapped only when its
			/// array is non-null and otherwise stays null.
			/// </summary>
			public override void ImportParameters(RSAParameters parameters)
			{
				this.Modulus = new LicenseKeyProvider.BigNumber(parameters.Modulus);
				this.Exponent = new LicenseKeyProvider.BigNumber(parameters.Exponent);
				this.P = ((!object.ReferenceEquals(parameters.P, null)) ? new LicenseKeyProvider.BigNumber(parameters.P) : null);
				this.Q = ((!object.ReferenceEquals(parameters.Q, null)) ? new LicenseKeyProvider.BigNumber(parameters.Q) : null);
				this.DP = ((!object.ReferenceEquals(parameters.DP, null)) ? new LicenseKeyProvider.BigNumber(parameters.DP) : null);
				this.DQ = ((!object.ReferenceEquals(parameters.DQ, null)) ? new LicenseKeyProvider.BigNumber(parameters.DQ) : null);
				this.InverseQ = ((!object.ReferenceEquals(parameters.InverseQ, null)) ? new LicenseKeyProvider.BigNumber(parameters.InverseQ) : null);
				this.D = ((!object.ReferenceEquals(parameters.D, null)) ? new LicenseKeyProvider.BigNumber(parameters.D) : null);
			}

			/// <summary>
			/// ToByteArray gives minimal big-endian bytes, so exported arrays can be shorter than
			/// imported ones when the imported ones had leading zeros.
			/// </summary>
			public override RSAParameters ExportParameters(bool includePrivateParameters)
			{
				RSAParameters result = default(RSAParameters);
				result.Modulus = this.Modulus.ToByteArray();
				result.Exponent = this.Exponent.ToByteArray();
				if (includePrivateParameters)
				{
					result.P = this.P.ToByteArray();
					result.Q = this.Q.ToByteArray();
					result.DP = this.DP.ToByteArray();
					result.DQ = this.DQ.ToByteArray();
					result.InverseQ = this.InverseQ.ToByteArray();
					result.D = this.D.ToByteArray();
				}
				return result;
			}

			/// <summary>
			/// The input must be exactly KeySizeBytes long, Modulus must be set, and the value must
			/// be below Modulus. The result is raised to Exponent modulo Modulus and left-padded
			/// back to KeySizeBytes.
			/// </summary>
			public byte[] RawPublicEncrypt(byte[] data)
			{
				if (data.Length != this.KeySizeBytes)
				{
					throw new ArgumentException(Utilities.StringTable.GetString(9174));
				}
				if (object.ReferenceEquals(this.Modulus, null))
				{
					throw new ArgumentException(Utilities.StringTable.GetString(9246));
				}
				LicenseKeyProvider.BigNumber value = new LicenseKeyProvider.BigNumber(data);
				if (value >= this.Modulus)
				{
					throw new ArgumentException(Utilities.StringTable.GetString(9272));
				}
				value = value.ModPow(this.Exponent, this.Modulus);
				return this.PadToLength(value.ToByteArray(), this.KeySizeBytes);
			}

			/// <summary>
			/// Same checks and padding as RawPublicEncrypt, but it raises to D and requires D to be
			/// present.
			/// </summary>
			public byte[] RawPrivateDecrypt(byte[] data)
			{
				if (data.Length != this.KeySizeBytes)
				{
					throw new ArgumentException(Utilities.StringTable.GetString(9174));
				}
				if (object.ReferenceEquals(this.D, null))
				{
					throw new ArgumentException(Utilities.StringTable.GetString(9318));
				}
				LicenseKeyProvider.BigNumber value = new LicenseKeyProvider.BigNumber(data);
				if (value >= this.Modulus)
				{
					throw new ArgumentException(Utilities.StringTable.GetString(9272));
				}
				value = value.ModPow(this.D, this.Modulus);
				return this.PadToLength(value.ToByteArray(), this.KeySizeBytes);
			}

			/// <summary>
			/// The length is checked first so that a wrong size returns false instead of the
			/// exception RawPublicEncrypt would throw. The recovered block must be 00 01, then FF
			/// bytes, then a 00 separator, then exactly 34 bytes (18 prefix plus 16 hash). For a
			/// 256-byte block the separator must sit at index 221, leaving 219 FF bytes. Any other
			/// non-zero padding byte ends the scan and returns false.
			/// </summary>
			public bool VerifySignatureBlock(byte[] hash, byte[] signature)
			{
				int num = signature.Length;
				if (num != this.KeySizeBytes)
				{
					return false;
				}
				byte[] array = this.RawPublicEncrypt(signature);
				if (array[0] != 0 || array[1] != 1)
				{
					return false;
				}
				int num2 = array.Length;
				for (int i = 2; i < num2 - 1; i++)
				{
					byte b = array[i];
					if (b != 0)
					{
						if (b != 255)
						{
							break;
						}
					}
					else
					{
						i++;
						int num3 = num2 - i;
						if (num3 != 34)
						{
							return false;
						}
						// The byte 13 past the separator must be 5 and is set to 0 before the
						// 18-byte comparison with Md5DigestInfo. Only the fresh output array is
						// changed.
						if (array[i + 13] != 5)
						{
							return false;
						}
						array[i + 13] = 0;
						// MatchesAt reads 16 bytes of hash, so a shorter hash throws
						// IndexOutOfRangeException.
						return this.MatchesAt(array, i, LicenseKeyProvider.RsaVerifier.Md5DigestInfo, 0, 18) && this.MatchesAt(array, i + 18, hash, 0, 16);
					}
				}
				return false;
			}

			public bool VerifyData(byte[] data, byte[] signature)
			{
				// The data is hashed with ComputeMD5, and the digest is checked against the
				// signature block.
				return this.VerifySignatureBlock(Utilities.StringTable.ComputeMD5(data), signature);
			}

			/// <summary>
			/// RSA's raw value hooks map directly to the unpadded operations, with the same length
			/// and range checks.
			/// </summary>
			public override byte[] EncryptValue(byte[] rgb)
			{
				return this.RawPublicEncrypt(rgb);
			}

			public override byte[] DecryptValue(byte[] rgb)
			{
				return this.RawPrivateDecrypt(rgb);
			}

			public override string KeyExchangeAlgorithm
			{
				get
				{
					return Utilities.StringTable.GetString(9360);
				}
			}

			public override string SignatureAlgorithm
			{
				get
				{
					return Utilities.StringTable.GetString(9394);
				}
			}

			public override int KeySize
			{
				get
				{
					return this.KeySizeBytes * 8;
				}
				set
				{
					throw new ArgumentException();
				}
			}

			/// <summary>
			/// Drops every key number, so later raw operations throw ArgumentException on a null
			/// Modulus or D.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				this.Modulus = (this.Exponent = (this.P = (this.Q = (this.DP = (this.DQ = (this.InverseQ = (this.D = null)))))));
			}

			/// <summary>
			/// The caller must keep both ranges inside their arrays; otherwise indexing throws.
			/// </summary>
			private bool MatchesAt(byte[] left, int leftOffset, byte[] right, int rightOffset, int count)
			{
				for (int i = 0; i < count; i++)
				{
					if (left[i + leftOffset] != right[i + rightOffset])
					{
						return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Left-pads with zero bytes; input at or over the length is returned as the same
			/// array. 254 bytes padded to 256 get two zeros, then the data from offset 2.
			/// </summary>
			internal byte[] PadToLength(byte[] data, int length)
			{
				int num = data.Length;
				if (num >= length)
				{
					return data;
				}
				byte[] array = new byte[length];
				int num2 = length - num;
				for (int i = 0; i < num2; i++)
				{
					array[i] = 0;
				}
				Array.Copy(data, 0, array, num2, num);
				return array;
			}

			/// <summary>
			/// Case-insensitive name match; invalid base64 text throws FormatException from
			/// Convert.FromBase64String.
			/// </summary>
			private bool ReadBigNumberElement(XmlReader reader, string name, string elementName, ref LicenseKeyProvider.BigNumber target)
			{
				if (string.Compare(name, elementName, true) != 0)
				{
					return false;
				}
				target = new LicenseKeyProvider.BigNumber(Convert.FromBase64String(reader.ReadString()));
				return true;
			}

			static RsaVerifier()
			{
				Internal.Monitor2.Initialize();
				// The 18-byte prefix compared in VerifySignatureBlock.
				Md5DigestInfo = new byte[] { 48, 32, 48, 12, 6, 8, 42, 134, 72, 134, 247, 13, 2, 0, 5, 0, 4, 16 };
			}

			private const int BlockTypePublic = 1;

			private const int BlockTypePrivate = 2;

			internal static byte[] Md5DigestInfo;

			internal int KeySizeBytes;

			internal LicenseKeyProvider.BigNumber Modulus;

			internal LicenseKeyProvider.BigNumber Exponent;

			internal LicenseKeyProvider.BigNumber P;

			internal LicenseKeyProvider.BigNumber Q;

			internal LicenseKeyProvider.BigNumber DP;

			internal LicenseKeyProvider.BigNumber DQ;

			internal LicenseKeyProvider.BigNumber InverseQ;

			internal LicenseKeyProvider.BigNumber D;
		}

		internal partial class BigNumber
		{
			/// <summary>
			/// The sign argument is not stored. The value holds length zero words with wordCount
			/// equal to length, unnormalized until the caller calls Normalize, as operator * does.
			/// </summary>
			public BigNumber(LicenseKeyProvider.BigNumber.CompareResult sign, uint length)
			{
				Internal.Monitor2.Initialize();
				this.wordCount = 1u;
				this.words = new uint[length];
				this.wordCount = length;
			}

			public BigNumber(LicenseKeyProvider.BigNumber other)
			{
				Internal.Monitor2.Initialize();
				this.wordCount = 1u;
				// Cloning the whole array makes the copy independent of other.
				this.words = (uint[])other.words.Clone();
				this.wordCount = other.wordCount;
			}

			/// <summary>
			/// Copies the used words into a buffer of the given length, which must be at least
			/// other.wordCount or indexing throws.
			/// </summary>
			public BigNumber(LicenseKeyProvider.BigNumber other, uint length)
			{
				Internal.Monitor2.Initialize();
				this.wordCount = 1u;
				this.words = new uint[length];
				for (uint num = 0u; num < other.wordCount; num += 1u)
				{
					this.words[num] = other.words[num];
				}
				this.wordCount = other.wordCount;
			}

			/// <summary>
			/// Bytes are big-endian. For 01 02 03 04 05: wordCount is 1 + 1 = 2, the loop sets
			/// words[0] to 0x02030405, and case 1 sets words[1] to 0x01. Leading zero bytes are
			/// trimmed by Normalize.
			/// </summary>
			public BigNumber(byte[] bytes)
			{
				Internal.Monitor2.Initialize();
				this.wordCount = 1u;
				this.wordCount = (uint)(bytes.Length >> 2);
				int num = bytes.Length & 3;
				if (num != 0)
				{
					this.wordCount += 1u;
				}
				this.words = new uint[this.wordCount];
				int num2 = bytes.Length - 1;
				int num3 = 0;
				while (num2 >= 3)
				{
					this.words[num3] = ((uint)bytes[num2 - 3] << 24 | (uint)bytes[num2 - 2] << 16 | (uint)bytes[num2 - 1] << 8 | (uint)bytes[num2]);
					num2 -= 4;
					num3++;
				}
				switch (num)
				{
				case 1:
					this.words[this.wordCount - 1u] = (uint)bytes[0];
					break;
				case 2:
					this.words[this.wordCount - 1u] = ((uint)bytes[0] << 8 | (uint)bytes[1]);
					break;
				case 3:
					this.words[this.wordCount - 1u] = ((uint)bytes[0] << 16 | (uint)bytes[1] << 8 | (uint)bytes[2]);
					break;
				}
				this.Normalize();
			}

			public BigNumber(uint value)
			{
				Internal.Monitor2.Initialize();
				this.wordCount = 1u;
				uint[] array = new uint[1];
				array[0] = value;
				this.words = array;
			}

			/// <summary>
			/// Low word first; Normalize trims a zero high word, so 5 ends with wordCount 1.
			/// </summary>
			public BigNumber(ulong value)
			{
				Internal.Monitor2.Initialize();
				this.wordCount = 1u;
				uint[] array = new uint[2];
				array[0] = (uint)value;
				array[1] = (uint)(value >> 32);
				this.words = array;
				this.wordCount = 2u;
				this.Normalize();
			}

			public static implicit operator LicenseKeyProvider.BigNumber(uint value)
			{
				return new LicenseKeyProvider.BigNumber(value);
			}

			public static implicit operator LicenseKeyProvider.BigNumber(int value)
			{
				// BigNumber has no sign, so a negative int is rejected.
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException(Utilities.StringTable.GetString(9482));
				}
				return new LicenseKeyProvider.BigNumber((uint)value);
			}

			public static implicit operator LicenseKeyProvider.BigNumber(ulong value)
			{
				return new LicenseKeyProvider.BigNumber(value);
			}

			/// <summary>
			/// Zero operands return copies, so the result never shares a words array with an
			/// operand.
			/// </summary>
			public static LicenseKeyProvider.BigNumber operator +(LicenseKeyProvider.BigNumber c, LicenseKeyProvider.BigNumber e)
			{
				if (c == 0u)
				{
					return new LicenseKeyProvider.BigNumber(e);
				}
				if (e == 0u)
				{
					return new LicenseKeyProvider.BigNumber(c);
				}
				return LicenseKeyProvider.BigNumber.BigNumberMath.Add(c, e);
			}

			/// <summary>
			/// Results must be non-negative. Equal operands give 0, a smaller c throws
			/// ArithmeticException, and zero minus a non-zero value throws too.
			/// </summary>
			public static LicenseKeyProvider.BigNumber operator -(LicenseKeyProvider.BigNumber c, LicenseKeyProvider.BigNumber e)
			{
				if (e == 0u)
				{
					return new LicenseKeyProvider.BigNumber(c);
				}
				if (c == 0u)
				{
					throw new ArithmeticException();
				}
				switch (LicenseKeyProvider.BigNumber.BigNumberMath.Compare(c, e))
				{
				case LicenseKeyProvider.BigNumber.CompareResult.Equal:
					return 0;
				case LicenseKeyProvider.BigNumber.CompareResult.Greater:
					return LicenseKeyProvider.BigNumber.BigNumberMath.Subtract(c, e);
				case LicenseKeyProvider.BigNumber.CompareResult.Less:
					throw new ArithmeticException();
				default:
					throw new Exception();
				}
			}

			public static int operator %(LicenseKeyProvider.BigNumber c, int e)
			{
				if (e > 0)
				{
					return (int)LicenseKeyProvider.BigNumber.BigNumberMath.Remainder(c, (uint)e);
				}
				// A negative divisor gives the negated remainder of its magnitude: 7 % -3 gives
				// -(7 mod 3), which is -1.
				return -(int)LicenseKeyProvider.BigNumber.BigNumberMath.Remainder(c, (uint)(-e));
			}

			public static uint operator %(LicenseKeyProvider.BigNumber c, uint e)
			{
				return LicenseKeyProvider.BigNumber.BigNumberMath.Remainder(c, e);
			}

			public static LicenseKeyProvider.BigNumber operator %(LicenseKeyProvider.BigNumber c, LicenseKeyProvider.BigNumber e)
			{
				// DivideWithRemainder returns a quotient and remainder pair; index 1 is the
				// remainder and index 0 the quotient.
				return LicenseKeyProvider.BigNumber.BigNumberMath.DivideWithRemainder(c, e)[1];
			}

			public static LicenseKeyProvider.BigNumber operator /(LicenseKeyProvider.BigNumber c, int e)
			{
				if (e > 0)
				{
					// Only positive divisors are accepted; zero or negative throws
					// ArithmeticException.
					return LicenseKeyProvider.BigNumber.BigNumberMath.Divide(c, (uint)e);
				}
				throw new ArithmeticException();
			}

			public static LicenseKeyProvider.BigNumber operator /(LicenseKeyProvider.BigNumber c, LicenseKeyProvider.BigNumber e)
			{
				return LicenseKeyProvider.BigNumber.BigNumberMath.DivideWithRemainder(c, e)[0];
			}

			public static LicenseKeyProvider.BigNumber operator *(LicenseKeyProvider.BigNumber c, LicenseKeyProvider.BigNumber e)
			{
				if (c == 0u || e == 0u)
				{
					return 0;
				}
				if (c.words.Length < c.wordCount)
				{
					throw new IndexOutOfRangeException(Utilities.StringTable.GetString(9496));
				}
				if (e.words.Length < e.wordCount)
				{
					throw new IndexOutOfRangeException(Utilities.StringTable.GetString(9532));
				}
				// c.wordCount + e.wordCount words always fit the full product; 2 words times 3
				// words needs at most 5.
				LicenseKeyProvider.BigNumber product = new LicenseKeyProvider.BigNumber(LicenseKeyProvider.BigNumber.CompareResult.Greater, c.wordCount + e.wordCount);
				LicenseKeyProvider.BigNumber.BigNumberMath.MultiplyWords(c.words, 0u, c.wordCount, e.words, 0u, e.wordCount, product.words, 0u);
				product.Normalize();
				return product;
			}

			public static LicenseKeyProvider.BigNumber operator *(LicenseKeyProvider.BigNumber c, int e)
			{
				if (e < 0)
				{
					throw new ArithmeticException();
				}
				if (e == 0)
				{
					return 0;
				}
				if (e == 1)
				{
					return new LicenseKeyProvider.BigNumber(c);
				}
				return LicenseKeyProvider.BigNumber.BigNumberMath.MultiplyByUInt(c, (uint)e);
			}

			public static LicenseKeyProvider.BigNumber operator <<(LicenseKeyProvider.BigNumber c, int e)
			{
				return LicenseKeyProvider.BigNumber.BigNumberMath.ShiftLeft(c, e);
			}

			public static LicenseKeyProvider.BigNumber operator >>(LicenseKeyProvider.BigNumber c, int e)
			{
				return LicenseKeyProvider.BigNumber.BigNumberMath.ShiftRight(c, e);
			}

			/// <summary>
			/// Scans the top word from bit 31 down and then adds 32 per lower word. Words
			/// {0xFFFFFFFF, 0x1} give 1 + 32 = 33, and zero gives 0.
			/// </summary>
			public int BitLength()
			{
				this.Normalize();
				uint num = this.words[this.wordCount - 1u];
				uint num2 = 2147483648u;
				uint num3 = 32u;
				while (num3 > 0u && (num & num2) == 0u)
				{
					num3 -= 1u;
					num2 >>= 1;
				}
				num3 += (this.wordCount - 1u) << 5;
				return (int)num3;
			}

			public bool TestBit(int bitIndex)
			{
				if (bitIndex < 0)
				{
					throw new IndexOutOfRangeException(Utilities.StringTable.GetString(9568));
				}
				// Bit 37 is in word 1, bit 5. The bit is set when OR-ing the mask leaves the word
				// unchanged.
				uint num = (uint)(bitIndex >> 5);
				byte b = (byte)(bitIndex & 31);
				uint num2 = 1u << (int)b;
				return (this.words[num] | num2) == this.words[num];
			}

			public byte[] ToByteArray()
			{
				return this.ToBigEndianBytes();
			}

			/// <summary>
			/// Zero gives one 0 byte. Otherwise the length is ceil(BitLength / 8): 33 bits gives 5
			/// bytes, with 1 byte from the top word and 4 from the next. No leading zero byte is
			/// added.
			/// </summary>
			public byte[] ToBigEndianBytes()
			{
				if (this == 0u)
				{
					return new byte[1];
				}
				int num = this.BitLength();
				int num2 = num >> 3;
				if ((num & 7) != 0)
				{
					num2++;
				}
				byte[] array = new byte[num2];
				int num3 = num2 & 3;
				if (num3 == 0)
				{
					num3 = 4;
				}
				int num4 = 0;
				int num5 = (int)this.wordCount - 1;
				while (num5 >= 0)
				{
					uint num6 = this.words[num5];
					for (int i = num3 - 1; i >= 0; i--)
					{
						array[num4 + i] = (byte)(num6 & 255u);
						num6 >>= 8;
					}
					num4 += num3;
					num3 = 4;
					num5--;
				}
				return array;
			}

			public static bool operator ==(LicenseKeyProvider.BigNumber c, uint e)
			{
				// Normalizing first lets an unnormalized zero with extra words still equal 0; this
				// changes the operand's wordCount.
				if (c.wordCount != 1u)
				{
					c.Normalize();
				}
				return c.wordCount == 1u && c.words[0] == e;
			}

			public static bool operator !=(LicenseKeyProvider.BigNumber c, uint e)
			{
				if (c.wordCount != 1u)
				{
					c.Normalize();
				}
				return c.wordCount != 1u || c.words[0] != e;
			}

			public static bool operator ==(LicenseKeyProvider.BigNumber c, LicenseKeyProvider.BigNumber e)
			{
				// Two null references are equal, one null is unequal, and otherwise the magnitudes
				// are compared.
				return object.ReferenceEquals(c, e) || (null != c && null != e && LicenseKeyProvider.BigNumber.BigNumberMath.Compare(c, e) == LicenseKeyProvider.BigNumber.CompareResult.Equal);
			}

			public static bool operator !=(LicenseKeyProvider.BigNumber c, LicenseKeyProvider.BigNumber e)
			{
				return !object.ReferenceEquals(c, e) && (null == c || null == e || LicenseKeyProvider.BigNumber.BigNumberMath.Compare(c, e) != LicenseKeyProvider.BigNumber.CompareResult.Equal);
			}

			public static bool operator >(LicenseKeyProvider.BigNumber c, LicenseKeyProvider.BigNumber e)
			{
				// The ordering operators rely on Compare's result cast to int being positive for
				// Greater and negative for Less.
				return (int)LicenseKeyProvider.BigNumber.BigNumberMath.Compare(c, e) > 0;
			}

			public static bool operator <(LicenseKeyProvider.BigNumber c, LicenseKeyProvider.BigNumber e)
			{
				return (int)LicenseKeyProvider.BigNumber.BigNumberMath.Compare(c, e) < 0;
			}

			public static bool operator >=(LicenseKeyProvider.BigNumber c, LicenseKeyProvider.BigNumber e)
			{
				return (int)LicenseKeyProvider.BigNumber.BigNumberMath.Compare(c, e) >= 0;
			}

			public static bool operator <=(LicenseKeyProvider.BigNumber c, LicenseKeyProvider.BigNumber e)
			{
				return (int)LicenseKeyProvider.BigNumber.BigNumberMath.Compare(c, e) <= 0;
			}

			public LicenseKeyProvider.BigNumber.CompareResult CompareTo(LicenseKeyProvider.BigNumber other)
			{
				return LicenseKeyProvider.BigNumber.BigNumberMath.Compare(this, other);
			}

			/// <summary>
			/// {5,0,0} with wordCount 3 trims to 1; all-zero words trim to a single 0 word.
			/// </summary>
			private void Normalize()
			{
				while (this.wordCount > 0u && this.words[this.wordCount - 1u] == 0u)
				{
					this.wordCount -= 1u;
				}
				if (this.wordCount == 0u)
				{
					this.wordCount += 1u;
				}
			}

			/// <summary>
			/// XOR over the used words. High zero words add nothing, so unnormalized and normalized
			/// forms of a value hash alike.
			/// </summary>
			public override int GetHashCode()
			{
				uint num = 0u;
				for (uint num2 = 0u; num2 < this.wordCount; num2 += 1u)
				{
					num ^= this.words[num2];
				}
				return (int)num;
			}

			/// <summary>
			/// The count of words in use, never more than words.Length.
			/// </summary>
			private uint wordCount;

			private uint[] words;
		}
	}
}
