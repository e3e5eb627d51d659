using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
namespace Licensing
{
	internal partial class LicenseKeyProvider : LicenseProvider
	{
		internal class RenewalChecker
		{
			internal static RenewalChecker current;
			internal Timer timer;
			private ulong licenseId;
			private byte[] payload;
			private int intervalSeconds;
			private string serverUrl;
			private DateTime lastHeartbeat;
			private Guid sessionId;
			private int gracePeriod;
			private LicenseSettings settings;
			internal static void HandleLicenseFailure(LicenseSettings licenseSettings)
			{
				if (licenseSettings.ShowMessageOnFailure)
				{
					string text = licenseSettings.FailureMessage;
					if (licenseSettings.ShowErrorDialog)
					{
						if (isEnabled)
						{
							TimerChecker.RestartTimer = new Timer(new TimerChecker().OnRestartDue, null, activeIndex, 30000);
						}
						try
						{
							EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
						}
						catch
						{
						}
					}
					ShowMessage(text);
				}
				Tracking.LicenseHost.Shutdown();
				if (licenseSettings.ShowErrorDialog)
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
			public RenewalChecker(ulong id, byte[] data, Guid session, int interval, string url, int grace, LicenseSettings licenseSettings)
			{
				licenseId = id;
				payload = data;
				sessionId = session;
				intervalSeconds = interval;
				serverUrl = url;
				gracePeriod = grace;
				settings = licenseSettings;
				lastHeartbeat = DateTime.Now;
			}
			public void StopTimer()
			{
				if (timer != null)
				{
					try
					{
						timer.Change(-1, -1);
						timer.Dispose();
						timer = null;
					}
					catch
					{
					}
				}
				current = null;
			}
			internal void SendHeartbeat()
			{
				try
				{
					byte[] value = BitConverter.GetBytes(licenseId);
					RandomNumberGenerator random = RandomNumberGenerator.Create();
					byte[] array = new byte[8];
					random.GetBytes(array);
					byte[] array2 = new byte[33 + payload.Length];
					array2[0] = 2;
					Array.Copy(value, 0, array2, 1, 8);
					Array.Copy(array, 0, array2, 9, 8);
					Array.Copy(sessionId.ToByteArray(), 0, array2, 17, 16);
					Array.Copy(payload, 0, array2, 33, payload.Length);
					ActivationClient client = new ActivationClient(serverUrl);
					byte[] array3 = client.Activate(array2);
					if (array3 != null && array3.Length >= 8)
					{
						byte[] array4 = new byte[0];
						SymmetricAlgorithm symmetricAlgorithm = Utilities.StringTable.CreateSymmetricAlgorithm();
						symmetricAlgorithm.Mode = CipherMode.CBC;
						ICryptoTransform transform = symmetricAlgorithm.CreateDecryptor(KeyTableA, KeyBuffer);
						MemoryStream memoryStream = new MemoryStream();
						CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
						cryptoStream.Write(array3, 0, array3.Length);
						cryptoStream.FlushFinalBlock();
						array4 = memoryStream.ToArray();
						memoryStream.Close();
						cryptoStream.Close();
						if (array4 != null && array4.Length == 8 && BytesMatchAt(array4, array, 0, 0, 8))
						{
							lastHeartbeat = DateTime.Now;
						}
					}
				}
				catch
				{
				}
			}
			internal void CheckHeartbeat(object state)
			{
				if ((DateTime.Now - lastHeartbeat).TotalSeconds > intervalSeconds)
				{
					if (Tracking.LicenseHost.GetInstance().IsDeferred)
					{
						Tracking.LicenseHost.GetInstance().PendingEvent = LicenseCodes.LicenseEvent.HeartbeatTimeout;
					}
					else
					{
						if (Tracking.LicenseHost.GetInstance().GetLicenseMode() == LicenseModes.LicenseMode.HDD)
						{
							Tracking.LicenseHost.GetInstance().NotifyHost(LicenseCodes.LicenseEvent.HeartbeatTimeout);
						}
						if (Tracking.LicenseHost.GetInstance().GetLicenseMode() == LicenseModes.LicenseMode.ExternalAssembly)
						{
							Tracking.LicenseHost.GetInstance().NotifyAssembly(LicenseCodes.LicenseEvent.HeartbeatTimeout);
						}
					}
					StopTimer();
					Tracking.LicenseHost.Release();
					HandleLicenseFailure(settings);
				}
				else
				{
					try
					{
						byte[] value = BitConverter.GetBytes(licenseId);
						RandomNumberGenerator random = RandomNumberGenerator.Create();
						byte[] array = new byte[8];
						random.GetBytes(array);
						byte[] array2 = new byte[33 + payload.Length];
						array2[0] = 1;
						Array.Copy(value, 0, array2, 1, 8);
						Array.Copy(array, 0, array2, 9, 8);
						Array.Copy(sessionId.ToByteArray(), 0, array2, 17, 16);
						Array.Copy(payload, 0, array2, 33, payload.Length);
						ActivationClient client = new ActivationClient(serverUrl);
						byte[] array3 = client.Activate(array2);
						if (array3 != null && array3.Length >= 8)
						{
							byte[] array4 = new byte[0];
							SymmetricAlgorithm symmetricAlgorithm = Utilities.StringTable.CreateSymmetricAlgorithm();
							symmetricAlgorithm.Mode = CipherMode.CBC;
							ICryptoTransform transform = symmetricAlgorithm.CreateDecryptor(KeyTableA, KeyBuffer);
							MemoryStream memoryStream = new MemoryStream();
							CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
							cryptoStream.Write(array3, 0, array3.Length);
							cryptoStream.FlushFinalBlock();
							array4 = memoryStream.ToArray();
							memoryStream.Close();
							cryptoStream.Close();
							if (array4 != null && array4.Length == 8 && BytesMatchAt(array4, array, 0, 0, 8))
							{
								lastHeartbeat = DateTime.Now;
							}
						}
					}
					catch
					{
					}
				}
			}
		}

