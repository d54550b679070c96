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
            return new LogInstallFlowImplementation().PersistLoggingRelatedInformation(new SessionWrapper(session));
        }

        [CustomAction]
        public static ActionResult LogInstallStarted(Session session)
        {
            return new LogInstallFlowImplementation().LogInstallStarted(new SessionWrapper(session));
        }
    }
}
