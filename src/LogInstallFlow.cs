/*
 * Exposes two MSI custom-action entry points, each wrapping the installer Session in a
 * SessionWrapper and passing it to a new LogInstallFlowImplementation, whose ActionResult is
 * returned unchanged.
 */
using Microsoft.Deployment.WindowsInstaller;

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