		internal partial class ActiveLicenseRegistry
		{
			private static Dictionary<string, ActiveLicenseRegistry> Sessions;
			internal Timer HeartbeatTimer;
			private ulong ProductId;
			private byte[] ExtraData;
			private int GraceSeconds;
			private string Label;
			private DateTime LastVerified;
			private Guid SessionId;
			private int CheckInterval;
			private ILicenseService Channel;
			private LicenseSettings Policy;
			private ChannelFactory<ILicenseService> ChannelSource;
			internal NetTcpBinding TcpBinding;
			internal NetworkCredential Credential;
			internal string EndpointUrl;
			internal string ServerPath;
			private bool IsConnecting;
			private static void HandleFailure(LicenseSettings feature)
			{
				RenewalChecker.HandleLicenseFailure(feature);
			}

			internal static void RefreshAll()
			{
				lock (Sessions)
				{
					foreach (KeyValuePair<string, ActiveLicenseRegistry> item in Sessions)
					{
						item.Value.StopHeartbeat();
					}
				}
			}
		}
		internal partial class LicenseSettings
		{
			private static Dictionary<string, int> keyIndexes;
			internal bool ParseLicenseData(byte[] data)
			{
				bool result;
				try
				{
					MemoryStream input = new MemoryStream(data);
					BinaryReader binaryReader = new BinaryReader(input);
					input.Position = 0L;
					int count = binaryReader.ReadInt32();
					byte[] buffer = binaryReader.ReadBytes(count);
					byte[] array = binaryReader.ReadBytes((int)(input.Length - 4 - buffer.Length));
					binaryReader.Close();
					string @string = Encoding.Unicode.GetString(array, 0, array.Length);
					Entries.Clear();
					Attributes.Clear();
					char[] separator = new char[1]
					{
						'|'
					};
					string[] array2 = @string.Split(separator);
					bool flag = false;
					for (int i = 0; i < array2.Length / 2; i++)
					{
						string text;
						if ((text = array2[i * 2]) != null)
						{
							if (keyIndexes == null)
							{
								Dictionary<string, int> dictionary = new Dictionary<string, int>(72);
								dictionary.Add(Utilities.StringTable.GetString(6682), 0);
								dictionary.Add(Utilities.StringTable.GetString(6726), 1);
								dictionary.Add(Utilities.StringTable.GetString(6760), 2);
								dictionary.Add(Utilities.StringTable.GetString(6802), 3);
								dictionary.Add(Utilities.StringTable.GetString(6830), 4);
								dictionary.Add(Utilities.StringTable.GetString(6850), 5);
								dictionary.Add(Utilities.StringTable.GetString(6872), 6);
								dictionary.Add(Utilities.StringTable.GetString(6894), 7);
								dictionary.Add(Utilities.StringTable.GetString(6920), 8);
								dictionary.Add(Utilities.StringTable.GetString(6948), 9);
								dictionary.Add(Utilities.StringTable.GetString(6958), 10);
								dictionary.Add(Utilities.StringTable.GetString(6968), 11);
								dictionary.Add(Utilities.StringTable.GetString(6980), 12);
								dictionary.Add(Utilities.StringTable.GetString(6988), 13);
								dictionary.Add(Utilities.StringTable.GetString(7012), 14);
								dictionary.Add(Utilities.StringTable.GetString(7038), 15);
								dictionary.Add(Utilities.StringTable.GetString(7064), 16);
								dictionary.Add(Utilities.StringTable.GetString(7074), 17);
								dictionary.Add(Utilities.StringTable.GetString(7096), 18);
								dictionary.Add(Utilities.StringTable.GetString(7124), 19);
								dictionary.Add(Utilities.StringTable.GetString(7144), 20);
								dictionary.Add(Utilities.StringTable.GetString(7174), 21);
								dictionary.Add(Utilities.StringTable.GetString(7208), 22);
								dictionary.Add(Utilities.StringTable.GetString(7242), 23);
								dictionary.Add(Utilities.StringTable.GetString(7266), 24);
								dictionary.Add(Utilities.StringTable.GetString(7310), 25);
								dictionary.Add(Utilities.StringTable.GetString(7342), 26);
								dictionary.Add(Utilities.StringTable.GetString(7380), 27);
								dictionary.Add(Utilities.StringTable.GetString(7412), 28);
								dictionary.Add(Utilities.StringTable.GetString(7456), 29);
								dictionary.Add(Utilities.StringTable.GetString(7488), 30);
								dictionary.Add(Utilities.StringTable.GetString(7532), 31);
								dictionary.Add(Utilities.StringTable.GetString(7556), 32);
								dictionary.Add(Utilities.StringTable.GetString(7592), 33);
								dictionary.Add(Utilities.StringTable.GetString(7610), 34);
								dictionary.Add(Utilities.StringTable.GetString(7640), 35);
								dictionary.Add(Utilities.StringTable.GetString(7664), 36);
								dictionary.Add(Utilities.StringTable.GetString(7700), 37);
								dictionary.Add(Utilities.StringTable.GetString(7722), 38);
								dictionary.Add(Utilities.StringTable.GetString(7756), 39);
								dictionary.Add(Utilities.StringTable.GetString(7772), 40);
								dictionary.Add(Utilities.StringTable.GetString(7820), 41);
								dictionary.Add(Utilities.StringTable.GetString(7874), 42);
								dictionary.Add(Utilities.StringTable.GetString(7900), 43);
								dictionary.Add(Utilities.StringTable.GetString(7934), 44);
								dictionary.Add(Utilities.StringTable.GetString(7982), 45);
								dictionary.Add(Utilities.StringTable.GetString(8008), 46);
								dictionary.Add(Utilities.StringTable.GetString(8034), 47);
								dictionary.Add(Utilities.StringTable.GetString(8072), 48);
								dictionary.Add(Utilities.StringTable.GetString(8118), 49);
								dictionary.Add(Utilities.StringTable.GetString(8154), 50);
								dictionary.Add(Utilities.StringTable.GetString(8184), 51);
								dictionary.Add(Utilities.StringTable.GetString(8208), 52);
								dictionary.Add(Utilities.StringTable.GetString(8248), 53);
								dictionary.Add(Utilities.StringTable.GetString(8288), 54);
								dictionary.Add(Utilities.StringTable.GetString(8332), 55);
								dictionary.Add(Utilities.StringTable.GetString(8364), 56);
								dictionary.Add(Utilities.StringTable.GetString(8402), 57);
								dictionary.Add(Utilities.StringTable.GetString(8440), 58);
								dictionary.Add(Utilities.StringTable.GetString(8490), 59);
								dictionary.Add(Utilities.StringTable.GetString(8548), 60);
								dictionary.Add(Utilities.StringTable.GetString(8596), 61);
								dictionary.Add(Utilities.StringTable.GetString(8638), 62);
								dictionary.Add(Utilities.StringTable.GetString(8674), 63);
								dictionary.Add(Utilities.StringTable.GetString(8726), 64);
								dictionary.Add(Utilities.StringTable.GetString(8782), 65);
								dictionary.Add(Utilities.StringTable.GetString(8834), 66);
								dictionary.Add(Utilities.StringTable.GetString(8878), 67);
								dictionary.Add(Utilities.StringTable.GetString(8908), 68);
								dictionary.Add(Utilities.StringTable.GetString(8952), 69);
								dictionary.Add(Utilities.StringTable.GetString(8996), 70);
								dictionary.Add(Utilities.StringTable.GetString(9022), 71);
								keyIndexes = dictionary;
							}
							if (keyIndexes.TryGetValue(text, out int value))
							{
								switch (value)
								{
								case 0:
									ShowBanner = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 1:
									ShowNag = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 2:
									MessageText = DecodeText(array2[i * 2 + 1]);
									flag = true;
									break;
								case 3:
									AlternateMessage = DecodeText(array2[i * 2 + 1]);
									flag = true;
									break;
								case 4:
									UseFallbackMessage = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 5:
									AllowOffline = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 6:
									AllowTrial = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 7:
									AllowExtension = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 8:
									CheckOnLaunch = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 9:
									ShowWarning = ParseBoolean(array2[i * 2 + 1]);
									break;
								case 10:
									EnableLogging = ParseBoolean(array2[i * 2 + 1]);
									break;
								case 11:
									IsEvaluation = ParseBoolean(array2[i * 2 + 1]);
									break;
								case 12:
									IsExpired = ParseBoolean(array2[i * 2 + 1]);
									break;
								case 13:
									AllowExport = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 14:
									AllowPrint = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 15:
									ProductName = DecodeText(array2[i * 2 + 1]);
									flag = true;
									break;
								case 16:
									AllowRemote = ParseBoolean(array2[i * 2 + 1]);
									break;
								case 17:
									RequireActivation = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 18:
									AllowRenewal = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 19:
									IsLegacy = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 20:
									LicenseType = DecodeText(array2[i * 2 + 1]);
									flag = true;
									break;
								case 21:
									IsNetworkLicense = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 22:
									MaxUsers = ParseInteger(array2[i * 2 + 1]);
									flag = true;
									break;
								case 23:
									CustomerName = DecodeText(array2[i * 2 + 1]);
									flag = true;
									break;
								case 24:
									TrialDays = ParseInteger(array2[i * 2 + 1]);
									flag = true;
									break;
								case 25:
									GracePeriodDays = ParseInteger(array2[i * 2 + 1]);
									flag = true;
									break;
								case 26:
									AllowOfflineUse = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 27:
									AllowHardwareBinding = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 28:
									MaxDevices = ParseInteger(array2[i * 2 + 1]);
									flag = true;
									break;
								case 29:
									IsPerpetual = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 30:
									ExpirationDate = ParseDateTime(array2[i * 2 + 1]);
									flag = true;
									break;
								case 31:
									AllowUpgrade = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 32:
									RefreshIntervalMinutes = ParseInteger(array2[i * 2 + 1]);
									flag = true;
									break;
								case 33:
									AllowTransfer = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 34:
									MaxActivations = ParseInteger(array2[i * 2 + 1]);
									flag = true;
									break;
								case 35:
									RequireHeartbeat = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 36:
									HeartbeatIntervalSeconds = ParseInteger(array2[i * 2 + 1]);
									flag = true;
									break;
								case 37:
									AllowDebug = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 38:
									MaxSessions = ParseInteger(array2[i * 2 + 1]);
									flag = true;
									break;
								case 39:
									RequireNetwork = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 40:
									AllowOverride = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 41:
									AllowTesting = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 42:
									AllowSharing = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 43:
									ShowErrorDialog = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 44:
									AllowMigration = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 45:
									ShowWarningsOnly = ParseBoolean(array2[i * 2 + 1]);
									break;
								case 46:
									AllowDowngrade = ParseBoolean(array2[i * 2 + 1]);
									break;
								case 47:
									IsStrictMode = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									flag = true;
									break;
								case 48:
									AllowReporting = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 49:
									AllowUsageData = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 50:
									AllowCrashReports = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 51:
									AllowBeta = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 52:
									AllowPreview = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 53:
									AllowSupport = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 54:
									ShowMessageOnFailure = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 55:
									AllowSync = ParseBoolean(array2[i * 2 + 1]);
									flag = true;
									break;
								case 56:
									ServerHost = DecodeText(array2[i * 2 + 1]);
									flag = true;
									break;
								case 57:
									ServerPath = DecodeText(array2[i * 2 + 1]);
									flag = true;
									break;
								case 58:
									FallbackServerHost = DecodeText(array2[i * 2 + 1]);
									flag = true;
									break;
								case 59:
									ProxyAddress = DecodeText(array2[i * 2 + 1]);
									break;
								case 60:
									ProxyUser = DecodeText(array2[i * 2 + 1]);
									break;
								case 61:
									ProxyPassword = DecodeText(array2[i * 2 + 1]);
									break;
								case 62:
									ContactEmail = DecodeText(array2[i * 2 + 1]);
									break;
								case 63:
									SupportUrl = DecodeText(array2[i * 2 + 1]);
									break;
								case 64:
									FailureMessage = DecodeText(array2[i * 2 + 1]);
									break;
								case 65:
									WarningMessage = DecodeText(array2[i * 2 + 1]);
									break;
								case 66:
									ProductCode = DecodeText(array2[i * 2 + 1]);
									break;
								case 67:
									AllowMultiLaunch = ParseBoolean(array2[i * 2 + 1]);
									break;
								case 68:
									RetryCount = ParseInteger(array2[i * 2 + 1]);
									break;
								case 69:
									LicenseKey = DecodeText(array2[i * 2 + 1]);
									flag = true;
									break;
								case 70:
									LicenseSignature = DecodeText(array2[i * 2 + 1]);
									flag = true;
									break;
								case 71:
								{
									flag = true;
									string id = DecodeText(array2[i * 2 + 1]);
									char[] separator2 = new char[1]
									{
										'|'
									};
									string[] array3 = id.Split(separator2);
									for (int j = 0; j < array3.Length / 2; j++)
									{
										Attributes.Add(array3[j * 2].Replace(Utilities.StringTable.GetString(9052), Utilities.StringTable.GetString(4064)), array3[j * 2 + 1].Replace(Utilities.StringTable.GetString(9052), Utilities.StringTable.GetString(4064)));
									}
									break;
								}
								}
							}
						}
					}
					if (!flag)
					{
						return false;
					}
					if (AllowHardwareBinding || IsPerpetual || AllowUpgrade || AllowTransfer || RequireHeartbeat || AllowDebug)
					{
						RequireNetwork = false;
					}
					if (UseFallbackMessage)
					{
						MessageText = AlternateMessage;
					}
				}
				catch
				{
					return false;
				}
				return true;
			}
			internal bool ParseBoolean(string me)
			{
				if (me == Utilities.StringTable.GetString(296))
				{
					return true;
				}
				return false;
			}

