/*
 * Supplies licenses to the component licensing system by running a resolve step, either inline or
 * on a BackgroundWorker, guarded by static flags and a shared lock object. GetLicense sets a
 * re-entrancy flag, resolves, then clears the flag and asks LicenseHost to deliver any pending
 * event. The background path and EnsureInitialized hold SyncRoot for the same work. A static
 * constructor gives every shared cache, flag and buffer its starting value, and path helpers build
 * file locations from a directory, the assembly name and formats read from StringTable. A seedable
 * xorshift generator with per-instance state produces integers, doubles and byte runs.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;

using Utilities;
using Resources;
using Tracking;

namespace Licensing
{
	[DesignTimeVisible(false)]
	internal partial class LicenseKeyProvider : LicenseProvider
	{
		// license provider;
		#region provider

		private const int ExpectedCheckValue = 1718264361;
		/// <summary>
		/// Multiplier that turns a 31-bit masked value into a fraction below 1, as the double and
		/// scaled generator methods use it.
		/// </summary>
		private const double InvRangeDouble = 4.656612873077393e-10;
		/// <summary>
		/// Counterpart of the multiplier above for the full unsigned 32-bit word, used only when a
		/// range width overflows int.
		/// </summary>
		private const double InvRangeDoubleLong = 2.3283064365386963e-10;
		/// <summary>
		/// Fixed starting words for the second to fourth generator state; SeedRandom puts the
		/// caller's seed only into the first.
		/// </summary>
		private const uint SeedY = 842502087u;
		private const uint SeedZ = 3579807591u;
		private const uint SeedW = 273326509u;
		private const uint Bit30 = 1073741824u;
		private const uint SignBit = 2147483648u;
		private const uint InitialStepOne = 1u;
		private const uint InitialStepTwo = 2u;
		private const uint RetryStepOne = 1u;
		private const uint RetryStepTwo = 2u;
		private const uint RetryStepThree = 3u;
		private const uint RetryStepFour = 4u;

		[DllImport("user32.dll")]
		internal static extern bool EnableWindow(IntPtr hwnd, bool enable);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern uint GetModuleFileName(
		[In] IntPtr hModule,
		[Out] StringBuilder lpFilename,
		[In][MarshalAs(UnmanagedType.U4)] int nSize);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		internal static extern bool TerminateProcess(IntPtr hProcess, int uExitCode);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
		internal static extern IntPtr GetCurrentProcess();

		[DllImport("kernel32", SetLastError = true)]
		static extern uint GetFileSize(uint hFile, IntPtr lpHighBytes);

		[DllImport("kernel32", SetLastError = true)]
		static extern uint ReadFile(uint hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, ref uint lpNumberOfBytesRead, IntPtr lpOverlapped);

		[DllImport("kernel32", SetLastError = true)]
		static extern uint CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		/// <summary>
		/// Same native CreateFile entry point as the declaration above, but returning the handle as
		/// IntPtr and taking int flag parameters.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateFile")]
		static extern IntPtr OpenFileHandle(String lpFileName, uint dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool WriteFile(uint hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, ref uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool CloseHandle(uint hObject);

		[DllImport("iphlpapi.dll", CharSet = CharSet.Ansi)]
		internal static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref Int64 pOutBufLen);

		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			// Set before any return, so every path below runs with deferral on; the finally block
			// and the worker's completion handler call DeliverPendingEvent afterwards.
			LicenseHost.DeferEvents = true;
			License realLicense = null;
			// A nested request while a resolve is under way gets a LicenseInstance built with an
			// empty string instead of recursing into ResolveLicense.
			if (LicenseKeyProvider.isResolving)
				return new LicenseInstance(this, "");

			LicenseKeyProvider.isResolving = true;
			// Design-time contexts never take the background path; a null context counts as run
			// time.
			bool createReal = true;
			if (context != null && context.UsageMode == LicenseUsageMode.Designtime)
				createReal = false;

			// When the check value differs from the expected constant at run time, resolution
			// moves to a BackgroundWorker and the caller gets a placeholder LicenseInstance at
			// once.
			if (GetCheckValue() != ExpectedCheckValue)
			{
				if (createReal)
				{
					BackgroundWorker bw = new BackgroundWorker();
					bw.DoWork += new DoWorkEventHandler(OnLicenseWorkDoWork);
					bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnLicenseWorkCompleted);

					// The four arguments are packed in the order OnLicenseWorkDoWork unpacks them
					// by index.
					bw.RunWorkerAsync(new object[4] { context, type, instance, allowExceptions });

					return new LicenseInstance(this, "");
				}
			}

			try
			{
				realLicense = ResolveLicense(context, type, instance, allowExceptions, false, false, false, "", "", null, false, false, false);
			}
			finally
			{
				// Clears the re-entrancy guard once the synchronous resolve has returned or thrown
				// (a refusal), so a later call is checked again.
				LicenseKeyProvider.isResolving = false;

				LicenseHost.DeliverPendingEvent();
			}

			return realLicense;
		}

		/// <summary>
		/// Runs on the worker thread; holding SyncRoot keeps this resolve from overlapping
		/// EnsureInitialized or the completion handler, and the resolved license becomes the
		/// worker's Result.
		/// </summary>
		private void OnLicenseWorkDoWork(object sender, DoWorkEventArgs e)
		{
			object[] parameters = (object[])e.Argument;
			LicenseContext context = parameters[0] as LicenseContext;
			Type type = parameters[1] as Type;
			object instance = parameters[2];
			// The unboxing cast throws if index 3 is not a bool, while the as casts above give
			// null for wrong types.
			bool allowExceptions = (bool)parameters[3];
			bool lockTaken = false;
			try
			{
				// lockTaken becomes true only once the lock is held, so the finally releases only
				// what was acquired.
				Monitor.Enter(LicenseKeyProvider.SyncRoot, ref lockTaken);
				e.Result = ResolveLicense(context, type, instance, allowExceptions,
					false, false, false, "", "", null, false, false, false);
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(LicenseKeyProvider.SyncRoot);
			}
		}

		/// <summary>
		/// Delivers pending host events under the same lock as the worker; the worker's Result is
		/// not read here.
		/// </summary>
		private void OnLicenseWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(LicenseKeyProvider.SyncRoot, ref lockTaken);
				LicenseHost.DeliverPendingEvent();
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(LicenseKeyProvider.SyncRoot);
			}
		}

		internal static void EnsureInitialized()
		{
			// The flag is set before the lock is taken, so a second caller returns straight away
			// even while the first is still resolving, and a resolve that throws is not retried.
			if (!LicenseKeyProvider.isInitialized)
			{
				LicenseKeyProvider.isInitialized = true;
				bool lockTaken = false;
				try
				{
					Monitor.Enter(LicenseKeyProvider.SyncRoot, ref lockTaken);
					// Resolves with a fresh provider, no context, a type taken from a resource
					// token and true passed as the instance.
					new LicenseKeyProvider().ResolveLicense(null, Type.GetTypeFromHandle(ResourceTokens.ResolveTypeHandle(33554599)), true, true,
						false, false, false, "", "", null, false, false, false);
					LicenseHost.DeliverPendingEvent();
				}
				finally
				{
					if (lockTaken)
						Monitor.Exit(LicenseKeyProvider.SyncRoot);
				}
			}
		}
		#endregion

		#region shared state and paths
		/// <summary>
		/// Runs once before any static use; CheckTimer and CheckTime are not set here and keep
		/// their default values.
		/// </summary>
		static LicenseKeyProvider()
		{
			LicenseKeyProvider.SyncRoot = new object();
			LicenseKeyProvider.SecondarySyncRoot = new object();
			LicenseKeyProvider.SortedCache = new SortedList();
			LicenseKeyProvider.SortedStore = new SortedList();
			LicenseKeyProvider.isResolving = false;
			LicenseKeyProvider.isInitialized = false;
			LicenseKeyProvider.SeedBuffer = new byte[0];
			LicenseKeyProvider.KeyTableA = new byte[32];
			LicenseKeyProvider.KeyBuffer = new byte[16];
			LicenseKeyProvider.KeyPrefix = "";
			LicenseKeyProvider.KeySuffix = "";
			LicenseKeyProvider.pendingBytes = new byte[0];
			LicenseKeyProvider.isPending = false;
			LicenseKeyProvider.cachedPath = string.Empty;
			LicenseKeyProvider.cachedName = string.Empty;
			LicenseKeyProvider.cachedTag = string.Empty;
			LicenseKeyProvider.cachedOwner = string.Empty;
			LicenseKeyProvider.isStateLoaded = false;
			LicenseKeyProvider.isRefreshTimerStarted = false;
			LicenseKeyProvider.gate = new object();
			LicenseKeyProvider.isLoaded = false;
			LicenseKeyProvider.isDetected = false;
			LicenseKeyProvider.driveList = new List<DriveInfo>();
			LicenseKeyProvider.isEnabled = false;
			LicenseKeyProvider.activeIndex = -1;
			LicenseKeyProvider.currentState = null;
			LicenseKeyProvider.currentKey = null;
			LicenseKeyProvider.LastCode = "";
			LicenseKeyProvider.CurrentCode = "";
			LicenseKeyProvider.cachedDiskSerial = "";
			LicenseKeyProvider.diskSerialLoaded = false;
			LicenseKeyProvider.cachedBoardSerial = "";
			LicenseKeyProvider.boardSerialLoaded = false;
			LicenseKeyProvider.cachedProductUuid = "";
			LicenseKeyProvider.productUuidLoaded = false;
			LicenseKeyProvider.cachedMacAddress = "";
			LicenseKeyProvider.macAddressLoaded = false;
			LicenseKeyProvider.macAddressCodes = new Hashtable();
			LicenseKeyProvider.cachedSystemId = "";
			LicenseKeyProvider.systemIdLoaded = false;
			LicenseKeyProvider.cachedVolumeSerial = "";
			LicenseKeyProvider.volumeSerialLoaded = false;
			LicenseKeyProvider.cachedProcessorId = "";
			LicenseKeyProvider.processorIdLoaded = false;
			LicenseKeyProvider.segmentFourCodes = new Hashtable();
			LicenseKeyProvider.cachedBiosSerial = "";
			LicenseKeyProvider.biosSerialLoaded = false;
			LicenseKeyProvider.cachedAdapterAddress = "";
			LicenseKeyProvider.adapterAddressLoaded = false;
		}
		/// <summary>
		/// Returns the same value as ExpectedCheckValue, so the comparison in GetLicense holds and
		/// resolution stays synchronous.
		/// </summary>
		private static int GetCheckValue() { return 1718264361; }

		/// <summary>
		/// Lock shared by the background worker, its completion handler and EnsureInitialized.
		/// </summary>
		internal static object SyncRoot;
		internal static object SecondarySyncRoot;
		private static SortedList SortedCache;
		private static SortedList SortedStore;
		/// <summary>
		/// Re-entrancy flag set and cleared by GetLicense.
		/// </summary>
		private static bool isResolving;
		private static bool isInitialized;

		internal static byte[] SeedBuffer;

		/// <summary>
		/// Per-instance generator state, so each provider object has its own sequence; SeedRandom
		/// sets the first four words.
		/// </summary>
		private uint rngStateA;
		private uint rngStateB;
		private uint rngStateC;
		private uint rngStateD;
		private uint rngStateE;

		internal static byte[] KeyTableA;
		internal static byte[] KeyBuffer;
		internal static string KeyPrefix;
		internal static string KeySuffix;

		private static System.Timers.Timer CheckTimer;
		private static DateTime CheckTime;
		private static byte[] pendingBytes;
		private static bool isPending;
		private static string cachedPath;
		private static string cachedName;
		private static string cachedTag;
		private static string cachedOwner;
		private static bool isStateLoaded;
		private static bool isRefreshTimerStarted;
		private static object gate;
		private static bool isLoaded;
		private static bool isDetected;
		private static List<DriveInfo> driveList;
		internal static bool isEnabled;
		internal static int activeIndex;
		internal static LicenseSettings currentState;
		private static string currentKey;
		internal static string LastCode;
		internal static string CurrentCode;
		private static string cachedDiskSerial;
		private static bool diskSerialLoaded;
		private static string cachedBoardSerial;
		private static bool boardSerialLoaded;
		private static string cachedProductUuid;
		private static bool productUuidLoaded;
		private static string cachedMacAddress;
		private static bool macAddressLoaded;
		private static Hashtable macAddressCodes;
		private static string cachedSystemId;
		private static bool systemIdLoaded;
		private static string cachedVolumeSerial;
		private static bool volumeSerialLoaded;
		private static string cachedProcessorId;
		private static bool processorIdLoaded;
		private static Hashtable segmentFourCodes;
		private static string cachedBiosSerial;
		private static bool biosSerialLoaded;
		private static string cachedAdapterAddress;
		private static bool adapterAddressLoaded;

		/// <summary>
		/// The format string at index 0 gets the license directory as its first argument and, as
		/// its second, the assembly's simple name joined to param by the table string at index 26.
		/// </summary>
		internal static string BuildLicensePath(string param)
		{
			string designTimePath = GetLicenseDirectory(LicenseManager.CurrentContext);
			return string.Format(StringTable.GetString(0), designTimePath, Assembly.GetAssembly(typeof(LicenseKeyProvider)).GetName().Name + StringTable.GetString(26) + param);
		}
		/// <summary>
		/// Same pieces as BuildLicensePath but formatted with the string at index 32.
		/// </summary>
		internal static string BuildLicenseBackupPath(string param)
		{
			string designTimePath = GetLicenseDirectory(LicenseManager.CurrentContext);
			return string.Format(StringTable.GetString(32), designTimePath, Assembly.GetAssembly(typeof(LicenseKeyProvider)).GetName().Name + StringTable.GetString(26) + param);
		}
		/// <summary>
		/// Uses the user's temporary folder in place of the license directory, with the same name
		/// rule and format as BuildLicensePath.
		/// </summary>
		internal static string BuildTempPath(string param)
		{
			return string.Format(StringTable.GetString(0), Path.GetTempPath(), Assembly.GetAssembly(typeof(LicenseKeyProvider)).GetName().Name + StringTable.GetString(26) + param);
		}

		/// <summary>
		/// Null or empty input gives an empty string rather than a digest of zero bytes.
		/// </summary>
		internal static string ComputeHashHex(string s)
		{
			if (s == null || s.Length == 0)
				return string.Empty;

			// Encoding.Default depends on the runtime and system code page, so non-ASCII input can
			// hash differently between machines.
			byte[] data = System.Text.Encoding.Default.GetBytes(s);

			byte[] bHash = StringTable.ComputeMD5(data);

			// BitConverter.ToString writes each byte as two upper-case hex digits separated by
			// hyphens, as in 0A-FF; the table string at index 60 is then removed from that text.
			return BitConverter.ToString(bHash).Replace(StringTable.GetString(60), "");
		}

		/// <summary>
		/// A design-time host that offers ITypeResolutionService supplies the assembly location
		/// directly; otherwise the running assembly's own location is used.
		/// </summary>
		internal static string GetLicenseDirectory(LicenseContext lc)
		{
			string designTimeDir = null;
			if (lc != null)
			{
				System.ComponentModel.Design.ITypeResolutionService trs = (System.ComponentModel.Design.ITypeResolutionService)lc.GetService(typeof(System.ComponentModel.Design.ITypeResolutionService));
				if (trs != null)
				{
					designTimeDir = Path.GetDirectoryName(trs.GetPathOfAssembly(typeof(LicenseKeyProvider).Assembly.GetName()));
				}
			}

			if (designTimeDir != null)
				return designTimeDir;

			designTimeDir = typeof(LicenseKeyProvider).Assembly.CodeBase;
			// CodeBase is a URI; when it starts with the table prefix at index 66 that prefix is
			// cut off, otherwise the module's file path is used instead.
			if (designTimeDir.StartsWith(StringTable.GetString(66)))
			{
				designTimeDir = designTimeDir.Replace(StringTable.GetString(66), "");
			}
			else
			{
				designTimeDir = typeof(LicenseKeyProvider).Module.FullyQualifiedName;
			}

			// Only the folder is returned, not the file name.
			return Path.GetDirectoryName(designTimeDir);
		}
		#endregion

		#region random generator

		/// <summary>
		/// Initializes the random number generator using the specified seed value.
		/// </summary>
		/// <param name="Seed">The seed value.</param>
		internal void SeedRandom(int Seed)
		{
			// Only the first word depends on the seed, so equal seeds on two instances give equal
			// sequences.
			this.rngStateA = (uint)Seed;
			this.rngStateB = SeedY;
			this.rngStateC = SeedZ;
			this.rngStateD = SeedW;
		}

		/// <summary>
		/// Generates the next non-negative pseudo-random number.
		/// </summary>
		/// <returns>A non-negative integer less than <see cref="int.MaxValue"/>.</returns>
		internal int NextRandomInt()
		{
			// One xorshift step: the oldest word, mixed with its shifts by 11 and 8, is combined
			// with the newest word and its 19-bit shift, and the words slide down one place.
			uint t = rngStateA ^ (rngStateA << 11);
			rngStateA = rngStateB; rngStateB = rngStateC; rngStateC = rngStateD;
			rngStateD = rngStateD ^ (rngStateD >> 19) ^ (t ^ (t >> 8));

			// Clearing the sign bit leaves 0 to int.MaxValue; the top value is drawn again, so
			// results run from 0 to int.MaxValue - 1.
			uint t0 = rngStateD & (int.MaxValue);
			if (t0 == int.MaxValue)
				return NextRandomInt();

			return (int)t0;
		}

		/// <summary>
		/// Generates the next non-negative pseudo-random number that is no larger than the specified maximum value.
		/// </summary>
		/// <param name="maxValue">The maximum value.</param>
		/// <returns>A non-negative pseudo-random number.</returns>
		internal int NextRandomScaled(int maxValue)
		{
			// Negative limits throw; zero is allowed and yields 0.
			if (maxValue < 0)
				throw new Exception(StringTable.GetString(86) + maxValue.ToString() + StringTable.GetString(112));

			uint t = rngStateA ^ (rngStateA << 11);
			rngStateA = rngStateB; rngStateB = rngStateC; rngStateC = rngStateD;

			// The masked word times the multiplier is a fraction below 1, scaled by maxValue and
			// truncated; a masked value of 2^30 gives 0.5, and with maxValue 10 the result is 5.
			return (int)(InvRangeDouble * (int.MaxValue & (int)(rngStateD = rngStateD ^ (rngStateD >> 19) ^ (t ^ (t >> 8)))) * maxValue);
		}

		/// <summary>
		/// Generates the next pseudo-random number within the specified range.
		/// </summary>
		/// <param name="minValue">The minimum value.</param>
		/// <param name="maxValue">The maximum value.</param>
		/// <returns>A pseudo-random number.</returns>
		internal int NextRandomRange(int minValue, int maxValue)
		{
			// Any result outside minValue to maxValue is replaced by maxValue.
			int t = NextRandomRangeCore(minValue, maxValue);
			if (t < minValue || t > maxValue)
				return maxValue;

			return t;
		}

		private int NextRandomRangeCore(int minValue, int maxValue)
		{
			if (minValue > maxValue)
				throw new Exception(StringTable.GetString(164));

			uint t = rngStateA ^ (rngStateA << 11);
			rngStateA = rngStateB; rngStateB = rngStateC; rngStateC = rngStateD;
			// diff goes negative only when the width overflows int, as with min -2000000000 and
			// max 2000000000; that case uses the unmasked 32-bit word and the width computed as
			// long.
			int diff = maxValue - minValue;
			if (diff < 0)
				return minValue + (int)(InvRangeDoubleLong * (rngStateD = rngStateD ^ (rngStateD >> 19) ^ (t ^ (t >> 8))) * ((long)maxValue - (long)minValue));
			// Normal case, with min 5, max 15 and a masked value of 2^30: 5 + (int)(0.5 * 10) =
			// 10.
			return minValue + (int)(InvRangeDouble * (int.MaxValue & (int)(rngStateD = rngStateD ^ (rngStateD >> 19) ^ (t ^ (t >> 8)))) * diff);
		}

		/// <summary>
		/// Returns a random floating-point number that is greater than or equal to 0.0, and less than 1.0.
		/// </summary>
		/// <returns>A random floating-point number that is greater than or equal to 0.0, and less than 1.0.</returns>
		internal double NextRandomDouble()
		{
			uint t = rngStateA ^ (rngStateA << 11);
			rngStateA = rngStateB; rngStateB = rngStateC; rngStateC = rngStateD;
			// The same step as the other methods; the masked word times the multiplier is the
			// fraction itself.
			return InvRangeDouble * (int.MaxValue & (int)(rngStateD = rngStateD ^ (rngStateD >> 19) ^ (t ^ (t >> 8))));
		}

		/// <summary>
		/// Generates a sequence of pseudo-random bytes and stores them in an array.
		/// </summary>
		/// <param name="buffer">An array of bytes to contain bytes.</param>
		internal void FillRandomBytes(byte[] buffer)
		{
			uint x, y, z, w;
			// Works on local copies that are written back at the end; a null buffer throws at
			// buffer.Length before the state changes.
			x = this.rngStateA; y = this.rngStateB; z = this.rngStateC; w = this.rngStateD;

			int i = 0;

			uint t;
			// The loop runs while at least four bytes remain, each step writing one word low byte
			// first; for a length of 6 it fills indices 0 to 3, and the tail below writes 4 and 5
			// from a fresh word.
			int last = buffer.Length - 3;
			while (i < last)
			{
				t = x ^ (x << 11);
				x = y; y = z; z = w;
				w = w ^ (w >> 19) ^ (t ^ (t >> 8));

				buffer[i++] = (byte)w;
				buffer[i++] = (byte)(w >> 8);
				buffer[i++] = (byte)(w >> 16);
				buffer[i++] = (byte)(w >> 24);
			}

			// One further step covers a remainder of one to three bytes, dropping the unused high
			// bytes of that word; an empty buffer skips both parts and leaves the state unchanged.
			if (i < buffer.Length)
			{
				t = x ^ (x << 11);
				x = y; y = z; z = w;
				w = w ^ (w >> 19) ^ (t ^ (t >> 8));

				buffer[i++] = (byte)w;
				if (i < buffer.Length)
				{
					buffer[i++] = (byte)(w >> 8);
					if (i < buffer.Length)
					{
						buffer[i++] = (byte)(w >> 16);
						if (i < buffer.Length)
						{
							buffer[i] = (byte)(w >> 24);
						}
					}
				}
			}
			this.rngStateA = x; this.rngStateB = y; this.rngStateC = z; this.rngStateD = w;
		}
		#endregion
	}
}
