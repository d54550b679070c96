using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Threading;

namespace AdvancedInstallerCustomActions.Tests
{
    // What the installer hands the custom actions: a session of its own over the stand-in for Windows Installer.
    internal static class Installer
    {
        public static readonly string LorvinoKeyPath = $"SOFTWARE{(Environment.Is64BitOperatingSystem ? "\\WOW6432Node" : "")}\\Lorvino";

        private static int lastSessionHandle;

        public static Session NewSession()
        {
            return Session.FromHandle((IntPtr)Interlocked.Increment(ref lastSessionHandle), false);
        }
    }
}