			internal int ParseInteger(string me)
			{
				return Convert.ToInt32(me);
			}

			internal string DecodeText(string me)
			{
				if (me.Length != 0)
				{
					byte[] array = Convert.FromBase64String(me);
					return Encoding.Unicode.GetString(array, 0, array.Length).Trim();
				}
				return "";
			}

			internal DateTime ParseDateTime(string me)
			{
				string str = me.Substring(0, 4);
				string str2 = me.Substring(4, 2);
				string str3 = me.Substring(6, 2);
				string text = Utilities.StringTable.GetString(4048);
				string text2 = Utilities.StringTable.GetString(296);
				if (me.Length > 8)
				{
					text = me.Substring(8, 2);
					text2 = me.Substring(10, 2);
				}
				if (me.EndsWith(Utilities.StringTable.GetString(4054)))
				{
					return new DateTime(Convert.ToInt32(str), Convert.ToInt32(str2), Convert.ToInt32(str3), Convert.ToInt32(text), Convert.ToInt32(text2), 0, DateTimeKind.Utc).ToLocalTime();
				}
				return new DateTime(Convert.ToInt32(str), Convert.ToInt32(str2), Convert.ToInt32(str3), Convert.ToInt32(text), Convert.ToInt32(text2), 0);
			}

			internal static bool ReturnTrue()
			{
				return true;
			}

