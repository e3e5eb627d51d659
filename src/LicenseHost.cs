using Licensing;
using LicenseEvent = Licensing.LicenseCodes.LicenseEvent;
using LicenseMode = Licensing.LicenseModes.LicenseMode;

namespace Tracking
{
	/// <summary>
	/// The licence status the protected program reads, one instance per process. While a
	/// resolution runs, events wait in PendingEvent and are delivered when it ends.
	/// </summary>
	internal class LicenseHost
	{
		internal delegate void OnSystemShutdownEventHandler();
		internal delegate void OnStatusChangedEventHandler();

		// Raised when a checker or failure handler shuts the licence down; the process goes on.
		internal static event OnSystemShutdownEventHandler SystemShutdown;
		internal static event OnStatusChangedEventHandler StatusChanged;

		private static readonly LicenseHost instance = new LicenseHost();

		internal bool IsDeferred;
		internal LicenseEvent? PendingEvent;
		internal LicenseEvent? CurrentEvent;
		// The last event delivered to the protected program (HDD mode) or to the external assembly.
		internal LicenseEvent? HostEvent;
		internal LicenseEvent? AssemblyEvent;
		internal LicenseMode Mode = LicenseMode.HDD;
		internal int UsageDays;
		internal int ElapsedTicks;
		internal bool IsReleased;

		internal static LicenseHost GetInstance()
		{
			return instance;
		}

		/// <summary>
		/// Set when a resolution starts: events are held until DeliverPendingEvent runs.
		/// </summary>
		internal static bool DeferEvents
		{
			set { instance.IsDeferred = value; }
		}

		/// <summary>
		/// Runs when a resolution ends: delivers the event that waited meanwhile.
		/// </summary>
		internal static void DeliverPendingEvent()
		{
			instance.IsDeferred = false;
			if (instance.PendingEvent.HasValue)
			{
				LicenseEvent pending = instance.PendingEvent.Value;
				instance.PendingEvent = null;
				if (instance.Mode == LicenseMode.HDD)
					instance.NotifyHost(pending);
				else
					instance.NotifyAssembly(pending);
			}
		}

		internal LicenseMode GetLicenseMode()
		{
			return Mode;
		}

		internal void RaiseEvent(LicenseEvent licenseEvent)
		{
			CurrentEvent = licenseEvent;
		}

		internal LicenseEvent GetCurrentEvent()
		{
			return CurrentEvent.GetValueOrDefault();
		}

		internal void NotifyHost(LicenseEvent licenseEvent)
		{
			HostEvent = licenseEvent;
		}

		internal void NotifyAssembly(LicenseEvent licenseEvent)
		{
			AssemblyEvent = licenseEvent;
		}

		internal void SetUsageDays(int days)
		{
			UsageDays = days;
		}

		internal void SetElapsedTicks(int ticks)
		{
			ElapsedTicks = ticks;
		}

		internal static void Shutdown()
		{
			OnSystemShutdownEventHandler handler = SystemShutdown;
			if (handler != null)
				handler();
		}

		internal static void Release()
		{
			instance.IsReleased = true;
		}

		internal static void NotifyStatusChanged()
		{
			OnStatusChangedEventHandler handler = StatusChanged;
			if (handler != null)
				handler();
		}

		internal static void RemoveSession(string key)
		{
			LicenseKeyProvider.ActiveLicenseRegistry.CloseSession(key);
		}
	}
}
