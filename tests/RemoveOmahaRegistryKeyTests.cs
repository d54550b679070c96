/*
 * Checks that the Omaha Clients key for the app is deleted unless the Pitch key holds an
 * AppLauncher-x64 value.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using Xunit;

namespace AdvancedInstallerCustomActions.Tests
{
    public class RemoveOmahaRegistryKeyTests
    {
        /// <summary>
        /// Only the x64 value keeps the key; an x86 value counts the same as no value.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData("AppLauncher-x64", true)]
        [InlineData("AppLauncher-x86", false)]
        public void RemovesTheClientsKeyUnlessTheAppLauncherIsRegistered(string appLauncherValueName, bool expectedKept)
        {
            var appGuid = Guid.NewGuid().ToString("B");
            var session = Installer.NewSession();
            session["OmahaAwareAppGuid"] = appGuid;
            // The Clients key is created empty first, so the case checks only whether the action
            // removes it.
            Registry.LocalMachine.CreateSubKey(Installer.LorvinoKeyPath + "\\Update\\Clients\\" + appGuid).Close();
            // Pitch is cleared so a value from an earlier case cannot decide this one; false makes
            // a missing key not an error.
            Registry.LocalMachine.DeleteSubKeyTree(Installer.LorvinoKeyPath + "\\Pitch", false);
            if (appLauncherValueName != null)
            {
                using (var pitch = Registry.LocalMachine.CreateSubKey(Installer.LorvinoKeyPath + "\\Pitch"))
                {
                    pitch.SetValue(appLauncherValueName, "C:\\Lorvino\\AppLauncher.exe");
                }
            }

            Assert.Equal(ActionResult.Success, RemoveOmahaRegistryKey.RemoveKey(session));

            using (var clients = Registry.LocalMachine.OpenSubKey(Installer.LorvinoKeyPath + "\\Update\\Clients\\" + appGuid))
            {
                Assert.Equal(expectedKept, clients != null);
            }
        }
    }
}
