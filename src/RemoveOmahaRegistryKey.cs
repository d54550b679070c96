/*
 * Deletes this app's key under Update\Clients, named by the OmahaAwareAppGuid property, unless the
 * Pitch key holds an AppLauncher value for the OS bitness. Failures are logged, and Success is
 * always returned.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;

namespace AdvancedInstallerCustomActions
{
    public class RemoveOmahaRegistryKey
    {
        private const string AppLauncherx64RegistryName = "AppLauncher-x64";
        private const string AppLauncherx86RegistryName = "AppLauncher-x86";

        [CustomAction]
        public static ActionResult RemoveKey(Session session)
        {

            try
            {
                using (RegistryKey hklmKey = Registry.LocalMachine.OpenSubKey($"SOFTWARE{(Environment.Is64BitOperatingSystem ? "\\WOW6432Node" : "")}\\Lorvino\\Pitch"))
                {
                    if (hklmKey != null)
                    {
                        // The value name is chosen by OS bitness, so only AppLauncher-x64 is
                        // checked on 64-bit systems and only AppLauncher-x86 on 32-bit ones.
                        string appLauncherValue = hklmKey.GetValue(Environment.Is64BitOperatingSystem ? AppLauncherx64RegistryName : AppLauncherx86RegistryName)?.ToString();
                        if (!string.IsNullOrWhiteSpace(appLauncherValue))
                        {
                            // AppLauncher-x64/x86 exists => this is a modern app install => No need to execute the cleaning process regarding omaha.
                            return ActionResult.Success;
                        }
                    }
                }

                var omahaGuid = session["OmahaAwareAppGuid"];
                // A missing or blank property skips the deletion without logging anything.
                if (!string.IsNullOrWhiteSpace(omahaGuid))
                {
                    session.Log("Removing omaha guid " + omahaGuid + " - calling registry delete");
                    // DeleteSubKeyTree removes the key and all its subkeys, and throws when the
                    // key does not exist; that exception is caught and logged below.
                    Registry.LocalMachine.DeleteSubKeyTree($"SOFTWARE{(Environment.Is64BitOperatingSystem ? "\\WOW6432Node" : "")}\\Lorvino\\Update\\Clients\\{omahaGuid}");
                }
            }
            catch (Exception ex)
            {
                session.Log("Removing Omaha guid failure: " + ex.Message);
            }

            return ActionResult.Success;
        }
    }
}
