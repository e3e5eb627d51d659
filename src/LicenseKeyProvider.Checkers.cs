/*
 * Keeps a process-wide table of licence sessions that each send a heartbeat to a licence service
 * over a WCF channel, plus timer-driven checkers that enforce an expiry date, a usage-day budget
 * and a one-shot expiry. ActiveLicenseRegistry's static methods lock the shared Sessions
 * dictionary, and PulseAll or PulseSession reach SendHeartbeat, which sends a request and
 * refreshes LastVerified only when the reply echoes its nonce and session id. When LastVerified
 * grows older than GraceSeconds, the session reports ConnectionLost, stops its timer and hands off
 * to HandleFailure. The checkers lock the shared SyncRoot and add one to a LicenseStatus counter,
 * once per instance. When the counter reaches its threshold they raise an event, may show a
 * message, shut the host down and may end the process, with TimerChecker able to force termination
 * later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.CompilerServices;
using System.ServiceModel;

using System.Xml.Serialization;
using System.Reflection;
using System.Diagnostics;
using System.ServiceModel.Channels;
using System.Windows.Forms;
using System.Text;
using System.Net.Http;
using System.Web.Services.Protocols;
using Newtonsoft.Json;
using System.Net.Http.Headers;

namespace Licensing
{
  internal partial class LicenseKeyProvider : LicenseProvider
  {
    internal partial class ActiveLicenseRegistry
    {
      // Methods
      internal static void StopHeartbeatFor(string key)
      {
        // Monitor.Enter sets lockTaken only once the lock is really held, so the finally block
        // exits only a lock that was taken. syncObject records the exact object that was locked,
        // so Exit releases that same object.
        bool lockTaken = false;
        object syncObject = null;
        try
        {
          Monitor.Enter(syncObject = Sessions, ref lockTaken);
          if (Sessions.ContainsKey(key))
          {
            // This only stops the session's timer. The entry stays in Sessions and its channel
            // stays open, unlike CloseSession.
            Sessions[key].StopHeartbeat();
          }
        }
        finally
        {
          if (lockTaken)
          {
            Monitor.Exit(syncObject);
          }
        }
      }

      /// <summary>
      /// Counts every registered entry, including sessions whose heartbeat has been stopped but
      /// which were never closed or removed.
      /// </summary>
      internal static int GetActiveCount()
      {
        return Sessions.Count;
      }

      internal static void CloseAll()
      {
        bool lockTaken = false;
        object syncObject = null;
        try
        {
          Monitor.Enter(syncObject = Sessions, ref lockTaken);
          // Each channel is closed inside the loop and the dictionary is cleared only afterwards,
          // because changing a Dictionary while enumerating it throws.
          foreach (KeyValuePair<string, ActiveLicenseRegistry> pair in Sessions)
          {
            pair.Value.CloseChannel();
          }
          Sessions.Clear();
        }
        finally
        {
          if (lockTaken)
          {
            Monitor.Exit(syncObject);
          }
        }
      }

      internal static void CloseSession(string key)
      {
        bool lockTaken = false;
        object syncObject = null;
        try
        {
          Monitor.Enter(syncObject = Sessions, ref lockTaken);
          // An unknown key is ignored. For a known key the channel is closed before the entry is
          // dropped, so no open channel is left without a reference.
          if (Sessions.ContainsKey(key))
          {
            Sessions[key].CloseChannel();
            Sessions.Remove(key);
          }
        }
        finally
        {
          if (lockTaken)
          {
            Monitor.Exit(syncObject);
          }
        }
      }

      internal static void ClearSessions()
      {
        bool lockTaken = false;
        object syncObject = null;
        try
        {
          Monitor.Enter(syncObject = Sessions, ref lockTaken);
          // Drops every entry without closing its channel, unlike CloseAll.
          Sessions.Clear();
        }
        finally
        {
          if (lockTaken)
          {
            Monitor.Exit(syncObject);
          }
        }
      }

      internal static void RegisterSession(string key, ActiveLicenseRegistry registry)
      {
        bool lockTaken = false;
        object syncObject = null;
        try
        {
          Monitor.Enter(syncObject = Sessions, ref lockTaken);
          // Dictionary.Add throws ArgumentException for a key that is already present; the finally
          // block still releases the lock.
          Sessions.Add(key, registry);
        }
        finally
        {
          if (lockTaken)
          {
            Monitor.Exit(syncObject);
          }
        }
      }

      /// <summary>
      /// ServerPath gets a fresh GUID string that later identifies this session to RemoveSession.
      /// LastVerified starts at the construction time, so the grace period is first measured from
      /// creation. The option argument is stored as CheckInterval.
      /// </summary>
      public ActiveLicenseRegistry(ulong productId, byte[] extraData, Guid sessionId, int graceSeconds, string label, int option, LicenseSettings policy, ILicenseService channel, ChannelFactory<ILicenseService> channelSource)
      {
        ServerPath = Guid.NewGuid().ToString();
        ProductId = productId;
        ExtraData = extraData;
        SessionId = sessionId;
        GraceSeconds = graceSeconds;
        Label = label;
        CheckInterval = option;
        Policy = policy;
        Channel = channel;
        LastVerified = DateTime.Now;
        ChannelSource = channelSource;
      }

      public void StopHeartbeat()
      {
        if (HeartbeatTimer != null)
        {
          try
          {
            // Change(-1, -1) means Timeout.Infinite for both due time and period, so no further
            // callbacks are queued before Dispose. Setting the field to null makes later calls do
            // nothing.
            HeartbeatTimer.Change(-1, -1);
            HeartbeatTimer.Dispose();
            HeartbeatTimer = null;
          }
          catch
          {
          }
        }
      }

      internal void CloseChannel()
      {
        IChannel channel = null;
        try
        {
          try
          {
            if (Channel != null)
            {
              // A channel that is Faulted cannot be closed gracefully and must be aborted. If
              // Close itself throws, the catch block aborts instead. The finally block clears
              // Channel, so the next SendHeartbeat rebuilds it through EnsureChannel.
              channel = (IChannel)Channel;
              if (channel.State != CommunicationState.Faulted)
              {
                channel.Close();
              }
              else
              {
                channel.Abort();
              }
            }
          }
          catch
          {
            if (channel != null)
            {
              channel.Abort();
            }
          }
        }
        catch
        {
        }
        finally
        {
          Channel = null;
        }
      }

      internal void EnsureChannel()
      {
        // While this flag is set, SendHeartbeat returns at once, so an overlapping tick does not
        // start a second connection attempt. Every exception below is caught, so the flag is
        // always reset at the end.
        IsConnecting = true;
        try
        {
          Channel = ChannelSource.CreateChannel();
        }
        catch
        {
          try
          {
            // The fallback builds a new factory from TcpBinding and EndpointUrl, applies
            // Credential when one is set, and replaces ChannelSource for later calls. If this also
            // fails, Channel keeps its previous value, which is null when called after
            // CloseChannel.
            ChannelFactory<ILicenseService> factory = new ChannelFactory<ILicenseService>(TcpBinding, new EndpointAddress(new Uri(EndpointUrl), new AddressHeader[0]));
            if (Credential != null)
            {
              factory.Credentials.Windows.ClientCredential = Credential;
            }
            ChannelSource = factory;
            Channel = ChannelSource.CreateChannel();
          }
          catch
          {
          }
        }
        IsConnecting = false;
      }

      /// <summary>
      /// Matches the TimerCallback shape. The Sessions lock is held across every session's
      /// heartbeat, network calls included, and state is passed through unchanged as the
      /// request-type flag.
      /// </summary>
      internal static void PulseAll(object state)
      {
        bool lockTaken = false;
        object syncObject = null;
        try
        {
          Monitor.Enter(syncObject = Sessions, ref lockTaken);
          foreach (KeyValuePair<string, ActiveLicenseRegistry> pair in Sessions)
          {
            pair.Value.SendHeartbeat(state);
          }
        }
        finally
        {
          if (lockTaken)
          {
            Monitor.Exit(syncObject);
          }
        }
      }

      internal static void PulseSession(object state, string key)
      {
        bool lockTaken = false;
        object syncObject = null;
        try
        {
          Monitor.Enter(syncObject = Sessions, ref lockTaken);
          if (Sessions.ContainsKey(key))
          {
            Sessions[key].SendHeartbeat(state);
          }
        }
        finally
        {
          if (lockTaken)
          {
            Monitor.Exit(syncObject);
          }
        }
      }

      /// <summary>
      /// Request layout: byte 0 is 2 when state is a boxed true, otherwise 1, including when state
      /// is null. Bytes 1–8 hold ProductId in BitConverter's byte order. Bytes 9–16 hold a random
      /// nonce and bytes 17–32 hold SessionId, with ExtraData after them. For example, 4 bytes of
      /// ExtraData give a 37-byte request.
      /// </summary>
      internal void SendHeartbeat(object state)
      {
        if (IsConnecting)
        {
          return;
        }
        if (Channel == null)
        {
          EnsureChannel();
        }
        if (Channel != null)
        {
          try
          {
            byte[] bytes = BitConverter.GetBytes(ProductId);
            byte[] buffer2 = new byte[8];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
              random.GetBytes(buffer2);
            }
            byte[] buffer = new byte[33 + ExtraData.Length];
            if (state is bool && (bool)state)
            {
              buffer[0] = 2;
            }
            else
            {
              buffer[0] = 1;
            }
            Array.Copy(bytes, 0, buffer, 1, 8);
            Array.Copy(buffer2, 0, buffer, 9, 8);
            Array.Copy(SessionId.ToByteArray(), 0, buffer, 0x11, 0x10);
            Array.Copy(ExtraData, 0, buffer, 0x21, ExtraData.Length);
            byte[] buffer3 = Channel.RequestSerialKey(buffer);
            // A reply shorter than 8 bytes, or one that fails VerifyResponse, is ignored without
            // resetting the channel, and LastVerified does not move.
            if ((buffer3 != null) && (buffer3.Length >= 8))
            {
              if (LicenseSettings.VerifyResponse(buffer3))
              {
                MemoryStream stream = new MemoryStream(buffer3);
                BinaryReader reader = new BinaryReader(stream);
                stream.Position = 0L;
                // The reply starts with a 4-byte Int32 length n followed by n bytes, and the rest
                // is the tail. For example, a 60-byte reply with n = 32 gives a tail of 60 − 4 −
                // 32 = 24 bytes.
                byte[] buffer5 = reader.ReadBytes(reader.ReadInt32());
                byte[] buffer6 = reader.ReadBytes((int)((stream.Length - 4L) - buffer5.Length));
                reader.Close();
                // The tail must hold this request's nonce at offset 0 for 8 bytes and the session
                // id at offset 8 for 16 bytes. Only then is the session counted as verified, so a
                // replayed earlier reply carries the wrong nonce and is not accepted.
                if (BytesMatchAt(buffer2, buffer6, 0, 0, 8) && BytesMatchAt(SessionId.ToByteArray(), buffer6, 0, 8, 0x10))
                {
                  LastVerified = DateTime.Now;
                }
              }
            }
          }
          catch
          {
            // Any exception, including a null ExtraData, closes and reopens the channel. Each step
            // sits in its own try block, so a failed close still lets the reconnect run.
            try
            {
              CloseChannel();
            }
            catch
            {
            }
            try
            {
              EnsureChannel();
            }
            catch
            {
            }
          }
        }
        // This check runs on every call, even when no channel could be made. For example, with
        // GraceSeconds 300 and the last verification 301 seconds ago, the session fails. In
        // deferred mode the event is only stored as PendingEvent; otherwise it goes to the host or
        // the assembly, depending on the licence mode.
        if ((DateTime.Now - LastVerified).TotalSeconds > GraceSeconds)
        {
          if (Tracking.LicenseHost.GetInstance().IsDeferred)
          {
            Tracking.LicenseHost.GetInstance().PendingEvent = LicenseCodes.LicenseEvent.ConnectionLost;
          }
          else
          {
            if (Tracking.LicenseHost.GetInstance().GetLicenseMode() == LicenseModes.LicenseMode.HDD)
            {
              Tracking.LicenseHost.GetInstance().NotifyHost(LicenseCodes.LicenseEvent.ConnectionLost);
            }
            if (Tracking.LicenseHost.GetInstance().GetLicenseMode() == LicenseModes.LicenseMode.ExternalAssembly)
            {
              Tracking.LicenseHost.GetInstance().NotifyAssembly(LicenseCodes.LicenseEvent.ConnectionLost);
            }
          }
          // Stops this session's timer and removes it from the host by its ServerPath, but leaves
          // its entry in Sessions. HandleFailure then acts on the policy this session was created
          // with.
          StopHeartbeat();
          Tracking.LicenseHost.RemoveSession(ServerPath);
          Tracking.LicenseHost.NotifyStatusChanged();
          HandleFailure(Policy);
        }
      }

      static ActiveLicenseRegistry()
      {
        // The static constructor creates the dictionary before any static member can lock or read
        // it.
        Sessions = new Dictionary<string, ActiveLicenseRegistry>();
      }
    }

    /// <summary>
    /// Enforces an expiry date by ticking a timer, recording the latest date seen and tripping once
    /// that date reaches Settings.ExpirationDate.
    /// </summary>
    private class HeartbeatChecker
    {
      // Fields
      internal static LicenseKeyProvider.HeartbeatChecker Current;
      internal System.Threading.Timer CheckTimer;
      internal LicenseKeyProvider.LicenseStatus Counter;
      private bool Reported;
      private LicenseKeyProvider.LicenseSettings Settings;
      private LicenseKeyProvider.UsageRecord State;
      private Type HostType;
      private byte[] FirstBlob;
      private byte[] SecondBlob;

      // Methods
      public HeartbeatChecker(LicenseKeyProvider.LicenseSettings settings, LicenseKeyProvider.UsageRecord state, Type hostType, byte[] firstBlob, byte[] secondBlob)
      {
        // The empty arrays are overwritten at once by the arguments, so a null argument leaves the
        // field null.
        this.FirstBlob = new byte[0];
        this.SecondBlob = new byte[0];
        this.Settings = settings;
        this.State = state;
        this.HostType = hostType;
        this.FirstBlob = firstBlob;
        this.SecondBlob = secondBlob;
      }

      public void Stop()
      {
        // Current is cleared whether or not it refers to this instance.
        if (this.CheckTimer != null)
        {
          this.CheckTimer.Dispose();
        }
        Current = null;
      }

      internal void CheckDate(object state)
      {
        string message;
        bool lockTaken = false;
        object syncObject = null;
        try
        {
          // SyncRoot is shared by the checkers, so their record updates and enforcement never
          // interleave.
          Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
          // The stored date only moves forward. If the clock is set back a day, LastSeenDate keeps
          // the later date and nothing is saved, so rewinding the clock does not push expiry
          // further away.
          if (DateTime.Compare(DateTime.Now, this.State.LastSeenDate) >= 0)
          {
            this.State.LastSeenDate = DateTime.Now;
            SaveUsageRecord(ref this.State, this.HostType, true, null);
          }
          if (this.State.LastSeenDate >= this.Settings.ExpirationDate)
          {
            if (!this.Reported)
            {
              // Reported makes each instance add at most one to the counter, however many ticks
              // pass after expiry.
              this.Counter.Count++;
              this.Reported = true;
            }
            // With AllowOverride, action waits until Count reaches Limit; for example, Limit 2 and
            // Count 1 do nothing and the timer keeps ticking. Without AllowOverride, the first
            // count is enough.
            if ((this.Settings.AllowOverride && (this.Counter.Limit <= this.Counter.Count)) || (!this.Settings.AllowOverride && (this.Counter.Count > 0)))
            {
              try
              {
                // AllowPrint chooses ReadOnlyMode over Expired. Whichever event is raised is then
                // read back through GetCurrentEvent and sent on according to the licence mode.
                if ((this.Settings != null) && this.Settings.AllowPrint)
                {
                  Tracking.LicenseHost.GetInstance().RaiseEvent(LicenseCodes.LicenseEvent.ReadOnlyMode);
                }
                else
                {
                  Tracking.LicenseHost.GetInstance().RaiseEvent(LicenseCodes.LicenseEvent.Expired);
                }
                if (Tracking.LicenseHost.GetInstance().GetLicenseMode() == LicenseModes.LicenseMode.HDD)
                {
                  Tracking.LicenseHost.GetInstance().NotifyHost(Tracking.LicenseHost.GetInstance().GetCurrentEvent());
                }
                if (Tracking.LicenseHost.GetInstance().GetLicenseMode() == LicenseModes.LicenseMode.ExternalAssembly)
                {
                  Tracking.LicenseHost.GetInstance().NotifyAssembly(Tracking.LicenseHost.GetInstance().GetCurrentEvent());
                }
                // The timer is disposed before any message is shown, so no further ticks reach
                // this check.
                this.CheckTimer.Dispose();
                if (this.Settings.AllowDowngrade)
                {
                  // Settings.ServerPath serves as the message template. The date placeholders are
                  // filled with DateTime.ToString in the current culture.
                  message = this.Settings.ServerPath;
                  message = message.Replace(LicenseConstants.ExpirationDatePlaceholder, this.Settings.ExpirationDate.ToString());
                  message = message.Replace(LicenseConstants.CurrentDatePlaceholder, DateTime.Now.ToString());
                  if (this.Settings.ShowErrorDialog)
                  {
                    if (isEnabled)
                    {
                      // The restart timer first fires after activeIndex milliseconds and then
                      // every 30000 ms, calling OnRestartDue. This ends the process even while the
                      // message is still open.
                      TimerChecker.RestartTimer = new System.Threading.Timer(new TimerCallback(new TimerChecker().OnRestartDue), null, activeIndex, 30000);
                    }
                    try
                    {
                      EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                    }
                    catch
                    {
                    }
                  }
                  ShowMessage(message);
                }
                // Shutdown always runs once the threshold is met. Only with ShowErrorDialog is the
                // process then terminated with exit code 1; otherwise the method returns and the
                // process keeps running.
                Tracking.LicenseHost.Shutdown();
                if (this.Settings.ShowErrorDialog)
                {
                  try
                  {
                    TerminateProcess(GetCurrentProcess(), 1);
                  }
                  catch
                  {
                  }
                  return;
                }
              }
              catch
              {
              }
            }
          }
        }
        finally
        {
          if (lockTaken)
          {
            Monitor.Exit(syncObject);
          }
        }
      }
    }

    /// <summary>
    /// Enforces a budget of whole usage days, adding the days elapsed since the last recorded use
    /// and tripping once the total exceeds Settings.MaxDevices.
    /// </summary>
    private class SyncChecker
    {
      // Fields
      internal static LicenseKeyProvider.SyncChecker Current;
      internal System.Threading.Timer CheckTimer;
      private LicenseKeyProvider.LicenseSettings Settings;
      private LicenseKeyProvider.UsageRecord State;
      internal LicenseKeyProvider.LicenseStatus Counter;
      private bool Reported;
      private Type HostType;
      private byte[] FirstBlob;
      private byte[] SecondBlob;

      // Methods
      public SyncChecker(LicenseKeyProvider.LicenseSettings settings, LicenseKeyProvider.UsageRecord state, Type hostType, byte[] firstBlob, byte[] secondBlob)
      {
        this.FirstBlob = new byte[0];
        this.SecondBlob = new byte[0];
        this.Settings = settings;
        this.State = state;
        this.HostType = hostType;
        this.FirstBlob = firstBlob;
        this.SecondBlob = secondBlob;
      }

      public void Stop()
      {
        if (this.CheckTimer != null)
        {
          this.CheckTimer.Dispose();
        }
        Current = null;
      }

      internal void CheckUsageDays(object state)
      {
        int num;
        DateTime time;
        int num2;
        string message;
        bool lockTaken = false;
        object syncObject = null;
        try
        {
          Monitor.Enter(syncObject = SyncRoot, ref lockTaken);
          num = this.State.UsageDays;
          // The two values differ only when at least one whole day has passed in either direction,
          // so ticks within the same day change nothing.
          if (num != (this.State.UsageDays + Math.Abs(DateTime.Now.Subtract(this.State.LastUsageDate).Days)))
          {
            DateTime time2 = DateTime.Now;
            if (time2.CompareTo(this.State.LastUsageDate) > 0)
            {
              // Days are added only when the clock has moved forward. LastUsageDate is then reset
              // to now, so part-days are lost: 5 days stored and 1.9 days elapsed give 6. A clock
              // set back never lowers the total.
              this.State.UsageDays += Math.Abs(DateTime.Now.Subtract(this.State.LastUsageDate).Days);
            }
            time = DateTime.Now;
            this.State.LastUsageDate = time;
            Tracking.LicenseHost.GetInstance().SetUsageDays(this.State.UsageDays);
            SaveUsageRecord(ref this.State, this.HostType, true, null);
          }
          if (this.State.UsageDays > this.Settings.MaxDevices)
          {
            if (!this.Reported)
            {
              this.Counter.Count++;
              this.Reported = true;
            }
            if ((this.Settings.AllowOverride && (this.Counter.Limit <= this.Counter.Count)) || (!this.Settings.AllowOverride && (this.Counter.Count > 0)))
            {
              try
              {
                if ((this.Settings != null) && this.Settings.AllowPrint)
                {
                  Tracking.LicenseHost.GetInstance().RaiseEvent(LicenseCodes.LicenseEvent.ReadOnlyMode);
                }
                else
                {
                  Tracking.LicenseHost.GetInstance().RaiseEvent(LicenseCodes.LicenseEvent.Expired);
                }
                if (Tracking.LicenseHost.GetInstance().GetLicenseMode() == LicenseModes.LicenseMode.HDD)
                {
                  Tracking.LicenseHost.GetInstance().NotifyHost(Tracking.LicenseHost.GetInstance().GetCurrentEvent());
                }
                if (Tracking.LicenseHost.GetInstance().GetLicenseMode() == LicenseModes.LicenseMode.ExternalAssembly)
                {
                  Tracking.LicenseHost.GetInstance().NotifyAssembly(Tracking.LicenseHost.GetInstance().GetCurrentEvent());
                }
                this.CheckTimer.Dispose();
                if (this.Settings.ShowWarningsOnly)
                {
                  // Inside this branch UsageDays already exceeds MaxDevices, so the difference is
                  // negative and clamps to 0; for example, 31 used of 30 gives −1, which becomes
                  // 0.
                  num2 = this.Settings.MaxDevices - this.State.UsageDays;
                  if (num2 < 0)
                  {
                    num2 = 0;
                  }
                  // Settings.ServerHost serves as the template for the used, maximum and remaining
                  // day placeholders.
                  message = this.Settings.ServerHost;
                  message = message.Replace(LicenseConstants.UsedDaysPlaceholder, this.State.UsageDays.ToString());
                  message = message.Replace(LicenseConstants.MaxDaysPlaceholder, this.Settings.MaxDevices.ToString());
                  message = message.Replace(LicenseConstants.RemainingDaysPlaceholder, num2.ToString());
                  if (this.Settings.ShowErrorDialog)
                  {
                    if (isEnabled)
                    {
                      TimerChecker.RestartTimer = new System.Threading.Timer(new TimerCallback(new TimerChecker().OnRestartDue), null, activeIndex, 30000);
                    }
                    try
                    {
                      EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                    }
                    catch
                    {
                    }
                  }
                  ShowMessage(message);
                }
                // As in CheckDate, termination follows Shutdown only with ShowErrorDialog.
                // Exceptions are swallowed, and the finally block releases SyncRoot.
                Tracking.LicenseHost.Shutdown();
                if (this.Settings.ShowErrorDialog)
                {
                  try
                  {
                    TerminateProcess(GetCurrentProcess(), 1);
                  }
                  catch
                  {
                  }
                  return;
                }
              }
              catch
              {
              }
            }
          }
        }
        finally
        {
          if (lockTaken)
          {
            Monitor.Exit(syncObject);
          }
        }
      }
    }

    /// <summary>
    /// Acts on the first timer callback without checking any date itself, so the timer's due time
    /// alone decides when expiry applies.
    /// </summary>
    private class ExpirationChecker
    {
      // Fields
      internal static LicenseKeyProvider.ExpirationChecker Current;
      internal System.Threading.Timer CheckTimer;
      internal LicenseKeyProvider.LicenseStatus Counter;
      private bool Reported;
      private LicenseKeyProvider.LicenseSettings Settings;
      private Assembly CheckedAssembly;

      // Methods
      public ExpirationChecker(LicenseKeyProvider.LicenseSettings settings, Assembly checkedAssembly)
      {
        this.CheckedAssembly = checkedAssembly;
        this.Settings = settings;
      }

      public void Release()
      {
        if (this.CheckTimer != null)
        {
          this.CheckTimer.Dispose();
        }
        Current = null;
      }

      internal void CheckExpiry(object state)
      {
        try
        {
          // Disposing first makes this callback act once. A later tick that is already queued
          // still arrives, but Reported stops a second increment.
          this.CheckTimer.Dispose();
        }
        catch
        {
        }
        if (!this.Reported)
        {
          this.Counter.Count++;
          this.Reported = true;
        }
        try
        {
          // Applies the same threshold rule as the other checkers. The message is
          // Settings.ProductCode shown as it is, and only when AllowSync is set.
          if ((this.Settings.AllowOverride && (this.Counter.Limit <= this.Counter.Count)) || (!this.Settings.AllowOverride && (this.Counter.Count > 0)))
          {
            if ((this.Settings != null) && this.Settings.AllowPrint)
            {
              Tracking.LicenseHost.GetInstance().RaiseEvent(LicenseCodes.LicenseEvent.ReadOnlyMode);
            }
            else
            {
              Tracking.LicenseHost.GetInstance().RaiseEvent(LicenseCodes.LicenseEvent.Expired);
            }
            if (Tracking.LicenseHost.GetInstance().GetLicenseMode() == LicenseModes.LicenseMode.HDD)
            {
              Tracking.LicenseHost.GetInstance().NotifyHost(Tracking.LicenseHost.GetInstance().GetCurrentEvent());
            }
            if (Tracking.LicenseHost.GetInstance().GetLicenseMode() == LicenseModes.LicenseMode.ExternalAssembly)
            {
              Tracking.LicenseHost.GetInstance().NotifyAssembly(Tracking.LicenseHost.GetInstance().GetCurrentEvent());
            }
            if (this.Settings.AllowSync)
            {
              if (this.Settings.ShowErrorDialog)
              {
                if (isEnabled)
                {
                  TimerChecker.RestartTimer = new System.Threading.Timer(new TimerCallback(new TimerChecker().OnRestartDue), null, activeIndex, 30000);
                }
                try
                {
                  EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                }
                catch
                {
                }
              }
              string text = this.Settings.ProductCode;
              ShowMessage(text);
            }
            Tracking.LicenseHost.Shutdown();
            if (this.Settings.ShowErrorDialog)
            {
              try
              {
                TerminateProcess(GetCurrentProcess(), 1);
              }
              catch
              {
              }
            }
          }
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Holds the single restart timer that the checkers create when they show a message, so
    /// termination still happens after a delay.
    /// </summary>
    private class TimerChecker
    {
      // Fields
      internal static System.Threading.Timer RestartTimer;

      // Methods
      internal void OnRestartDue(object state)
      {
        // Disposes the timer that invoked this callback, then shuts the host down and terminates
        // with exit code 1, swallowing any error from the termination call.
        RestartTimer.Dispose();
        Tracking.LicenseHost.Shutdown();
        try
        {
          TerminateProcess(GetCurrentProcess(), 1);
        }
        catch
        {
        }
      }
    }

    private partial class PeriodicChecker
    {
      // Fields
      internal static LicenseKeyProvider.PeriodicChecker Current;
      /// <summary>
      /// Holds the same timer, settings, usage record, counter and report flag as the other
      /// checkers, with Current as the static slot that Stop clears.
      /// </summary>
      internal System.Threading.Timer CheckTimer;
      private LicenseKeyProvider.LicenseSettings Settings;
      private LicenseKeyProvider.UsageRecord State;
      internal LicenseKeyProvider.LicenseStatus Counter;
      private bool Reported;
      private Type HostType;
      private byte[] FirstBlob;
      private byte[] SecondBlob;

      // Methods
      public void Stop()
      {
        if (this.CheckTimer != null)
        {
          this.CheckTimer.Dispose();
        }
        Current = null;
      }

      public PeriodicChecker(LicenseKeyProvider.LicenseSettings settings, LicenseKeyProvider.UsageRecord state, Type hostType, byte[] firstBlob, byte[] secondBlob)
      {
        this.FirstBlob = new byte[0];
        this.SecondBlob = new byte[0];
        this.Settings = settings;
        this.State = state;
        this.HostType = hostType;
        this.FirstBlob = firstBlob;
        this.SecondBlob = secondBlob;
      }
    }

    /// <summary>
    /// Shared tally for the checkers: Count is the number of reported violations and Limit is the
    /// count needed to act when AllowOverride is set.
    /// </summary>
    private class LicenseStatus
    {
      // Fields
      internal int Limit;
      internal int Count;
    }
  }
}
