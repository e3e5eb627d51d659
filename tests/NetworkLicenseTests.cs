/*
 * Runs the network licence paths against a RefusingLicenseServer on a free loopback port, and
 * tests the session registry's heartbeat, stop and close operations against the same server. The
 * server is started once, in a static field shared by all tests. Each test first clears the
 * LicenseHost events, and Dispose closes every registered session, so counts start at zero.
 * Sessions are built by hand with their own channel factory, and the channel is read by reflection
 * to see whether a session still holds it open.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Licensing;
using Tracking;
using Xunit;
using Registry = Licensing.LicenseKeyProvider.ActiveLicenseRegistry;

public class NetworkLicenseTests : IDisposable
{
	// One server for the run, never closed: Mono's net.tcp listener, closed while an accept is
	// pending, throws on a pool thread and ends the process.
	private static readonly string address = "net.tcp://127.0.0.1:" + FreePort() + "/license";
	/// <summary>
	/// Static initializers run in textual order, so address, with its port, is set before Start
	/// uses it.
	/// </summary>
	private static readonly ServiceHost server = RefusingLicenseServer.Start(address);
	private readonly LicenseHost host = LicenseHost.GetInstance();

	public NetworkLicenseTests()
	{
		Assert.Equal(CommunicationState.Opened, server.State);
		// LicenseHost is one shared instance, so events and a deferral left by other tests are
		// cleared here.
		host.CurrentEvent = host.HostEvent = host.AssemblyEvent = host.PendingEvent = null;
		host.IsDeferred = false;
	}

	public void Dispose()
	{
		Registry.CloseAll();
	}

	private static int FreePort()
	{
		// Port 0 lets the system choose a free port. The port is only read and then released for
		// the caller to use.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	private static HostNotice.NoticeKind Activate(string alternateMessage)
	{
		LicenseKeyProvider.LicenseSettings settings = new LicenseKeyProvider.LicenseSettings { AlternateMessage = alternateMessage };
		// -1 is not a NoticeKind value, so any value present afterwards was set by the activation.
		HostNotice.NoticeKind notice = (HostNotice.NoticeKind)(-1);
		string session;
		Assert.False(LicenseKeyProvider.TryActivateNetworkLicense(new byte[32], new byte[4], settings, settings, ref notice, true, false, out session, SecurityMode.None, null));
		return notice;
	}

	[Fact]
	public void TheServerRefusesAndAClosedPortIsANetworkFailure()
	{
		Assert.Equal(HostNotice.NoticeKind.KeyRejected, Activate(address));
		// A port just released has no listener, so the connection fails and the notice is
		// FailedNetworkConnection rather than KeyRejected.
		Assert.Equal(HostNotice.NoticeKind.FailedNetworkConnection, Activate("net.tcp://127.0.0.1:" + FreePort() + "/license"));
		// The start-up check refuses a network licence the server refuses.
		LicenseKeyProvider.LicenseSettings settings = new LicenseKeyProvider.LicenseSettings { IsNetworkLicense = true, AlternateMessage = address };
		Assert.Null(ExpiryTests.Grant(settings, new LicenseKeyProvider.UsageRecord()));
	}

	[Fact]
	public void OnlineActivationEndsInANetworkFailureHere()
	{
		// The SOAP operation name is a string-table token, so the client stops before sending.
		foreach (string addresses in new[] { "http://127.0.0.1:1/a", "http://127.0.0.1:1/a;http://127.0.0.1:2/b" })
		{
			LicenseKeyProvider.LicenseSettings settings = new LicenseKeyProvider.LicenseSettings { MessageText = addresses };
			HostNotice.NoticeKind notice = HostNotice.NoticeKind.KeyRejected;
			// Both a single address and two addresses joined by ';' are expected to end the same
			// way.
			Assert.False(LicenseKeyProvider.TryValidateLicense(new byte[32], new byte[16], new byte[4], settings, settings, ref notice, true));
			Assert.Equal(HostNotice.NoticeKind.FailedNetworkConnection, notice);
		}
	}

	private Registry Session(int graceSeconds)
	{
		ChannelFactory<ILicenseService> factory = new ChannelFactory<ILicenseService>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(address));
		// RegisterSession adds the session under its ServerPath, so the static registry counts it
		// until it is closed.
		Registry session = new Registry(1, new byte[2], Guid.NewGuid(), graceSeconds, address, 1, new LicenseKeyProvider.LicenseSettings(), factory.CreateChannel(), factory);
		session.EndpointUrl = address;
		session.TcpBinding = new NetTcpBinding(SecurityMode.None);
		Registry.RegisterSession(session.ServerPath, session);
		return session;
	}

	private static CommunicationState State(Registry session)
	{
		ILicenseService channel = (ILicenseService)typeof(Registry).GetField("Channel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(session);
		// A null channel counts as Closed. Otherwise the channel's state is read through IChannel.
		return channel == null ? CommunicationState.Closed : ((IChannel)channel).State;
	}

	[Fact]
	public void ASessionTheServerNeverConfirmsLapsesAfterItsGraceTime()
	{
		ManualResetEventSlim changed = new ManualResetEventSlim();
		LicenseHost.OnStatusChangedEventHandler onChanged = delegate { changed.Set(); };
		LicenseHost.StatusChanged += onChanged;
		try
		{
			// Beats are sent one after the other from here: Mono's net.tcp server can stall when
			// two channels open at once.
			Registry session = Session(1);
			session.HeartbeatTimer = new Timer(new TimerCallback(session.SendHeartbeat));
			session.SendHeartbeat(null);
			Assert.Equal(CommunicationState.Opened, State(session));
			Assert.Equal(1, Registry.GetActiveCount());
			// Sleeping 1100 ms passes the 1-second grace time. The refusing server never confirms,
			// so the second beat drops the session, clears its timer, raises StatusChanged and
			// records ConnectionLost.
			Thread.Sleep(1100);
			session.SendHeartbeat(null);
			Assert.True(changed.IsSet);
			Assert.Equal(0, Registry.GetActiveCount());
			Assert.Null(session.HeartbeatTimer);
			Assert.Equal(LicenseCodes.LicenseEvent.ConnectionLost, host.HostEvent);
		}
		finally
		{
			LicenseHost.StatusChanged -= onChanged;
		}
	}

	[Fact]
	public void ASessionIsRegisteredUnderTheRegistryLock()
	{
		// A heartbeat thread walks Sessions under its lock; a registration waits until it is done.
		object sessions = typeof(Registry).GetField("Sessions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
		Thread register;
		lock (sessions)
		{
			register = new Thread(() => Session(600));
			register.Start();
			// The registering thread is still blocked after 500 ms, and nothing is counted while
			// the lock is held.
			Assert.False(register.Join(500));
			Assert.Equal(0, Registry.GetActiveCount());
		}
		Assert.True(register.Join(5000));
		Assert.Equal(1, Registry.GetActiveCount());
	}

	[Fact]
	public void SessionsStopCloseAndPulseAsTheRegistrySays()
	{
		Registry first = Session(600), second = Session(600);
		first.HeartbeatTimer = new Timer(new TimerCallback(first.SendHeartbeat));
		// StopHeartbeatFor clears only the named session's timer. The session stays registered, as
		// the count of 1 after CloseSession shows.
		Registry.StopHeartbeatFor(first.ServerPath);
		Assert.Null(first.HeartbeatTimer);
		// At process exit every session sends one last beat.
		Registry.PulseAll(true);
		// After the final beat, the other session's channel is still open.
		Assert.Equal(CommunicationState.Opened, State(second));
		Registry.CloseSession(first.ServerPath);
		Assert.Equal(1, Registry.GetActiveCount());
		Assert.Equal(CommunicationState.Closed, State(first));
		// CloseAll empties the registry and closes the remaining channels.
		Registry.CloseAll();
		Assert.Equal(0, Registry.GetActiveCount());
		Assert.Equal(CommunicationState.Closed, State(second));
	}
}
