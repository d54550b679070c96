/*
 * Runs the install-flow logging actions on a fresh session and checks what they leave: session
 * properties, files in the Lorvino folder under common application data, and one JSON log event.
 * xUnit makes a new instance per test, so the constructor creates that folder and Dispose deletes
 * it and the OS version key, leaving nothing for the next test.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using Xunit;

namespace AdvancedInstallerCustomActions.Tests
{
    public class LogInstallFlowTests : IDisposable
    {
        private const string OsVersionKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        private readonly string lorvinoDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lorvino");

        public LogInstallFlowTests()
        {
            Directory.CreateDirectory(lorvinoDataPath);
        }

        public void Dispose()
        {
            Directory.Delete(lorvinoDataPath, true);
            Registry.LocalMachine.DeleteSubKeyTree(OsVersionKeyPath, false);
        }

        private GlassBoxLogLine ReadSavedEvent()
        {
            var savedLog = Assert.Single(Directory.GetFiles(lorvinoDataPath, "LorvinoNextInstallerLog_*"));
            using (var stream = File.OpenRead(savedLog))
            {
                // The file holds a JSON array of events; Assert.Single fails if the action wrote
                // none or more than one.
                return Assert.Single((GlassBoxLogLine[])new DataContractJsonSerializer(typeof(GlassBoxLogLine[])).ReadObject(stream));
            }
        }

        [Fact]
        public void LogInstallStartedSavesTheEventWithTheDeviceIdOnDisk()
        {
            var deviceId = Guid.NewGuid().ToString();
            // Seeding pui makes the action reuse this id instead of creating one, which the
            // asserts below check in the session and in the event.
            File.WriteAllText(Path.Combine(lorvinoDataPath, "pui"), deviceId);
            var session = Installer.NewSession();
            session["ProductVersion"] = "1.2.3";

            Assert.Equal(ActionResult.Success, LogInstallFlow.LogInstallStarted(session));

            Assert.True(Guid.TryParse(session["GLASSBOX_SESSION_ID"], out _));
            Assert.Equal(deviceId, session["LORVINO_DEVICE_ID"]);
            var logLine = ReadSavedEvent();
            Assert.Equal("1.2.3", logLine.platform.app_version);
            Assert.Equal(deviceId, logLine.platform.device_id);
            Assert.Equal("OFFLINE", logLine.platform.network_status);
            Assert.Equal(session["GLASSBOX_SESSION_ID"], logLine.user.session_id);
            Assert.Equal("RunInstaller", logLine.core.event_type);
            Assert.Equal("RunInstallerDesktopWin", logLine.body.event_name);
        }

        [Fact]
        public void PersistWritesTheIdsOfLogInstallStarted()
        {
            // No pui file exists here, so the device id must be generated as a GUID and then
            // written back to pui by the persist step.
            var session = Installer.NewSession();

            LogInstallFlow.LogInstallStarted(session);
            Assert.Equal(ActionResult.Success, LogInstallFlow.PersistLoggingRelatedInformation(session));

            Assert.True(Guid.TryParse(session["LORVINO_DEVICE_ID"], out _));
            Assert.Equal(session["GLASSBOX_SESSION_ID"], File.ReadAllText(Path.Combine(lorvinoDataPath, "sui")));
            // lce is expected to hold long.MaxValue written with the invariant culture, so plain
            // digits with no group separators.
            Assert.Equal(long.MaxValue.ToString(CultureInfo.InvariantCulture), File.ReadAllText(Path.Combine(lorvinoDataPath, "lce")));
            Assert.Equal(session["LORVINO_DEVICE_ID"], File.ReadAllText(Path.Combine(lorvinoDataPath, "pui")));
        }

        /// <summary>
        /// Expected results: major.minor.CurrentBuildNumber when both numbers exist (10.0.19045);
        /// CurrentVersion with CurrentBuildNumber when the minor is missing (6.3.9600);
        /// CurrentVersion with CurrentBuild when CurrentBuildNumber is missing (6.1.7601);
        /// "unknown" with no version at all.
        /// </summary>
        [Theory]
        [InlineData(10, 0, "19045", null, "10.0.19045")]
        [InlineData(10, null, "9600", "6.3", "6.3.9600")]
        [InlineData(null, null, null, "6.1", "6.1.7601")]
        [InlineData(null, null, null, null, "unknown")]
        public void TheEventCarriesTheOsVersionFromTheRegistry(int? majorVersion, int? minorVersion, string buildNumber, string version, string expectedOsVersion)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(OsVersionKeyPath))
            {
                if (majorVersion != null) key.SetValue("CurrentMajorVersionNumber", majorVersion, RegistryValueKind.DWord);
                if (minorVersion != null) key.SetValue("CurrentMinorVersionNumber", minorVersion, RegistryValueKind.DWord);
                if (buildNumber != null) key.SetValue("CurrentBuildNumber", buildNumber);
                if (version != null) key.SetValue("CurrentVersion", version);
                // CurrentBuild is present in every case, yet it only shows up in the 6.1.7601
                // result, where CurrentBuildNumber is absent.
                key.SetValue("CurrentBuild", "7601");
            }

            LogInstallFlow.LogInstallStarted(Installer.NewSession());

            Assert.Equal(expectedOsVersion, ReadSavedEvent().platform.os_version);
        }
    }
}
