/*
 * Implements license activation and lookup for one partial class. It provides a 128-bit xorshift
 * number generator and a one-bit reader that hands out bits from a cached 32-bit word. It has two
 * activation paths, one with an encrypted response over ActivationClient and one over a WCF
 * net.tcp channel. Both send a request tagged with a random 8-byte client code and accept a reply
 * only if it echoes that code; they then start a periodic heartbeat timer. Failures set
 * activationReportType and, unless suppressed, go to one of two failure handlers, which may show a
 * message and end the process. Usage records are read from registry hives, files, drive folders
 * and a common data folder, and the record with the highest Timestamp is kept in shared static
 * fields.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net;
using System.Reflection;
using System.Management;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Licensing
{
    internal partial class LicenseKeyProvider : LicenseProvider
    {
        /// <summary>
        /// Runs one xorshift step: the state words move down one slot (B into A, C into B, D into
        /// C), and the new D mixes the old A (through t) with the old D. The new D is also the
        /// value returned.
        /// </summary>
        internal uint NextRandomUInt()
        {
            uint t = this.rngStateA ^ (this.rngStateA << 11);
            this.rngStateA = this.rngStateB; this.rngStateB = this.rngStateC; this.rngStateC = this.rngStateD;
            return this.rngStateD = this.rngStateD ^ (this.rngStateD >> 19) ^ (t ^ (t >> 8));
        }

        /// <summary>
        /// Runs the same xorshift step as NextRandomUInt, then clears bit 31 so the result lies in
        /// 0..Int32.MaxValue. For example, a new D of 0x80000005 returns 5. Calling either method
        /// advances the shared state, so the two methods draw from one stream.
        /// </summary>
        internal int NextRandomNonNegativeInt()
        {
            uint t = this.rngStateA ^ (this.rngStateA << 11);
            this.rngStateA = this.rngStateB; this.rngStateB = this.rngStateC; this.rngStateC = this.rngStateD;
            return (int)(Int32.MaxValue & (this.rngStateD = this.rngStateD ^ (this.rngStateD >> 19) ^ (t ^ (t >> 8))));
        }

        /// <summary>
        /// A random boolean value.
        /// </summary>
        internal bool NextRandomBit()
        {
            // Once the mask has reached 1, every bit of the cached word in rngStateE has been
            // used. A fresh word is drawn, and the mask restarts at bit 31, so one word supplies
            // 32 calls. The method returns true when the tested bit is 0.
            if (this.xorBitMask == 1)
            {
                uint t = this.rngStateA ^ (this.rngStateA << 11);
                this.rngStateA = this.rngStateB; this.rngStateB = this.rngStateC; this.rngStateC = this.rngStateD;
                this.rngStateE = this.rngStateD = this.rngStateD ^ (this.rngStateD >> 19) ^ (t ^ (t >> 8));
                this.xorBitMask = 0x80000000;
                return (rngStateE & xorBitMask) == 0;
            }
            // The mask is shifted before the test, so the calls after a refill test bits 30 down
            // to 0. When bit 0 is tested the mask equals 1, and the next call draws a new word.
            return (rngStateE & (this.xorBitMask >>= 1)) == 0;
        }

        #region Check Local Time Function

        /// <summary>
        /// Timer handler. It compares the current local time with CheckTime from the previous tick.
        /// The comparison uses the absolute difference, so a clock moved either way is measured the
        /// same way.
        /// </summary>
        private static void CheckClockRollback(object sender, System.Timers.ElapsedEventArgs e)
        {
            // File time counts 100-nanosecond ticks, so 1e7 is one second. The process ends with
            // exit code 1 when two ticks fall less than a second apart.
            if (Math.Abs(DateTime.Now.ToFileTimeUtc() - CheckTime.ToFileTimeUtc()) < 1e7)
            {
                TerminateProcess(GetCurrentProcess(), 1);
            }
            // Stores this tick's time so that the next tick compares against it.
            CheckTime = DateTime.Now;
        }

        #endregion

        /// <summary>
        /// Compares count bytes of d starting at start_pos1 with s starting at start_pos2. It
        /// returns false instead of throwing when either range runs past the end of its array. For
        /// example, d of length 8 and s of length 33 with positions 0 and 1 and count 8 compares
        /// d[0..7] with s[1..8].
        /// </summary>
        private static bool BytesMatchAt(byte[] d, byte[] s, int start_pos1, int start_pos2, int count)
        {
            if (start_pos1 + count > d.Length || start_pos2 + count > s.Length)
                return false;
            for (int i = 0; i < count; i++)
            {
                if (d[start_pos1 + i] != s[start_pos2 + i])
                    return false;
            }
            return true;
        }

        #region Error messages functions

        /// <summary>
        /// Handles failures that TryValidateLicense and TryActivateNetworkLicense report as
        /// FailedNetworkConnection. A message (SupportUrl) is shown only when AllowPreview is set.
        /// When ShowErrorDialog is also set, a restart timer may be started and the main window is
        /// disabled before the message appears.
        /// </summary>
        private static void HandleLicenseFailure(LicenseSettings value)
        {
            if (value.AllowPreview)
            {
                string errorMessage = value.SupportUrl;
                if (value.ShowErrorDialog)
                {
                    if (isEnabled)
                    {
                        // The timer first fires after activeIndex milliseconds and then repeats
                        // every 30000 ms (30 seconds). It is stored in a static field so that it
                        // stays referenced.
                        TimerChecker.RestartTimer = new Timer(new TimerCallback(new TimerChecker().OnRestartDue), null, activeIndex, 30000);
                    }
                    try
                    {
                        // EnableWindow(false) stops the main window from taking input while the
                        // message is up. Any exception is ignored, so a process without a main
                        // window still reaches the message.
                        EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false);
                    }
                    catch { }
                }
                ShowMessage(errorMessage);
            }
            // LicenseHost is shut down on every failure, whether or not a message was shown.
            Tracking.LicenseHost.Shutdown();
            if (value.ShowErrorDialog)
            {
                try
                {
                    // The process is ended only when ShowErrorDialog is set. Otherwise the method
                    // returns, and the caller still gets false from the activation method.
                    TerminateProcess(GetCurrentProcess(), 1);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Handles rejections (KeyRejected). It follows the same steps as HandleLicenseFailure but
        /// is gated by AllowSupport and shows WarningMessage.
        /// </summary>
        private static void HandleTrialFailure(LicenseSettings value)
        {
            if (value.AllowSupport)
            {
                string errorMessage = value.WarningMessage;
                if (value.ShowErrorDialog)
                {
                    if (isEnabled)
                    {
                        TimerChecker.RestartTimer = new Timer(new TimerCallback(new TimerChecker().OnRestartDue), null, activeIndex, 30000);
                    }
                    try
                    {
                        EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false);
                    }
                    catch { }
                }
                ShowMessage(errorMessage);
            }
            Tracking.LicenseHost.Shutdown();
            if (value.ShowErrorDialog)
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
        #endregion

        #region Activation

        /// <summary>
        /// Online activation over ActivationClient. The request layout is: byte 0 = 0, bytes 1..8 =
        /// random client code, byte 9 = host code length, bytes 10..13 = serial key length as
        /// Int32, then the host code, then the serial key. For example, a 6-byte host code and a
        /// 20-byte key give a 40-byte request, with the key starting at offset 20. Every failure
        /// returns false with activationReportType set.
        /// </summary>
        internal static bool TryValidateLicense(byte[] userRSAKeyPrivate, byte[] password, byte[] serialKey, LicenseSettings licVerifyData, LicenseSettings silentLicVerifyData, ref HostNotice.NoticeKind activationReportType, bool noErrorControl)
        {
            try
            {
                RandomNumberGenerator rnd = RandomNumberGenerator.Create();
                byte[] clientCode = new byte[8];
                rnd.GetBytes(clientCode);
                ulong uniqueClientCode = BitConverter.ToUInt64(clientCode, 0);
                // The host code is the UTF-16 form of the MAC-based value. A serial number
                // replaces it when one is present and differs from string table entry 230.
                byte[] hostCode = Encoding.Unicode.GetBytes(GetMACAddress(true, true, true, true, true, true, true));
                string serN = GetSerialNumber();

                if (serN != null && serN.Length > 0 && serN != Utilities.StringTable.GetString(230))
                    hostCode = Encoding.Unicode.GetBytes(serN);
                byte[] serialKeySize = BitConverter.GetBytes(serialKey.Length);
                byte[] request = new byte[14 + hostCode.Length + serialKey.Length];
                request[0] = 0;
                Array.Copy(clientCode, 0, request, 1, 8);
                // Convert.ToByte throws OverflowException if the host code exceeds 255 bytes (more
                // than 127 UTF-16 characters). The outer catch then reports
                // FailedNetworkConnection.
                request[9] = Convert.ToByte(hostCode.Length);
                Array.Copy(serialKeySize, 0, request, 10, 4);
                Array.Copy(hostCode, 0, request, 14, hostCode.Length);
                Array.Copy(serialKey, 0, request, 14 + hostCode.Length, serialKey.Length);

                byte[] response = null;
                // addr keeps the address that answered, and the RenewalChecker later uses it for
                // renewals.
                string addr = licVerifyData.MessageText;
                // A list separated by semicolons is tried in order. IndexOf must be greater than
                // 0, so an address string that starts with ';' is treated as a single address.
                if (licVerifyData.MessageText.IndexOf(";") > 0)
                {
                    string[] addrs = licVerifyData.MessageText.Split(';');
                    Exception lastEx = null;
                    foreach (string a in addrs)
                    {
                        try
                        {
                            string a1 = a.Trim();
                            ActivationClient client = new ActivationClient(a1);
                            response = client.Activate(request);
                            // The first non-empty response wins. Exceptions from earlier addresses
                            // are remembered but do not stop the loop.
                            if (response != null && response.Length > 0)
                            {
                                addr = a1;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            lastEx = ex;
                        }
                    }
                    // The last exception is rethrown only if no address gave a response. If every
                    // address returned empty without throwing, the code falls through to the
                    // empty-response branch.
                    if ((response == null || response.Length == 0) && lastEx != null)
                        throw lastEx;
                }
                else
                {
                    ActivationClient client = new ActivationClient(licVerifyData.MessageText);
                    response = client.Activate(request);
                }
                // A status byte of 1 means rejection. It is checked before decryption, so a
                // rejection can arrive unencrypted.
                if (response != null && response.Length > 0 && response[0] == 1)
                {
                    activationReportType = HostNotice.NoticeKind.KeyRejected;
                    if (!noErrorControl)
                        HandleTrialFailure(silentLicVerifyData);
                    return false;
                }
                if (response == null || response.Length == 0)
                {
                    activationReportType = HostNotice.NoticeKind.FailedNetworkConnection;
                    if (!noErrorControl)
                        HandleLicenseFailure(silentLicVerifyData);
                    return false;
                }

                byte[] response_data = new byte[0];
                // Decrypts the response in CBC mode, using userRSAKeyPrivate as the key and
                // password as the IV. If the padding is wrong, FlushFinalBlock throws
                // CryptographicException, and the outer catch reports FailedNetworkConnection.
                SymmetricAlgorithm rdm = Utilities.StringTable.CreateSymmetricAlgorithm();
                rdm.Mode = CipherMode.CBC;
                System.Security.Cryptography.ICryptoTransform dtor = rdm.CreateDecryptor(userRSAKeyPrivate, password);
                MemoryStream dts = new MemoryStream();
                CryptoStream cs = new CryptoStream(dts, dtor, CryptoStreamMode.Write);
                cs.Write(response, 0, response.Length);
                cs.FlushFinalBlock();
                response_data = dts.ToArray();
                dts.Close();
                cs.Close();

                // The decrypted bytes must pass VerifyResponseData on silentLicVerifyData before
                // any of them are parsed.
                if (!silentLicVerifyData.VerifyResponseData(response_data))
                {
                    activationReportType = HostNotice.NoticeKind.FailedNetworkConnection;
                    if (!noErrorControl)
                        HandleLicenseFailure(silentLicVerifyData);
                    return false;
                }

                // The response is an Int32 header length, then the header, then the data part,
                // which is everything left over. For example, a prefix of 10 in a 50-byte response
                // gives a 10-byte header and a 36-byte data part.
                MemoryStream ms = new MemoryStream(response_data);
                BinaryReader br = new BinaryReader(ms);
                ms.Position = 0;
                byte[] file_header = br.ReadBytes(br.ReadInt32());
                byte[] data_part = br.ReadBytes((int)(ms.Length - 4 - file_header.Length));
                br.Close();

                // In the data part, byte 0 = 0 means accepted, and bytes 1..8 must echo this
                // request's client code. After that come a 16-byte GUID at 9, a key type at 25 and
                // a renewal interval in seconds at 29, so at least 33 bytes are needed. A shorter
                // data part throws, and the throw is caught as a network failure.
                if (data_part.Length > 0 && data_part[0] == 0)
                {
                    if (BytesMatchAt(clientCode, data_part, 0, 1, 8))
                    {
                        byte[] guid_bytes = new byte[16];
                        Array.Copy(data_part, 9, guid_bytes, 0, 16);
                        Guid serialKeyId = new Guid(guid_bytes);
                        int serialKeyType = BitConverter.ToInt32(data_part, 25);
                        int renewInterval = BitConverter.ToInt32(data_part, 29);

                        // Only one RenewalChecker is current at a time, so the previous one's
                        // timer is stopped before it is replaced.
                        if (RenewalChecker.current != null)
                            RenewalChecker.current.StopTimer();

                        RenewalChecker.current = new RenewalChecker(uniqueClientCode, hostCode, serialKeyId, serialKeyType,
                            addr, renewInterval, silentLicVerifyData);
                        // The interval is in seconds. The first check fires after one full
                        // interval; for example, 300 gives 300000 ms for both the due time and the
                        // period.
                        RenewalChecker.current.timer = new Timer(new TimerCallback(RenewalChecker.current.CheckHeartbeat), null, renewInterval * 1000, renewInterval * 1000);
                        return true;
                    }
                    else
                    {
                        activationReportType = HostNotice.NoticeKind.FailedNetworkConnection;
                        if (!noErrorControl)
                            HandleLicenseFailure(silentLicVerifyData);
                        return false;
                    }
                }
                else
                {
                    activationReportType = HostNotice.NoticeKind.KeyRejected;
                    if (!noErrorControl)
                        HandleTrialFailure(silentLicVerifyData);
                    return false;
                }
            }
            catch (Exception)
            {
                activationReportType = HostNotice.NoticeKind.FailedNetworkConnection;
                if (!noErrorControl)
                    HandleLicenseFailure(silentLicVerifyData);
                return false;
            }
        }

        /// <summary>
        /// ProcessExit handler registered by TryActivateNetworkLicense. It pulses every registered
        /// session on exit, and any exception is swallowed so that process shutdown goes on.
        /// </summary>
        private static void OnProcessExit(object sender, EventArgs e)
        {
            try
            {
                ActiveLicenseRegistry.PulseAll(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Activation against a license server over net.tcp at AlternateMessage. The request layout
        /// is: byte 0 = 0, bytes 1..8 = client code, byte 9 = host code length, then the host code,
        /// then one byte for the machine name length, then the name in UTF-16. For example, a
        /// 6-byte host code and the name "PC1" (6 bytes) give 23 bytes, with the name length at 16.
        /// On success, msg receives the session's ServerPath.
        /// </summary>
        internal static bool TryActivateNetworkLicense(byte[] userRSAKeyPrivate, byte[] serialKey, LicenseSettings licVerifyData, LicenseSettings silentLicVerifyData,
            ref HostNotice.NoticeKind activationReportType, bool noErrorControl, bool resetSessions, out string msg, SecurityMode security_mode, NetworkCredential creds)
        {
            msg = "";
            try
            {
                // isPending makes sure the ProcessExit handler is attached only once, however many
                // times this method is called.
                if (!isPending)
                {
                    isPending = true;
                    AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
                }
                RandomNumberGenerator rnd = RandomNumberGenerator.Create();
                byte[] clientCode = new byte[8];
                rnd.GetBytes(clientCode);
                ulong uniqueClientCode = BitConverter.ToUInt64(clientCode, 0);
                byte[] hostCode = Encoding.Unicode.GetBytes(GetMACAddress(true, true, true, true, true, true, true));
                string serN = GetSerialNumber();

                if (serN != null && serN.Length > 0 && serN != Utilities.StringTable.GetString(230))
                    hostCode = Encoding.Unicode.GetBytes(serN);
                byte[] hostName = Encoding.Unicode.GetBytes(Environment.MachineName);
                byte[] request = new byte[11 + hostCode.Length + hostName.Length];
                request[0] = 0;
                Array.Copy(clientCode, 0, request, 1, 8);
                request[9] = Convert.ToByte(hostCode.Length);
                Array.Copy(hostCode, 0, request, 10, hostCode.Length);
                // Machine names longer than 127 characters overflow this length byte and throw,
                // and the outer catch reports FailedNetworkConnection.
                request[10 + hostCode.Length] = Convert.ToByte(hostName.Length);
                Array.Copy(hostName, 0, request, 11 + hostCode.Length, hostName.Length);

                // A malformed AlternateMessage makes the Uri constructor throw, and the outer
                // catch reports FailedNetworkConnection.
                EndpointAddress endpointAddress = new EndpointAddress(new Uri(licVerifyData.AlternateMessage), new AddressHeader[0]);
                NetTcpBinding tcpBinding = new NetTcpBinding(security_mode);
                tcpBinding.MaxConnections = 4500;
                var channelFactory = new ChannelFactory<ILicenseService>(tcpBinding, endpointAddress);
                // When creds is null, the channel factory keeps its default Windows client
                // credential.
                if (creds != null)
                {
                    channelFactory.Credentials.Windows.ClientCredential = creds;
                }
                ILicenseService ws_proxy = channelFactory.CreateChannel();
                byte[] response = ws_proxy.RequestSerialKey(request);

                if (response != null && response.Length > 0 && response[0] == 1)
                {
                    activationReportType = HostNotice.NoticeKind.KeyRejected;
                    if (!noErrorControl)
                        HandleTrialFailure(silentLicVerifyData);
                    return false;
                }
                if (response == null || response.Length == 0)
                {
                    activationReportType = HostNotice.NoticeKind.FailedNetworkConnection;
                    if (!noErrorControl)
                        HandleLicenseFailure(silentLicVerifyData);
                    return false;
                }
                // Unlike TryValidateLicense, this path does not decrypt the response. It has to
                // pass IsMasterServerResponse instead.
                byte[] response_data = response;

                if (LicenseSettings.IsMasterServerResponse(response_data))
                {
                    MemoryStream ms = new MemoryStream(response_data);
                    BinaryReader br = new BinaryReader(ms);
                    ms.Position = 0;
                    // Parses the same layout as TryValidateLicense: a length-prefixed header
                    // followed by a data part that carries status, the echoed client code, a GUID,
                    // the key type and the interval.
                    byte[] file_header = br.ReadBytes(br.ReadInt32());
                    byte[] data_part = br.ReadBytes((int)(ms.Length - 4 - file_header.Length));
                    br.Close();

                    if (data_part.Length > 0 && data_part[0] == 0)
                    {
                        if (BytesMatchAt(clientCode, data_part, 0, 1, 8))
                        {
                            byte[] guidBytes = new byte[16];
                            Array.Copy(data_part, 9, guidBytes, 0, 16);
                            Guid serialKeyId = new Guid(guidBytes);
                            int serialKeyType = BitConverter.ToInt32(data_part, 25);
                            int renewInterval = BitConverter.ToInt32(data_part, 29);

                            // With resetSessions, existing sessions are refreshed before the new
                            // one is registered.
                            if (resetSessions)
                                ActiveLicenseRegistry.RefreshAll();

                            ActiveLicenseRegistry instance = new ActiveLicenseRegistry(uniqueClientCode, hostCode, serialKeyId, serialKeyType,
                                    licVerifyData.AlternateMessage, renewInterval, silentLicVerifyData, ws_proxy, channelFactory);
                            instance.EndpointUrl = licVerifyData.AlternateMessage;
                            // The session gets a new binding with the same security mode and
                            // connection limit, so it can build its own channels later.
                            instance.TcpBinding = new NetTcpBinding(security_mode);
                            instance.TcpBinding.MaxConnections = 4500;
                            instance.Credential = creds;
                            // The session is stored under its ServerPath, and the same path is
                            // returned through msg.
                            ActiveLicenseRegistry.RegisterSession(instance.ServerPath, instance);
                            // The heartbeat runs every renewInterval seconds, with its first tick
                            // after one interval.
                            instance.HeartbeatTimer = new Timer(new TimerCallback(instance.SendHeartbeat), null, renewInterval * 1000, renewInterval * 1000);
                            msg = instance.ServerPath;
                            return true;
                        }
                        else
                        {
                            activationReportType = HostNotice.NoticeKind.FailedNetworkConnection;
                            if (!noErrorControl)
                                HandleLicenseFailure(silentLicVerifyData);
                            return false;
                        }
                    }
                    else
                    {
                        activationReportType = HostNotice.NoticeKind.KeyRejected;
                        if (!noErrorControl)
                            HandleTrialFailure(silentLicVerifyData);
                        return false;
                    }
                }
                else
                {
                    activationReportType = HostNotice.NoticeKind.FailedNetworkConnection;
                    if (!noErrorControl)
                        HandleLicenseFailure(silentLicVerifyData);
                    return false;
                }
            }
            catch (Exception)
            {
                activationReportType = HostNotice.NoticeKind.FailedNetworkConnection;
                if (!noErrorControl)
                    HandleLicenseFailure(silentLicVerifyData);
                return false;
            }
        }

        #endregion

        #region Read All Key Sources and select the newest

        /// <summary>
        /// Background-worker entry point. It always forces a reload.
        /// </summary>
        private static void OnBackgroundWork(object sender, DoWorkEventArgs e)
        {
            LoadLicenseState(true);
        }

        /// <summary>
        /// Loads the newest stored usage record into the cached fields. Without forceReload it runs
        /// only once, because isStateLoaded is set before the work begins. With forceReload,
        /// keyLoaded is never set from the record, so the hardware values are always recomputed and
        /// saved.
        /// </summary>
        internal static void LoadLicenseState(bool forceReload)
        {
            if (isStateLoaded == false || forceReload)
            {
                isStateLoaded = true;
                string licenseCode = "";
                bool keyLoaded = false;
                UsageRecord record = null;
                try
                {
                    licenseCode = BuildLicenseCode(false);
                    ReadLicenseFromRegistry(ref record, null, licenseCode);
                    // Each reader replaces record only with a newer Timestamp. After the three
                    // calls, record holds the newest record found in the registry, the files and
                    // drives, and the data folder.
                    ReadLicenseFromFiles(ref record, Type.GetTypeFromHandle(Resources.ResourceTokens.ResolveTypeHandle(33554599)), licenseCode);
                    ReadLicenseFromDataFolder(ref record, null, licenseCode);

                    if (!forceReload && record != null && record.IdAndHashStr != null && record.IdAndHashStr.Length > 0)
                    {
                        // IdAndHashStr must split into at least three parts. Fewer parts throw
                        // IndexOutOfRangeException, the catch below swallows it, and keyLoaded
                        // stays false.
                        string[] data = record.IdAndHashStr.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                        cachedPath = data[0].Trim();
                        cachedName = data[1].Trim();
                        cachedTag = data[2].Trim();
                        cachedOwner = Encoding.Unicode.GetString(Convert.FromBase64String(record.SerialKey));
                        keyLoaded = true;
                    }
                }
                catch
                {
                }
                // When GetCheckValue returns ExpectedCheckValue, any loaded record is discarded
                // and the values are rebuilt.
                if (GetCheckValue() == ExpectedCheckValue)
                    keyLoaded = false;
                if (keyLoaded == false)
                {
                    cachedPath = GetMachineCode(true, true, true, true, true, true, false);
                    cachedName = GetLocalIPAddress(true, true, true, true, true, true, false);
                    cachedTag = GetMACAddress(true, true, true, true, true, true, false);
                    // Fallback order is board serial, then processor ID, then disk serial. If all
                    // three are empty, cachedOwner keeps its previous value.
                    if (cachedBoardSerial != null && cachedBoardSerial.Length > 0)
                        cachedOwner = cachedBoardSerial;
                    else if (cachedProcessorId != null && cachedProcessorId.Length > 0)
                        cachedOwner = cachedProcessorId;
                    else if (cachedDiskSerial != null && cachedDiskSerial.Length > 0)
                        cachedOwner = cachedDiskSerial;
                    if (record == null)
                        record = new UsageRecord();
                    // The three hardware values are joined with string table entry 290, and the
                    // owner is stored as Base64 of UTF-16 so the reader above can decode it.
                    record.IdAndHashStr = cachedPath + Utilities.StringTable.GetString(290) + cachedName + Utilities.StringTable.GetString(290) + cachedTag;
                    record.SerialKey = Convert.ToBase64String(Encoding.Unicode.GetBytes(cachedOwner));
                    SaveUsageRecord(ref record, Type.GetTypeFromHandle(Resources.ResourceTokens.ResolveTypeHandle(33554599)), false, licenseCode);
                }
                // lockTaken ensures Monitor.Exit runs only if Monitor.Enter actually took the
                // lock.
                bool lockTaken = false;

                try
                {
                    Monitor.Enter(gate, ref lockTaken);
                    if (!forceReload)
                    {
                        // The 500 ms refresh timer and the shutdown hook are set up at most once,
                        // and only after a non-forced load that found a record.
                        if (keyLoaded == true && isRefreshTimerStarted == false)
                        {
                            isRefreshTimerStarted = true;
                            LicenseTimerGuard.refreshTimer = new Timer(new TimerCallback(LicenseTimerGuard.OnTimerTick), null, 500, 500);
                            Tracking.LicenseHost.SystemShutdown += new Tracking.LicenseHost.OnSystemShutdownEventHandler(DetachPeriodicCheck);
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(gate);
                }
            }
        }

        /// <summary>
        /// Shutdown handler that runs its body once, guarded by isLoaded, and unsubscribes itself.
        /// Removing with a new delegate works because delegates to the same static method compare
        /// equal.
        /// </summary>
        private static void DetachPeriodicCheck()
        {
            if (!isLoaded)
            {
                isLoaded = true;
                try
                {
                    Tracking.LicenseHost.SystemShutdown -= new Tracking.LicenseHost.OnSystemShutdownEventHandler(DetachPeriodicCheck);
                }
                catch
                {
                }
            }
        }
        #endregion

        /// <summary>
        /// Compares CustomerName with a 29-character hardware value made of six 4-character
        /// segments at offsets 0, 5, 10, 15, 20 and 25. Each segmentNMatch flag records equality
        /// whether or not that segment is enabled. mismatchCount counts only the segments whose
        /// setting flag is on: 0 IsEvaluation, 1 EnableLogging, 2 AllowRemote, 3 RequireActivation,
        /// 4 ShowWarning, 5 IsExpired. CustomerName needs at least 29 characters, or Substring
        /// throws to the caller.
        /// </summary>
        internal static bool CountMatchingSegments(int matching_percent, LicenseSettings LicVerifyDataValue, ref bool segment1Match, ref bool segment2Match,
            ref bool segment3Match, ref bool segment4Match, ref bool segment0Match, ref bool segment5Match)
        {
            segment1Match = false;
            segment2Match = false;
            segment3Match = false;
            segment4Match = false;
            segment0Match = false;
            segment5Match = false;
            string ContextValue = GetMACAddress(LicVerifyDataValue.EnableLogging, LicVerifyDataValue.AllowRemote, LicVerifyDataValue.RequireActivation,
                LicVerifyDataValue.ShowWarning, LicVerifyDataValue.IsEvaluation, LicVerifyDataValue.IsExpired, true);
            // A MAC-based value of any length other than 29 returns false at once.
            if (ContextValue.Length == 29)
            {
                int mismatchCount = 0;

                if (LicVerifyDataValue.IsEvaluation && LicVerifyDataValue.CustomerName.Substring(0, 4) != ContextValue.Substring(0, 4))
                    mismatchCount++;
                if (LicVerifyDataValue.CustomerName.Substring(0, 4) == ContextValue.Substring(0, 4))
                    segment0Match = true;

                if (LicVerifyDataValue.EnableLogging && LicVerifyDataValue.CustomerName.Substring(5, 4) != ContextValue.Substring(5, 4))
                    mismatchCount++;
                if (LicVerifyDataValue.CustomerName.Substring(5, 4) == ContextValue.Substring(5, 4))
                    segment1Match = true;

                // Segment 2 also counts as matching when MacAddressExists accepts the licensed
                // segment. This alternate check applies only in this first pass.
                if (LicVerifyDataValue.AllowRemote && LicVerifyDataValue.CustomerName.Substring(10, 4) != ContextValue.Substring(10, 4)
                    && !MacAddressExists(LicVerifyDataValue.CustomerName.Substring(10, 4)))
                    mismatchCount++;
                if (LicVerifyDataValue.CustomerName.Substring(10, 4) == ContextValue.Substring(10, 4))
                    segment2Match = true;
                else if (MacAddressExists(LicVerifyDataValue.CustomerName.Substring(10, 4)))
                    segment2Match = true;

                if (LicVerifyDataValue.RequireActivation && LicVerifyDataValue.CustomerName.Substring(15, 4) != ContextValue.Substring(15, 4))
                    mismatchCount++;
                if (LicVerifyDataValue.CustomerName.Substring(15, 4) == ContextValue.Substring(15, 4))
                    segment3Match = true;

                // Segment 4 likewise counts as matching when IsIPAddressOnBlacklist returns true
                // for the licensed segment, and again only in this first pass.
                if (LicVerifyDataValue.ShowWarning && LicVerifyDataValue.CustomerName.Substring(20, 4) != ContextValue.Substring(20, 4)
                    && !IsIPAddressOnBlacklist(LicVerifyDataValue.CustomerName.Substring(20, 4)))
                    mismatchCount++;
                if (LicVerifyDataValue.CustomerName.Substring(20, 4) == ContextValue.Substring(20, 4))
                    segment4Match = true;
                else if (IsIPAddressOnBlacklist(LicVerifyDataValue.CustomerName.Substring(20, 4)))
                    segment4Match = true;

                if (LicVerifyDataValue.IsExpired && LicVerifyDataValue.CustomerName.Substring(25, 4) != ContextValue.Substring(25, 4))
                    mismatchCount++;
                if (LicVerifyDataValue.CustomerName.Substring(25, 4) == ContextValue.Substring(25, 4))
                    segment5Match = true;

                // Too many mismatches for GracePeriodDays lead to a retry with the IP-based value.
                // If that value is not 29 characters long, the earlier count stays.
                if (LicVerifyDataValue.GracePeriodDays - mismatchCount < 0)
                {
                    ContextValue = GetLocalIPAddress(LicVerifyDataValue.EnableLogging, LicVerifyDataValue.AllowRemote, LicVerifyDataValue.RequireActivation,
                        LicVerifyDataValue.ShowWarning, LicVerifyDataValue.IsEvaluation, LicVerifyDataValue.IsExpired, true);
                    if (ContextValue.Length == 29)
                    {
                        mismatchCount = 0;
                        if (LicVerifyDataValue.IsEvaluation && LicVerifyDataValue.CustomerName.Substring(0, 4) != ContextValue.Substring(0, 4))
                            mismatchCount++;
                        if (LicVerifyDataValue.EnableLogging && LicVerifyDataValue.CustomerName.Substring(5, 4) != ContextValue.Substring(5, 4))
                            mismatchCount++;
                        if (LicVerifyDataValue.AllowRemote && LicVerifyDataValue.CustomerName.Substring(10, 4) != ContextValue.Substring(10, 4))
                            mismatchCount++;
                        if (LicVerifyDataValue.RequireActivation && LicVerifyDataValue.CustomerName.Substring(15, 4) != ContextValue.Substring(15, 4))
                            mismatchCount++;
                        if (LicVerifyDataValue.ShowWarning && LicVerifyDataValue.CustomerName.Substring(20, 4) != ContextValue.Substring(20, 4))
                            mismatchCount++;
                        if (LicVerifyDataValue.IsExpired && LicVerifyDataValue.CustomerName.Substring(25, 4) != ContextValue.Substring(25, 4))
                            mismatchCount++;
                    }

                    // The next fallback recounts against the machine code, with the same rule for
                    // the count when the value has the wrong length.
                    if (LicVerifyDataValue.GracePeriodDays - mismatchCount < 0)
                    {
                        ContextValue = GetMachineCode(LicVerifyDataValue.EnableLogging, LicVerifyDataValue.AllowRemote, LicVerifyDataValue.RequireActivation,
                            LicVerifyDataValue.ShowWarning, LicVerifyDataValue.IsEvaluation, LicVerifyDataValue.IsExpired, true);
                        if (ContextValue.Length == 29)
                        {
                            mismatchCount = 0;
                            if (LicVerifyDataValue.IsEvaluation && LicVerifyDataValue.CustomerName.Substring(0, 4) != ContextValue.Substring(0, 4))
                                mismatchCount++;
                            if (LicVerifyDataValue.EnableLogging && LicVerifyDataValue.CustomerName.Substring(5, 4) != ContextValue.Substring(5, 4))
                                mismatchCount++;
                            if (LicVerifyDataValue.AllowRemote && LicVerifyDataValue.CustomerName.Substring(10, 4) != ContextValue.Substring(10, 4))
                                mismatchCount++;
                            if (LicVerifyDataValue.RequireActivation && LicVerifyDataValue.CustomerName.Substring(15, 4) != ContextValue.Substring(15, 4))
                                mismatchCount++;
                            if (LicVerifyDataValue.ShowWarning && LicVerifyDataValue.CustomerName.Substring(20, 4) != ContextValue.Substring(20, 4))
                                mismatchCount++;
                            if (LicVerifyDataValue.IsExpired && LicVerifyDataValue.CustomerName.Substring(25, 4) != ContextValue.Substring(25, 4))
                                mismatchCount++;
                        }

                        // The last fallback is an exact match of CustomerName with the serial
                        // number, other than string table entry 230, which clears all mismatches.
                        if (LicVerifyDataValue.GracePeriodDays - mismatchCount < 0)
                        {
                            ContextValue = GetSerialNumber();
                            if ((LicVerifyDataValue.CustomerName == ContextValue) && (ContextValue != Utilities.StringTable.GetString(230)))
                            {
                                mismatchCount = 0;
                            }
                        }
                    }
                }

                // Key is not matching if more then specified number of mismatch
                if (matching_percent - mismatchCount < 0)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads CurrentCode first (if asked) and then LastCode. When two records have the same
        /// Timestamp, the one read first is kept.
        /// </summary>
        internal static void ReadUserLicense(ref UsageRecord record, string registryPath, bool includeCurrent)
        {
            if (includeCurrent)
                ReadLicenseFromRegistry(ref record, registryPath, CurrentCode);
            ReadLicenseFromRegistry(ref record, registryPath, LastCode);
        }

        /// <summary>
        /// Searches four hives in order: CurrentUser, ClassesRoot, Users, LocalMachine. With no
        /// registryPath, the primary constant path is tried first and then the alternate path. Each
        /// record found replaces record only if its Timestamp is strictly greater, so on a tie the
        /// earlier hive wins. An exception in one hive skips only that hive.
        /// </summary>
        internal static void ReadLicenseFromRegistry(ref UsageRecord record, string registryPath, string keyName)
        {
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    string location_subpath1 = LicenseConstants.RegistryPath;
                    string location_subpath2 = LicenseConstants.RegistryAltPath;
                    string path = keyName + Utilities.StringTable.GetString(290);

                    Microsoft.Win32.RegistryKey hive = null;
                    switch (i)
                    {
                        case 0:
                            hive = Microsoft.Win32.Registry.CurrentUser;
                            break;
                        case 1:
                            hive = Microsoft.Win32.Registry.ClassesRoot;
                            break;
                        case 2:
                            hive = Microsoft.Win32.Registry.Users;
                            break;
                        case 3:
                            hive = Microsoft.Win32.Registry.LocalMachine;
                            break;
                        default:
                            hive = Microsoft.Win32.Registry.CurrentUser;
                            break;
                    }
                    Microsoft.Win32.RegistryKey key = null;

                    if (registryPath == null)
                    {
                        key = hive.OpenSubKey(location_subpath1 + path, false);
                        if (key == null)
                        {
                            key = hive.OpenSubKey(location_subpath2 + path, false);
                        }
                    }
                    else
                        key = hive.OpenSubKey(registryPath + path, false);

                    if (key != null)
                    {
                        UsageRecord loaded = new UsageRecord();
                        // The value named by string table entry 296 is decoded with the shared
                        // KeyTableA and KeyBuffer.
                        loaded.FromBase64String((string)key.GetValue(Utilities.StringTable.GetString(296)), KeyTableA, KeyBuffer);
                        // When record is null, the loaded record is taken, and the comparison
                        // below then compares it with itself, so nothing changes.
                        if (record == null)
                            record = loaded;

                        if (loaded.Timestamp > record.Timestamp)
                            record = loaded;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Looks first for the file beside the assembly that holds type, then in the Personal
        /// folder, and then in the root of each ready drive. The name defaults to LastCode when
        /// fileName is null or empty.
        /// </summary>
        internal static void ReadLicenseFromFiles(ref UsageRecord record, Type type, string fileName)
        {
            string licenseName = LastCode;

            if (fileName != null && fileName.Length > 0)
                licenseName = fileName;

            try
            {
                if (Utilities.StringTable.GetLocation(type.Assembly).ToString().Length > 0 && File.Exists(Utilities.StringTable.GetLocation(type.Assembly).ToString()))
                {
                    UsageRecord loaded = new UsageRecord();
                    string value = SafeReadFile(Path.GetDirectoryName(Utilities.StringTable.GetLocation(type.Assembly).ToString()), licenseName);
                    if (value != null && value.Length > 0)
                    {
                        loaded.FromBase64String(value, KeyTableA, KeyBuffer);
                        if (record == null)
                            record = loaded;

                        if (loaded.Timestamp > record.Timestamp)
                            record = loaded;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Takes the first UTF-8 byte of the name. Values above 26 keep only their low four
                // bits, and then 64 is added. For example, 'L' (76) gives 12 and then 76, and 'a'
                // (97) gives 1 and then 65. An empty name throws here, and the whole drive search
                // is skipped.
                int hashCode = System.Text.Encoding.UTF8.GetBytes(licenseName)[0];
                hashCode &= 255;
                if (hashCode > 26)
                    hashCode &= 15;
                hashCode += 64;

                ReadLicenseFromDrive(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    licenseName, hashCode, ref record);

                List<DriveInfo> drives = GetReadyDrives();
                foreach (DriveInfo drive in drives)
                {
                    try
                    {
                        ReadLicenseFromDrive(drive.Name, licenseName, hashCode, ref record);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The drive list is built on the first call and returned unchanged on every later call, so
        /// drives added afterwards are not seen.
        /// </summary>
        internal static List<DriveInfo> GetReadyDrives()
        {
            if (isDetected)
                return driveList;
            else
            {
                isDetected = true;
                DriveInfo[] drivesInfo = DriveInfo.GetDrives();
                foreach (DriveInfo diskInfo in drivesInfo)
                {
                    try
                    {
                        if (IsDriveReady(diskInfo))
                        {
                            driveList.Add(diskInfo);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return driveList;
        }

        /// <summary>
        /// Takes an object so it can run as a Task. It requires a ready drive whose format equals
        /// string table entry 302 and whose uppercased type name equals entry 314.
        /// </summary>
        internal static bool IsFixedNtfsDrive(object parameters)
        {
            DriveInfo drvInf = (DriveInfo)parameters;
            if (drvInf.IsReady && drvInf.DriveFormat == Utilities.StringTable.GetString(302) && drvInf.DriveType.ToString().ToUpper() == (Utilities.StringTable.GetString(314)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Waits at most 100 ms for the drive check, and a drive that has not answered by then
        /// counts as not ready. If the check faulted, reading Result throws, and GetReadyDrives
        /// catches that.
        /// </summary>
        internal static bool IsDriveReady(DriveInfo DiskInfo)
        {
            Task<bool> t = Task<bool>.Factory.StartNew(IsFixedNtfsDrive, DiskInfo);
            t.Wait(100);
            return t.IsCompleted && t.Result == true;
        }

        /// <summary>
        /// Tries up to 26 letters, starting one past firstLetterCode and wrapping from 'Z' (90) to
        /// 'A' (65). For example, 76 tries 'M' through 'Z' and then 'A' through 'L'. Each letter
        /// plus string table entry 328 forms a directory search pattern under path.
        /// </summary>
        private static void ReadLicenseFromDrive(string path, string fileName, int firstLetterCode, ref UsageRecord record)
        {
            try
            {
                byte driveLetterCodeCounter = (byte)firstLetterCode;
                for (int i = 0; i < 26; i++)
                {
                    driveLetterCodeCounter += 1;
                    if (driveLetterCodeCounter > 90)
                    {
                        driveLetterCodeCounter = 65;
                    }

                    string[] potentialFolders = Directory.GetDirectories(path, Encoding.ASCII.GetString(new byte[] { driveLetterCodeCounter }) + Utilities.StringTable.GetString(328));
                    if (potentialFolders != null && potentialFolders.Length > 0)
                    {
                        try
                        {
                            UsageRecord loaded = new UsageRecord();
                            string value = SafeReadFile(potentialFolders[0], fileName);
                            if (value != null && value.Length > 0)
                            {
                                loaded.FromBase64String(value, KeyTableA, KeyBuffer);
                                if (record == null)
                                    record = loaded;
                                if (loaded.Timestamp > record.Timestamp)
                                    record = loaded;
                            }
                            // The first letter that matches any directory ends the search, whether
                            // its file was read, was empty or failed to decode.
                            break;
                        }
                        catch
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads LastCode first and then CurrentCode, the reverse of ReadUserLicense, so on equal
        /// Timestamps the LastCode record is kept here.
        /// </summary>
        internal static void LoadLicenseFiles(ref UsageRecord record, string folder, bool includeCurrent)
        {
            ReadLicenseFromDataFolder(ref record, folder, LastCode);
            if (includeCurrent)
                ReadLicenseFromDataFolder(ref record, folder, CurrentCode);
        }

        internal static void ReadLicenseFromDataFolder(ref UsageRecord record, string folder, string fileName)
        {
            try
            {
                string path = LicenseConstants.DataFolderPath;
                if (folder != null)
                    path = folder;

                // The full path is CommonApplicationData, then the folder, then the file name,
                // joined with no separator added. The folder value must therefore carry its own
                // separators.
                if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + path + fileName))
                {
                    UsageRecord loaded = new UsageRecord();
                    // The file bytes are read as UTF-16 text before the Base64 record is decoded.
                    loaded.FromBase64String(Encoding.Unicode.GetString(ReadFileBytes(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + path + fileName)), KeyTableA, KeyBuffer);

                    if (record == null)
                        record = loaded;

                    if (loaded.Timestamp > record.Timestamp)
                        record = loaded;
                }
            }
            catch
            {
            }
        }
    }
}
