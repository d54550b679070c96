/*
 * Runs the OLDPRODUCTS action while a process named Lorvino.Next is running, made by copying
 * /bin/sleep under that name into a temporary folder and starting it for 60 seconds. The product
 * code file beside that executable decides which entry is dropped; without it the action logs and
 * leaves the list alone, and with no OLDPRODUCTS it sets NOOLDPRODUCTSFOUND.
 */
using Microsoft.Deployment.WindowsInstaller;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace AdvancedInstallerCustomActions.Tests
{
    public class LorvinoReplaceMsiPropertyTests
    {
        [Fact]
        public void RunningLorvinoNextKeepsItsProductOutOfOldProducts()
        {
            var appFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var appPath = Path.Combine(appFolder, "Lorvino.Next");
            File.Copy("/bin/sleep", appPath);
            File.WriteAllText(Path.Combine(appFolder, "CurrentVersionProductCode.txt"), "{B2}");
            var session = Installer.NewSession();
            // {b2} differs from the file's {B2} only in case and is still expected to be removed,
            // while {A1} and {C3} keep their order and the ; separator.
            session["OLDPRODUCTS"] = "{A1};{b2};{C3}";

            using (var app = Process.Start(new ProcessStartInfo(appPath, "60") { UseShellExecute = false }))
            {
                try
                {
                    Assert.Equal(ActionResult.Success, LorvinoReplaceMsiProperty.ReplaceOldProductsForLorvinoNext(session));
                }
                finally
                {
                    // Killing in finally stops the 60-second sleep even when the assert fails, and
                    // the folder can then be deleted.
                    app.Kill();
                    Directory.Delete(appFolder, true);
                }
            }

            Assert.Equal("{A1};{C3}", session["OLDPRODUCTS"]);
        }

        [DllImport("libc")]
        private static extern int dup(int fd);

        [DllImport("libc")]
        private static extern int dup2(int fd, int fd2);

        [Fact]
        public void RunningLorvinoNextWithoutItsProductCodeIsLogged()
        {
            var appFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var appPath = Path.Combine(appFolder, "Lorvino.Next");
            File.Copy("/bin/sleep", appPath);
            var logPath = Path.Combine(appFolder, "log");
            var session = Installer.NewSession();
            session["OLDPRODUCTS"] = "{A1}";

            // The stand-in writes the installer's log to standard output: send it to a file for the action's run.
            var standardOutput = dup(1);
            using (var app = Process.Start(new ProcessStartInfo(appPath, "60") { UseShellExecute = false }))
            using (var log = File.Create(logPath))
            {
                try
                {
                    // Points file descriptor 1 at the log file; the copy taken by dup(1) is what
                    // brings standard output back afterwards.
                    dup2((int)log.SafeFileHandle.DangerousGetHandle(), 1);
                    Assert.Equal(ActionResult.Success, LorvinoReplaceMsiProperty.ReplaceOldProductsForLorvinoNext(session));
                }
                finally
                {
                    // Restored before the process is killed and the log file is disposed, so later
                    // test output does not land in the log.
                    dup2(standardOutput, 1);
                    app.Kill();
                }
            }

            var logged = File.ReadAllText(logPath);
            Directory.Delete(appFolder, true);
            Assert.Contains("Cannot get the product id of a running Lorvino process", logged);
            Assert.Equal("{A1}", session["OLDPRODUCTS"]);
        }

        [Fact]
        public void EmptyOldProductsSetsNoOldProductsFound()
        {
            var session = Installer.NewSession();

            Assert.Equal(ActionResult.Success, LorvinoReplaceMsiProperty.ReplaceOldProductsForLorvinoNext(session));

            Assert.Equal("True", session["NOOLDPRODUCTSFOUND"]);
        }
    }
}
