/*
 * Manages the per-app registry key under Update\ClientState, whose name comes from the
 * OmahaAwareAppGuid MSI property. One action sets or clears the channel value "ap" based on
 * whether DisableAutoUpdate holds anything; the other gives the Everyone group read and set-value
 * rights on that key. Both return Success on every path, including a missing property, a missing
 * key or an exception, which is only logged.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace AdvancedInstallerCustomActions
{
    public class OmahaAutoUpdateSettings
    {
        /// <summary>
        /// Computed once per process; WOW6432Node is added explicitly whenever the operating system
        /// is 64-bit, regardless of the process bitness.
        /// </summary>
        private static readonly string OmahaClientStateSubKeyPath = $"SOFTWARE{(Environment.Is64BitOperatingSystem ? "\\WOW6432Node" : "")}\\Lorvino\\Update\\ClientState";
        private const string DisableAutoUpdateRegistryName = "DisableAutoUpdate";
        private const string OmahaChannelRegistryName = "ap";
        private const string OmahaAutoUpdateDisabledChannelRegistryValue = "noupdate";

        /// <summary>
        /// The key is opened with only the rights needed to read DisableAutoUpdate and to set or
        /// delete ap.
        /// </summary>
        [CustomAction]
        public static ActionResult RestoreOmahaAutoUpdateSettingChannelValue(Session session)
        {
            try
            {
                var appGuid = session["OmahaAwareAppGuid"];
                if (string.IsNullOrWhiteSpace(appGuid))
                {
                    session.Log("App ID for Omaha stored in 'OmahaAwareAppGuid' could not be retrieved");
                    return ActionResult.Success;
                }

                session.Log("Setting registry stored channel value for ClientState\\" + appGuid);
                var appKeySubKeyPath = OmahaClientStateSubKeyPath + "\\" + appGuid;

                using (var key = Registry.LocalMachine.OpenSubKey(appKeySubKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions))
                {
                    if (key == null)
                    {
                        session.Log("ClientState\\" + appGuid + " subkey has not been found.");
                        return ActionResult.Success;
                    }

                    session.Log("Reading DisableAutoUpdate value.");
                    var disableAutoUpdate = key.GetValue(DisableAutoUpdateRegistryName);

                    session.Log("DisableAutoUpdate value read successfully: " + disableAutoUpdate);
                    // Any non-blank value counts as disabled, so "0" sets ap to noupdate just like
                    // "1"; a missing or blank value deletes ap.
                    if (!string.IsNullOrWhiteSpace(disableAutoUpdate?.ToString()))
                    {
                        key.SetValue(OmahaChannelRegistryName, OmahaAutoUpdateDisabledChannelRegistryValue, RegistryValueKind.String);
                        session.Log("Omaha ap value has been set to noupdate.");
                    }
                    else
                    {
                        // The false argument makes deleting a missing ap value a no-op instead of
                        // an exception.
                        key.DeleteValue(OmahaChannelRegistryName, false);
                        session.Log("Omaha ap value has been deleted.");
                    }

                    return ActionResult.Success;
                }
            }
            catch (Exception ex)
            {
                session.Log("Failed to manage auto update setting channel value: " + ex.Message);
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult AddOmahaAutoUpdateSettingPermissions(Session session)
        {
            try
            {
                var appGuid = session["OmahaAwareAppGuid"];
                if (string.IsNullOrWhiteSpace(appGuid))
                {
                    session.Log("App ID for Omaha stored in 'OmahaAwareAppGuid' could not be retrieved");
                    return ActionResult.Success;
                }

                session.Log("Setting registry permission for ClientState\\" + appGuid);
                var appKeySubKeyPath = OmahaClientStateSubKeyPath + "\\" + appGuid;
                // Opening with ChangePermissions is enough to read the ACL and write it back.
                using (var key = Registry.LocalMachine.OpenSubKey(appKeySubKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ChangePermissions))
                {
                    if (key == null)
                    {
                        session.Log("ClientState\\" + appGuid + " subkey has not been found.");
                        return ActionResult.Success;
                    }

                    var keySecurity = key.GetAccessControl();
                    // WorldSid is the Everyone group; ObjectInherit with PropagationFlags.None is
                    // applied to this key's access rule, and the new rule is added to the existing
                    // ones, not replacing them.
                    keySecurity.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions, InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                    key.SetAccessControl(keySecurity);

                    session.Log("Registry access has been set");

                    return ActionResult.Success;
                }
            }
            catch (Exception ex)
            {
                session.Log("Failed to manage auto update setting permission: " + ex.Message);
            }

            return ActionResult.Success;
        }
    }
}
