using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Threading;

namespace Licensing
{
	internal partial class LicenseKeyProvider
	{
		/// <summary>
		/// The start-up check: loads the kept state, builds the hardware code, starts the clock check,
		/// then reads the licence file and checks its signature with the product key. A file that is
		/// missing, badly signed or unreadable is refused: null, or a LicenseException when
		/// allowExceptions is set.
		/// </summary>
		internal License ResolveLicense(LicenseContext context, Type type, object instance, bool allowExceptions,
			bool forceReload, bool noErrorControl, bool resetSessions, string registryPath, string dataFolder,
			NetworkCredential credentials, bool registryIncludeCurrent, bool filesIncludeCurrent, bool secureChannel)
		{
			LoadLicenseState(false);
			if (forceReload)
			{
				// Rebuilds the kept hardware IDs from the hardware while the check goes on.
				BackgroundWorker worker = new BackgroundWorker();
				worker.DoWork += new DoWorkEventHandler(OnBackgroundWork);
				worker.RunWorkerAsync();
			}
			BuildLicenseCode(true);
			if (CheckTimer == null)
			{
				CheckTime = DateTime.Now;
				CheckTimer = new System.Timers.Timer(60000);
				CheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(CheckClockRollback);
				CheckTimer.Start();
			}

			LicenseSettings settings = null;
			foreach (string path in new string[] { BuildLicensePath(""), BuildLicenseBackupPath(""), BuildTempPath("") })
			{
				try
				{
					if (!File.Exists(path))
						continue;
					// The file is laid out as a signed reply is: its header signs its data.
					byte[] file = ReadFileBytes(path);
					LicenseSettings parsed = new LicenseSettings();
					if (LicenseSettings.VerifyResponse(file) && parsed.ParseLicenseData(file))
					{
						settings = parsed;
						break;
					}
				}
				catch
				{
				}
			}
			if (settings == null)
				return Refuse(type, instance, allowExceptions);

			UsageRecord record = null;
			ReadUserLicense(ref record, string.IsNullOrEmpty(registryPath) ? null : registryPath, registryIncludeCurrent);
			LoadLicenseFiles(ref record, string.IsNullOrEmpty(dataFolder) ? null : dataFolder, filesIncludeCurrent);
			if (record == null)
				record = new UsageRecord();
			return GrantLicense(settings, record, type, instance, allowExceptions, noErrorControl, resetSessions, credentials, secureChannel);
		}

		private static License Refuse(Type type, object instance, bool allowExceptions)
		{
			// Mono's LicenseException(type, instance) reads the instance's type, so a null instance
			// takes the constructor without one.
			if (allowExceptions)
				throw instance == null ? new LicenseException(type) : new LicenseException(type, instance);
			return null;
		}

		/// <summary>
		/// The part past the signature check: the hardware lock, online activation and the network
		/// licence where the settings ask for them, then the checkers whose locks are on, sharing one
		/// LicenseStatus, each on its own timer.
		/// </summary>
		internal License GrantLicense(LicenseSettings settings, UsageRecord record, Type type, object instance, bool allowExceptions,
			bool noErrorControl, bool resetSessions, NetworkCredential credentials, bool secureChannel)
		{
			currentState = settings;
			currentKey = settings.LicenseKey ?? "";
			isEnabled = settings.AllowMultiLaunch;
			activeIndex = settings.RetryCount;

			if (settings.EnableLogging || settings.AllowRemote || settings.RequireActivation || settings.ShowWarning || settings.IsEvaluation || settings.IsExpired)
			{
				bool segment1 = false, segment2 = false, segment3 = false, segment4 = false, segment0 = false, segment5 = false;
				if (!CountMatchingSegments(settings.GracePeriodDays, settings, ref segment1, ref segment2, ref segment3, ref segment4, ref segment0, ref segment5))
					return Refuse(type, instance, allowExceptions);
			}

			HostNotice.NoticeKind notice = HostNotice.NoticeKind.KeyRejected;
			byte[] serialKey = Encoding.Unicode.GetBytes(currentKey);
			if (settings.RequireNetwork && !TryValidateLicense(KeyTableA, KeyBuffer, serialKey, settings, settings, ref notice, noErrorControl))
				return Refuse(type, instance, allowExceptions);
			string session;
			if (settings.IsNetworkLicense && !TryActivateNetworkLicense(KeyTableA, serialKey, settings, settings, ref notice, noErrorControl, resetSessions,
				out session, secureChannel ? SecurityMode.Transport : SecurityMode.None, credentials))
				return Refuse(type, instance, allowExceptions);

			LicenseStatus status = new LicenseStatus();
			SyncChecker days = null;
			HeartbeatChecker dates = null;
			PeriodicChecker reminder = null;
			ExpirationChecker expiry = null;
			if (settings.AllowHardwareBinding)
			{
				days = SyncChecker.Current = new SyncChecker(settings, record, type, KeyTableA, KeyBuffer);
				days.Counter = status;
				status.Limit++;
			}
			if (settings.IsPerpetual)
			{
				dates = HeartbeatChecker.Current = new HeartbeatChecker(settings, record, type, KeyTableA, KeyBuffer);
				dates.Counter = status;
				status.Limit++;
			}
			if (settings.RequireHeartbeat)
			{
				reminder = PeriodicChecker.Current = new PeriodicChecker(settings, record, type, KeyTableA, KeyBuffer);
				reminder.Counter = status;
				status.Limit++;
			}
			if (settings.AllowUpgrade)
			{
				expiry = ExpirationChecker.Current = new ExpirationChecker(settings, type.Assembly);
				expiry.Counter = status;
				status.Limit++;
			}
			// The timers start once Limit counts every checker, each set before its first tick.
			if (days != null)
			{
				days.CheckTimer = new Timer(new TimerCallback(days.CheckUsageDays));
				days.CheckTimer.Change(0, 60000);
			}
			if (dates != null)
			{
				dates.CheckTimer = new Timer(new TimerCallback(dates.CheckDate));
				dates.CheckTimer.Change(0, 60000);
			}
			if (reminder != null)
			{
				reminder.CheckTimer = new Timer(new TimerCallback(reminder.OnReminderTick));
				reminder.CheckTimer.Change(1000, 1000);
			}
			if (expiry != null)
			{
				expiry.CheckTimer = new Timer(new TimerCallback(expiry.CheckExpiry));
				expiry.CheckTimer.Change(settings.RefreshIntervalMinutes * 60000, Timeout.Infinite);
			}
			return new LicenseInstance(this, currentKey);
		}
	}
}
