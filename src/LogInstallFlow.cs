using Microsoft.Deployment.WindowsInstaller;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;

namespace AdvancedInstallerCustomActions
{
    public class LogInstallFlow
    {
        [CustomAction]
        public static ActionResult PersistLoggingRelatedInformation(Session session)
        {
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult LogInstallStarted(Session session)
        {
            return ActionResult.Success;
        }
    }
}
