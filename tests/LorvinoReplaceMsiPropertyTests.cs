using Microsoft.Deployment.WindowsInstaller;
using System.Diagnostics;
using System.IO;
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
            session["OLDPRODUCTS"] = "{A1};{b2};{C3}";

            using (var app = Process.Start(new ProcessStartInfo(appPath, "60") { UseShellExecute = false }))
            {
                try
                {
                    Assert.Equal(ActionResult.Success, LorvinoReplaceMsiProperty.ReplaceOldProductsForLorvinoNext(session));
                }
                finally
                {
                    app.Kill();
                    Directory.Delete(appFolder, true);
                }
            }

            Assert.Equal("{A1};{C3}", session["OLDPRODUCTS"]);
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
