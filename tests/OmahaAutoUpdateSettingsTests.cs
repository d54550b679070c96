/*
 * Checks how restoring the Omaha update channel treats the ap value under the app's ClientState
 * key, depending on DisableAutoUpdate.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using Xunit;

namespace AdvancedInstallerCustomActions.Tests
{
    public class OmahaAutoUpdateSettingsTests
    {
        /// <summary>
        /// With DisableAutoUpdate "1" the stable channel becomes noupdate; with a blank value the
        /// ap value is expected to be gone, so GetValue returns null.
        /// </summary>
        [Theory]
        [InlineData("1", "noupdate")]
        [InlineData(" ", null)]
        public void RestoreSetsTheChannelOnlyWhileAutoUpdateIsDisabled(string disableAutoUpdate, string expectedChannel)
        {
            var appGuid = Guid.NewGuid().ToString("B");
            var session = Installer.NewSession();
            session["OmahaAwareAppGuid"] = appGuid;
            // LorvinoKeyPath goes through WOW6432Node on a 64-bit OS.
            using (var key = Registry.LocalMachine.CreateSubKey(Installer.LorvinoKeyPath + "\\Update\\ClientState\\" + appGuid))
            {
                key.SetValue("DisableAutoUpdate", disableAutoUpdate);
                key.SetValue("ap", "stable");
            }

            Assert.Equal(ActionResult.Success, OmahaAutoUpdateSettings.RestoreOmahaAutoUpdateSettingChannelValue(session));

            using (var key = Registry.LocalMachine.OpenSubKey(Installer.LorvinoKeyPath + "\\Update\\ClientState\\" + appGuid))
            {
                Assert.Equal(expectedChannel, key.GetValue("ap"));
            }
        }
    }
}