			internal static bool ReturnFalse()
			{
				return false;
			}
		}
		internal class ActivationClient
		{
			private object activationClient;

			public ActivationClient(string serviceUrl)
			{
				activationClient = new ActivationSoapClient(serviceUrl);
			}

			public byte[] Activate(byte[] request)
			{
				return ((ActivationSoapClient)activationClient).Activate(request);
			}
		}

		[DesignerCategory("code")]
		[DebuggerStepThrough]
		[WebServiceBinding(Name = "ActivationServiceSoap", Namespace = "http://tempuri.org/")]
		[GeneratedCode("wsdl", "2.0.50727.42")]
		internal class ActivationSoapClient : SoapHttpClientProtocol
		{
			private SendOrPostCallback activateCallback;

			private ResultReadyHandler activateCompletedHandler;

			public ActivationSoapClient(string url)
			{
				base.Url = url;
			}

			public event ResultReadyHandler ActivateCompleted
			{
				add
				{
					activateCompletedHandler += value;
				}
				remove
				{
					activateCompletedHandler -= value;
				}
			}

			[SoapDocumentMethod("http://tempuri.org/Activate", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
			[return: XmlElement(DataType = "base64Binary")]
			public byte[] Activate([XmlElement(DataType = "base64Binary")] byte[] license)
			{
				object[] array = Invoke(Utilities.StringTable.GetString(9068), new object[1]
				{
					license
				});
				return (byte[])array[0];
			}

			public IAsyncResult BeginActivate(byte[] license, AsyncCallback callback, object asyncState)
			{
				return BeginInvoke(Utilities.StringTable.GetString(9068), new object[1]
				{
					license
				}, callback, asyncState);
			}

			public byte[] EndActivate(IAsyncResult asyncResult)
			{
				object[] array = EndInvoke(asyncResult);
				return (byte[])array[0];
			}

			public void ActivateAsync(byte[] license)
			{
				ActivateAsyncCore(license, null);
			}

			public void ActivateAsyncCore(byte[] license, object userState)
			{
				if (activateCallback == null)
				{
					activateCallback = OnActivateOperationCompleted;
				}
				InvokeAsync(Utilities.StringTable.GetString(9068), new object[1]
				{
					license
				}, activateCallback, userState);
			}

			private void OnActivateOperationCompleted(object arg)
			{
				if (this.activateCompletedHandler != null)
				{
					InvokeCompletedEventArgs invokeCompletedEventArgs = (InvokeCompletedEventArgs)arg;
					this.activateCompletedHandler(this, new ActivateCompletedEventArgs(invokeCompletedEventArgs.Results, invokeCompletedEventArgs.Error, invokeCompletedEventArgs.Cancelled, invokeCompletedEventArgs.UserState));
				}
			}

			public void CancelActivate(object userState)
			{
				CancelAsync(userState);
			}
		}

		[GeneratedCode("wsdl", "2.0.50727.42")]
		[DebuggerStepThrough]
		[DesignerCategory("code")]
		internal class ActivateCompletedEventArgs : AsyncCompletedEventArgs
		{
			private object[] results;

			internal ActivateCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
				: base(exception, cancelled, userState)
			{
				this.results = results;
			}

			public byte[] Result
			{
				get
				{
					RaiseExceptionIfNecessary();
					return (byte[])results[0];
				}
			}
		}

		private class LicenseTimerGuard
		{
			internal static Timer refreshTimer;

			private static bool isInitialized = false;

			private static object syncRoot = new object();

			internal static void OnTimerTick(object state)
			{
				lock (syncRoot)
				{
					if (!isInitialized && isLoaded)
					{
						isInitialized = true;
						LoadLicenseState(true);
						StopTimer();
					}
				}
			}

			public static void StopTimer()
			{
				if (refreshTimer != null)
				{
					refreshTimer.Dispose();
				}
				refreshTimer = null;
			}
		}
	}
}
