/*
 * Drives the licence checkers that GrantLicense starts, then checks what they leave behind: the
 * usage record's fields, the events kept by the shared LicenseHost instance, and the
 * SystemShutdown signal that each test waits on. All tests share one LicenseHost, so the
 * constructor clears its events and mode before each test, and Dispose removes the records saved
 * under the codes that BuildLicenseCode set. Checkers report from timer threads, so tests wait on
 * the shutdown event with a timeout before asserting. The private timer and clock members are
 * reached by reflection.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using Licensing;
using Tracking;
using Xunit;
using LicenseEvent = Licensing.LicenseCodes.LicenseEvent;
using LicenseMode = Licensing.LicenseModes.LicenseMode;

public class ExpiryTests : IDisposable
{
	/// <summary>
	/// Set by the SystemShutdown handler. Tests block on it because the checkers report from other
	/// threads.
	/// </summary>
	private readonly ManualResetEventSlim shutdown = new ManualResetEventSlim();
	private readonly LicenseHost host = LicenseHost.GetInstance();

	public ExpiryTests()
	{
		// LicenseHost is one process-wide instance, so events left by an earlier test would
		// otherwise pass or break this test's assertions.
		host.CurrentEvent = host.HostEvent = host.AssemblyEvent = host.PendingEvent = null;
		host.Mode = LicenseMode.HDD;
		// ResolveLicense builds the codes the checkers save their records under.
		LicenseKeyProvider.BuildLicenseCode(true);
		LicenseHost.SystemShutdown += OnShutdown;
	}

	public void Dispose()
	{
		// Unsubscribing stops later tests' shutdowns from setting this instance's event. Removing
		// the records under both codes stops a saved usage record from feeding the next grant.
		LicenseHost.SystemShutdown -= OnShutdown;
		UsageRecordTests.Remove(LicenseKeyProvider.LastCode);
		UsageRecordTests.Remove(LicenseKeyProvider.CurrentCode);
	}

	private void OnShutdown() { shutdown.Set(); }

	internal static License Grant(LicenseKeyProvider.LicenseSettings settings, LicenseKeyProvider.UsageRecord record)
	{
		// Also used by NetworkLicenseTests, which expects null back when a network licence is
		// refused.
		return new LicenseKeyProvider().GrantLicense(settings, record, typeof(LicenseKeyProvider), null, false, true, false, null, false);
	}

	[Fact]
	public void DateCheckerKeepsTheLaterDateSeenWhenTheClockGoesBack()
	{
		LicenseKeyProvider.LicenseSettings settings = new LicenseKeyProvider.LicenseSettings { IsPerpetual = true, ExpirationDate = DateTime.Now.AddHours(1) };
		LicenseKeyProvider.UsageRecord record = new LicenseKeyProvider.UsageRecord();
		// A last-seen date one day ahead acts as a clock that went back. The checker must keep
		// that date rather than overwrite it, and an expiration one hour ahead still counts as
		// expired against it.
		DateTime seen = DateTime.Now.AddDays(1);
		record.LastSeenDate = seen;
		Assert.IsType<LicenseKeyProvider.LicenseInstance>(Grant(settings, record));
		Assert.True(shutdown.Wait(5000));
		Assert.Equal(seen, record.LastSeenDate);
		Assert.Equal(LicenseEvent.Expired, host.CurrentEvent);
		Assert.Equal(LicenseEvent.Expired, host.HostEvent);
	}

	[Theory]
	[InlineData(-3, 0, 3)]
	[InlineData(3, 5, 5)]
	public void UsageDaysCountOnlyForward(int lastUsedInDays, int daysBefore, int daysAfter)
	{
		host.Mode = LicenseMode.ExternalAssembly;
		LicenseKeyProvider.LicenseSettings settings = new LicenseKeyProvider.LicenseSettings { AllowHardwareBinding = true, MaxDevices = 2, AllowPrint = true };
		LicenseKeyProvider.UsageRecord record = new LicenseKeyProvider.UsageRecord();
		record.UsageDays = daysBefore;
		record.LastUsageDate = DateTime.Now.AddDays(lastUsedInDays);
		Grant(settings, record);
		Assert.True(shutdown.Wait(5000));
		Assert.Equal(daysAfter, record.UsageDays);
		Assert.Equal(daysAfter, host.UsageDays);
		Assert.True(Math.Abs((record.LastUsageDate - DateTime.Now).TotalMinutes) < 1);
		// In ExternalAssembly mode the event goes to AssemblyEvent, and HostEvent stays null.
		Assert.Equal(LicenseEvent.ReadOnlyMode, host.AssemblyEvent);
		Assert.Null(host.HostEvent);
	}

	[Fact]
	public void ReminderCountsTicksUpToItsLimit()
	{
		// With a 2-second interval, the 10-second wait leaves room for the ticks. The record and
		// the host must both show two ticks when Expired arrives.
		LicenseKeyProvider.LicenseSettings settings = new LicenseKeyProvider.LicenseSettings { RequireHeartbeat = true, HeartbeatIntervalSeconds = 2 };
		LicenseKeyProvider.UsageRecord record = new LicenseKeyProvider.UsageRecord();
		Grant(settings, record);
		Assert.True(shutdown.Wait(10000));
		Assert.Equal(2, record.ElapsedTicks);
		Assert.Equal(2, host.ElapsedTicks);
		Assert.Equal(LicenseEvent.Expired, host.HostEvent);
	}

	[Fact]
	public void AllowOverrideWaitsForEveryStartedChecker()
	{
		// The expiry checker reports at once; the date checker has not expired.
		LicenseKeyProvider.LicenseSettings settings = new LicenseKeyProvider.LicenseSettings { AllowUpgrade = true, IsPerpetual = true, ExpirationDate = DateTime.Now.AddDays(1), AllowOverride = true };
		Grant(settings, new LicenseKeyProvider.UsageRecord());
		// With AllowOverride set, one checker reporting is not enough. While the date checker
		// still runs, no shutdown comes within 1.5 seconds and CurrentEvent stays null. The same
		// settings without it shut down within 5 seconds.
		Assert.False(shutdown.Wait(1500));
		Assert.Null(host.CurrentEvent);

		settings = new LicenseKeyProvider.LicenseSettings { AllowUpgrade = true, IsPerpetual = true, ExpirationDate = DateTime.Now.AddDays(1) };
		Grant(settings, new LicenseKeyProvider.UsageRecord());
		Assert.True(shutdown.Wait(5000));
		Assert.Equal(LicenseEvent.Expired, host.HostEvent);
	}

	[Fact]
	public void ForcedExitTimerShutsTheHostDown()
	{
		// TimerChecker and its static RestartTimer are private, so the test creates the timer
		// itself. OnRestartDue must shut down synchronously, because the event is checked straight
		// after the call, with no wait.
		Type timerChecker = typeof(LicenseKeyProvider).GetNestedType("TimerChecker", BindingFlags.NonPublic);
		FieldInfo restartTimer = timerChecker.GetField("RestartTimer", BindingFlags.NonPublic | BindingFlags.Static);
		object checker = Activator.CreateInstance(timerChecker, true);
		restartTimer.SetValue(null, new Timer(new TimerCallback(delegate { })));
		// TerminateProcess is a kernel32 call: it fails quietly here, and the test process goes on.
		timerChecker.GetMethod("OnRestartDue", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(checker, new object[] { null });
		Assert.True(shutdown.IsSet);
	}

	[Fact]
	public void ClockCheckEndsTheProcessOnlyWhenTwoTicksComeTooClose()
	{
		FieldInfo checkTime = typeof(LicenseKeyProvider).GetField("CheckTime", BindingFlags.NonPublic | BindingFlags.Static);
		MethodInfo check = typeof(LicenseKeyProvider).GetMethod("CheckClockRollback", BindingFlags.NonPublic | BindingFlags.Static);
		// A last check one minute ago is far enough back, so the first call only moves CheckTime
		// to now.
		checkTime.SetValue(null, DateTime.Now.AddMinutes(-1));
		check.Invoke(null, new object[] { null, null });
		Assert.True((DateTime.Now - (DateTime)checkTime.GetValue(null)).TotalSeconds < 1);
		// A tick less than a second after the last one calls TerminateProcess, a kernel32 call
		// that is missing here.
		Exception e = Assert.Throws<TargetInvocationException>(() => check.Invoke(null, new object[] { null, null }));
		Assert.IsAssignableFrom<TypeLoadException>(e.InnerException);
	}

	// LicenseHost holds events back while a resolution runs.
	[Fact]
	public void EventsRaisedDuringAResolutionAreDeliveredAfterIt()
	{
		// With DeferEvents on, the host queues the event in PendingEvent instead of setting
		// HostEvent, yet the host is still released and shutdown still fires.
		LicenseHost.DeferEvents = true;
		// The checker's URL is port 1 on loopback. The heartbeat check there ends in
		// HeartbeatTimeout and clears the timer it was given.
		LicenseKeyProvider.RenewalChecker renewal = new LicenseKeyProvider.RenewalChecker(1, new byte[0], Guid.NewGuid(), -1, "http://127.0.0.1:1/", 0, new LicenseKeyProvider.LicenseSettings());
		renewal.timer = new Timer(new TimerCallback(delegate { }));
		renewal.CheckHeartbeat(null);
		Assert.Null(renewal.timer);
		Assert.Equal(LicenseEvent.HeartbeatTimeout, host.PendingEvent);
		Assert.Null(host.HostEvent);
		Assert.True(host.IsReleased);
		Assert.True(shutdown.IsSet);
		// GetLicense ends the deferral when its resolution ends, refused or not.
		Assert.Null(new LicenseKeyProvider().GetLicense(null, typeof(LicenseKeyProvider), null, false));
		Assert.False(host.IsDeferred);
		Assert.Null(host.PendingEvent);
		Assert.Equal(LicenseEvent.HeartbeatTimeout, host.HostEvent);

		// Outside a deferral and in ExternalAssembly mode, the same check reports through
		// AssemblyEvent.
		host.Mode = LicenseMode.ExternalAssembly;
		renewal.CheckHeartbeat(null);
		Assert.Equal(LicenseEvent.HeartbeatTimeout, host.AssemblyEvent);
	}
}
