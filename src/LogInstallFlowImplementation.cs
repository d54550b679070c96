/*
 * Assigns the installer's session and device ids, sends one JSON analytics event over HTTP, and
 * writes identifiers to files under CommonAppDataPath. LogInstallStarted creates the session id,
 * loads or creates the device id, then builds, serializes and posts the event; if the post fails,
 * the event is saved to a timestamped file. PersistLoggingRelatedInformation later copies both ids
 * from the MSI session properties to disk, where ReadOrCreateDeviceId looks for the device id on
 * the next run. Nearly every step runs through TryDo, so failures are logged to the MSI session
 * and the public entry points always return Success. File, registry and HTTP access sit behind
 * virtual members that a subclass can replace.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Net;

namespace AdvancedInstallerCustomActions
{
    public class LogInstallFlowImplementation
    {
        #region Constants

        /// <summary>
        /// MSI session property names; the two ids travel between custom actions through these
        /// properties, not through fields.
        /// </summary>
        private const string GlassboxSessionId = "GLASSBOX_SESSION_ID";
        private const string LorvinoDeviceId = "LORVINO_DEVICE_ID";
        public const string OsVersionRegistrySubKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        public const string CurrentMajorVersionNumberRegistryValueName = "CurrentMajorVersionNumber";
        public const string CurrentMinorVersionNumberRegistryValueName = "CurrentMinorVersionNumber";
        public const string CurrentBuildNumberRegistryValueName = "CurrentBuildNumber";
        public const string CurrentVersionRegistryValueName = "CurrentVersion";
        public const string CurrentBuildRegistryValueName = "CurrentBuild";
        private const string UserAgent = "Lorvino/1.0 CFNetwork";

        /// <summary>
        /// One HttpClient shared by every instance and every request in the process, set up once by
        /// the static constructor.
        /// </summary>
        private static readonly HttpClient Client;

        #endregion

        #region Ctor

        static LogInstallFlowImplementation()
        {
            Client = new HttpClient();
            // SecurityProtocol is a process-wide setting, so it also affects any other
            // ServicePointManager-based traffic in the installer process.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls
                | SecurityProtocolType.Tls11
                | SecurityProtocolType.Tls12;
            // Default headers are added once here and so apply to both the health-check HEAD and
            // the log POST.
            Client.DefaultRequestHeaders.Add("User-Agent", UserAgent);
            Client.DefaultRequestHeaders.Add("Connection", "Close");
        }

        #endregion

        #region Virtual properties

        /// <summary>
        /// All three files (sui, lce, pui) and the saved log files live in this folder; nothing
        /// here creates it, so a missing folder makes each write throw inside TryDo.
        /// </summary>
        public virtual string CommonAppDataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lorvino");
        /// <summary>
        /// Unix epoch used by ToMillisecondsFrom1970; its Kind is Unspecified, which DateTime
        /// subtraction ignores.
        /// </summary>
        private readonly DateTime BaseReferenceDate = new DateTime(1970, 1, 1);

        #endregion

        /// <summary>
        /// Two separate TryDo blocks, so failing to write sui or lce still lets pui be written;
        /// their results are ignored and Success is always returned.
        /// </summary>
        public ActionResult PersistLoggingRelatedInformation(SessionWrapper session)
        {
            TryDo(() =>
            {
                var sessionIdPath = Path.Combine(CommonAppDataPath, "sui");
                WriteAllText(sessionIdPath, session.GetProperty(GlassboxSessionId));

                // The largest long value, written with invariant-culture digits so no
                // culture-specific separators appear in the file.
                var criticalEventLogTimestampInMs = long.MaxValue.ToString(CultureInfo.InvariantCulture);
                var criticalEventLogTimestampPath = Path.Combine(CommonAppDataPath, "lce");
                WriteAllText(criticalEventLogTimestampPath, criticalEventLogTimestampInMs);
                return true;
            }, session, "Couldn't write glassbox session id / last critical event timestamp to file");

            TryDo(() =>
            {
                var deviceIdPath = Path.Combine(CommonAppDataPath, "pui");
                // This write is what makes a newly generated device id reusable by
                // ReadOrCreateDeviceId on a later run.
                WriteAllText(deviceIdPath, session.GetProperty(LorvinoDeviceId));
                return true;
            }, session, "Couldn't write device id to file");


            return ActionResult.Success;
        }

        /// <summary>
        /// Order matters: both id properties must be set before LogOrSaveForLater, because
        /// GetSerializedGlassboxLogLine reads them back from the session.
        /// </summary>
        public ActionResult LogInstallStarted(SessionWrapper session)
        {
            // A fresh GUID on every call, so each installer run reports a distinct session id.
            var sessionId = Guid.NewGuid().ToString();
            session.SetProperty(GlassboxSessionId, sessionId);
            ReadOrCreateDeviceId(session);
            LogOrSaveForLater(session, "Analytics", "RunInstaller", 2255, "RunInstallerDesktopWin");
            return ActionResult.Success;
        }

        /// <summary>
        /// Reuses the GUID stored in pui when it parses; a missing file, read error or non-GUID
        /// text makes TryDo return false, and a new GUID is set instead. The new id is not written
        /// here.
        /// </summary>
        public virtual void ReadOrCreateDeviceId(SessionWrapper session)
        {
            if (!TryDo(() =>
                {
                    var deviceIdPath = Path.Combine(CommonAppDataPath, "pui");
                    if (Guid.TryParse(ReadAllText(deviceIdPath), out var deviceId))
                    {
                        session.Log("Found device id on disk");
                        // Writing deviceId.ToString() rather than the raw file text stores the id
                        // in the standard hyphenated lowercase form.
                        session.SetProperty(LorvinoDeviceId, deviceId.ToString());
                        return true;
                    }

                    return false;
                }, session, "Cannot read device id from disk"))
            {
                session.SetProperty(LorvinoDeviceId, Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Builds one event as JSON. Network status comes from a synchronous HEAD request: any
        /// exception, including a non-2xx status raised by EnsureSuccessStatusCode, gives OFFLINE.
        /// </summary>
        public virtual string GetSerializedGlassboxLogLine(SessionWrapper session, string type, string eventType, long schemaId, string eventName)
        {
            var networkStatus = TryDo(() =>
                                      {
                                          var request = new HttpRequestMessage(HttpMethod.Head, new Uri("https://assets.vendor.example/healthcheck/v1"));
                                          Client.SendAsync(request).Result.EnsureSuccessStatusCode();
                                          return true;
                                      },
                                      session, "Connection to the internet is probably down");

            // Culture names use underscores here, so "en-US" becomes "en_US"; the invariant
            // culture's empty name stays empty.
            var currentLanguage = CultureInfo.CurrentUICulture.Name.Replace("-", "_");
            // The cast drops the fractional milliseconds, for example 1500.7 becomes 1500.
            var clientTime = (long)ToMillisecondsFrom1970(DateTime.UtcNow);
            var logLine = new GlassBoxLogLine
            {
                event_source = new GlassBoxPlatformEventSource(),
                user = new GlassBoxLogUserData { session_id = session.GetProperty(GlassboxSessionId) },
                core = new GlassBoxLogCore { type = type, event_type = eventType, event_source = "Win", client_time = clientTime, schema_id = schemaId },
                platform = new GlassBoxLogPlatform { type = "Desktop", app_version = session.GetProperty("ProductVersion"), app_language = currentLanguage, device_id = session.GetProperty(LorvinoDeviceId), network_status = networkStatus ? "ONLINE" : "OFFLINE", os = "windows", os_version = GetOsVersion(session) },
                body = new GlassboxLogObject
                {
                    event_name = eventName,
                }
            };

            // A null or empty string here is what LogOrSaveForLater treats as "nothing to send".
            return SerializeLog(logLine);
        }

        /// <summary>
        /// Any exception, including one from SaveLogToFile, is logged and swallowed by TryDo, and
        /// its result is ignored, so installation continues.
        /// </summary>
        public virtual void LogOrSaveForLater(SessionWrapper session, string type, string eventType, long schemaId, string eventName)
        {
            TryDo(() =>
                  {
                      var log = GetSerializedGlassboxLogLine(session, type, eventType, schemaId, eventName);
                      if (string.IsNullOrWhiteSpace(log))
                      {
                          return false;
                      }

                      // The endpoint receives a JSON array; a single event {…} is sent as [{…}],
                      // and the same bracketed text is what gets saved to file.
                      var batchLog = $"[{log}]";

                      // SendGlassBoxLog returns false instead of throwing on network or HTTP
                      // errors, which is what routes the event to disk.
                      if (!SendGlassBoxLog(batchLog, session))
                      {
                          SaveLogToFile(batchLog, session);
                      }

                      return true;
                  }, session, "Couldn log glassbox event");
        }

        public virtual void SaveLogToFile(string log, SessionWrapper session)
        {
            // The value is a double formatted with the invariant culture, so the file name can
            // include a fractional part with a '.' such as 1700000000000.1234.
            var timestamp = ToMillisecondsFrom1970(DateTime.UtcNow).ToString(CultureInfo.InvariantCulture);
            string fileName = Path.Combine(CommonAppDataPath, $"LorvinoNextInstallerLog_{timestamp}");
            WriteAllText(fileName, log);
            session.Log("Successfuly saved glassbox log to file");
        }

        /// <summary>
        /// Returns true only when the POST gets a success status; any exception is logged by TryDo
        /// and returns false.
        /// </summary>
        public virtual bool SendGlassBoxLog(string log, SessionWrapper session)
        {
            return TryDo(() =>
                    {
                        var content = new StringContent(log);
                        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                        var request = new HttpRequestMessage
                        {
                            RequestUri = new Uri("https://logger.vendor.example/log/json/"),
                            Content = content,
                            Method = HttpMethod.Post
                        };
                        // The same 32-character random value goes in both the X-CSRFToken header
                        // and the csrftoken cookie, so the two match.
                        var csrfToken = GenerateRandomKey(32);
                        request.Headers.Add("X-CSRFToken", csrfToken);

                        var site = new Uri("https://vendor.example");
                        // The CookieContainer is used only to produce a correctly formatted Cookie
                        // header for the site; it is not attached to the shared HttpClient.
                        var cookieContainer = new CookieContainer();
                        cookieContainer.Add(site, new Cookie("csrftoken", csrfToken));
                        request.Headers.Add("Cookie", cookieContainer.GetCookieHeader(site));
                        Client.SendAsync(request).Result.EnsureSuccessStatusCode();
                        session.Log("Successful glassbox log about installer started");
                        return true;
                    }, session, "Failed to log installer started glassbox event");
        }

        /// <summary>
        /// Serializes through a MemoryStream. The [DataMember] property names become the JSON keys,
        /// so renaming one changes the payload.
        /// </summary>
        public virtual string SerializeLog(GlassBoxLogLine log)
        {
            var serializer = new DataContractJsonSerializer(log.GetType());
            string result;
            using (var stream = new MemoryStream())
            {
                using (var reader = new StreamReader(stream))
                {
                    serializer.WriteObject(stream, log);
                    // Rewinding is required: after WriteObject the position is at the end, and
                    // ReadToEnd would return an empty string.
                    stream.Position = 0;
                    result = reader.ReadToEnd();
                }
            }
            return result;
        }

        /// <summary>
        /// Each character takes 4 cryptographic random bytes as a uint modulo 62. For example, 100
        /// % 62 = 38 picks 'M', since indexes 0–25 are a–z, 26–51 are A–Z and 52–61 are digits.
        /// </summary>
        public virtual string GenerateRandomKey(int length)
        {
            string characterPool = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var key = new char[length];
            using (var randomGenerator = new RNGCryptoServiceProvider())
            {
                var buffer = new byte[4];
                for (int i = 0; i < length; i++)
                {
                    randomGenerator.GetBytes(buffer);
                    key[i] = characterPool[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)characterPool.Length)];
                }
            }
            return new string(key);
        }

        /// <summary>
        /// Central error policy: returns the action's own result, or false after logging
        /// errorMessage and then the exception message. Callers cannot tell an action that returned
        /// false from one that threw.
        /// </summary>
        public virtual bool TryDo(Func<bool> action, SessionWrapper session, string errorMessage)
        {
            try
            {
                return action.Invoke();
            }
            catch (Exception ex)
            {
                session.Log(errorMessage);
                session.Log(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Never returns null; "unknown" is used when neither registry layout gives a version.
        /// </summary>
        public virtual string GetOsVersion(SessionWrapper session)
        {
            if (TryGetOsVersionFromRegistry(session, out var version))
            {
                return version;
            }

            return "unknown";
        }

        /// <summary>
        /// Checks the major/minor values first and falls back to the CurrentVersion layout only
        /// when that fails; an exception from either step is logged and gives false.
        /// </summary>
        private bool TryGetOsVersionFromRegistry(SessionWrapper session, out string osVersion)
        {
            try
            {
                return TryGetOsVersionFromRegistryForWindows10AndAbove(out osVersion) ||
                       TryGetOsVersionFromRegistryPriorToWindows10(out osVersion);
            }
            catch (Exception e)
            {
                session.Log($"Failed to get OS version info from registry: {e.Message}");
                osVersion = null;
                return false;
            }
        }

        /// <summary>
        /// Needs both CurrentMajorVersionNumber and CurrentMinorVersionNumber. For example, 10, 0
        /// and build 19045 give "10.0.19045", and a missing build gives "10.0.0".
        /// </summary>
        private bool TryGetOsVersionFromRegistryForWindows10AndAbove(out string osVersion)
        {
            var majorVersion = TryGetLocalMachineRegistryValue(OsVersionRegistrySubKeyPath, CurrentMajorVersionNumberRegistryValueName);
            var minorVersion = TryGetLocalMachineRegistryValue(OsVersionRegistrySubKeyPath, CurrentMinorVersionNumberRegistryValueName);

            if (majorVersion != null && minorVersion != null)
            {
                var buildNumber = GetOsBuildNumberFromRegistry();
                osVersion = $"{majorVersion}.{minorVersion}.{buildNumber ?? 0}";
                return true;
            }

            osVersion = null;
            return false;
        }

        /// <summary>
        /// Uses the single CurrentVersion string; for example "6.1" with build "7601" gives
        /// "6.1.7601".
        /// </summary>
        private bool TryGetOsVersionFromRegistryPriorToWindows10(out string osVersion)
        {
            var version = TryGetLocalMachineRegistryValue(OsVersionRegistrySubKeyPath, CurrentVersionRegistryValueName);
            if (version == null)
            {
                osVersion = null;
                return false;
            }

            var buildNumber = GetOsBuildNumberFromRegistry();
            osVersion = $"{version}.{buildNumber ?? 0}";
            return true;
        }

        /// <summary>
        /// Prefers CurrentBuildNumber and falls back to CurrentBuild; returns null when neither is
        /// present, which callers print as 0.
        /// </summary>
        private object GetOsBuildNumberFromRegistry()
        {
            var buildNumber = TryGetLocalMachineRegistryValue(OsVersionRegistrySubKeyPath, CurrentBuildNumberRegistryValueName);
            if (buildNumber == null)
            {
                buildNumber = TryGetLocalMachineRegistryValue(OsVersionRegistrySubKeyPath, CurrentBuildRegistryValueName);
            }

            return buildNumber;
        }

        /// <summary>
        /// Opens the HKLM subkey read-only. A missing subkey or value gives null through the
        /// null-conditional, and any exception is also turned into null.
        /// </summary>
        public virtual object TryGetLocalMachineRegistryValue(string path, string registryKeyName)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(path))
                {
                    return key?.GetValue(registryKeyName);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Milliseconds since the Unix epoch, including fractions; for example, 1970-01-01
        /// 00:00:01.5 gives 1500.
        /// </summary>
        public virtual double ToMillisecondsFrom1970(DateTime dateTime)
        {
            return (dateTime - BaseReferenceDate).TotalMilliseconds;
        }

        public virtual void WriteAllText(string path, string content)
        {
            File.WriteAllText(path, content);
        }

        public virtual string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }
    }

    /// <summary>
    /// Thin forwarder to the MSI Session so the implementation can run against a substitute. The
    /// parameterless constructor leaves the field null, so base members then throw
    /// NullReferenceException unless a subclass overrides them.
    /// </summary>
    public class SessionWrapper
    {
        private readonly Session session;

        public SessionWrapper()
        {
        }

        public SessionWrapper(Session session)
        {
            this.session = session;
        }

        public virtual void SetProperty(string key, string value)
        {
            session[key] = value;
        }

        public virtual string GetProperty(string key)
        {
            return session[key];
        }

        public virtual void Log(string log)
        {
            session.Log(log);
        }
    }

    /// <summary>
    /// Has no members, so it serializes as an empty object {} under event_source.
    /// </summary>
    [DataContract]
    public class GlassBoxPlatformEventSource
    {
    }

    [DataContract]
    public class GlassBoxLogUserData
    {
        [DataMember]
        public string session_id { get; set; }
    }

    /// <summary>
    /// client_time holds Unix milliseconds from ToMillisecondsFrom1970, and event_source is always
    /// "Win" as filled in by GetSerializedGlassboxLogLine.
    /// </summary>
    [DataContract]
    public class GlassBoxLogCore
    {
        [DataMember]
        public string type { get; set; }
        [DataMember]
        public string event_type { get; set; }
        [DataMember]
        public string event_source { get; set; }
        [DataMember]
        public long client_time { get; set; }
        [DataMember]
        public long schema_id { get; set; }
    }

    /// <summary>
    /// network_status is either ONLINE or OFFLINE, and os_version is a dotted registry version or
    /// "unknown".
    /// </summary>
    [DataContract]
    public class GlassBoxLogPlatform
    {
        [DataMember]
        public string type { get; set; }
        [DataMember]
        public string app_version { get; set; }
        [DataMember]
        public string app_language { get; set; }
        [DataMember]
        public string device_id { get; set; }
        [DataMember]
        public string network_status { get; set; }
        [DataMember]
        public string os { get; set; }
        [DataMember]
        public string os_version { get; set; }
    }

    /// <summary>
    /// Root JSON object; each nested part is serialized under its property name.
    /// </summary>
    [DataContract]
    public class GlassBoxLogLine
    {
        [DataMember]
        public GlassBoxPlatformEventSource event_source { get; set; }
        [DataMember]
        public GlassBoxLogUserData user { get; set; }
        [DataMember]
        public GlassBoxLogCore core { get; set; }
        [DataMember]
        public GlassBoxLogPlatform platform { get; set; }
        [DataMember]
        public GlassboxLogObject body { get; set; }
    }

    [DataContract]
    public class GlassboxLogObject
    {
        [DataMember]
        public string event_name { get; set; }
    }
}
