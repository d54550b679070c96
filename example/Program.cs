using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Linq;
using System.Reflection;

namespace AdvancedInstallerCustomActions.Example
{
    // Does the installer's part and no more: opens one session over Windows Installer (here its stand-in),
    // sets each NAME=VALUE argument as a property and calls each named Class.Method custom action in order.
    public static class Program
    {
        public static int Main(string[] args)
        {
            var session = Session.FromHandle((IntPtr)1, false);
            var customActions = typeof(LogInstallFlow).Assembly.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .Where(method => method.IsDefined(typeof(CustomActionAttribute), false))
                .ToList();

            foreach (var arg in args)
            {
                var separator = arg.IndexOf('=');
                if (separator > 0)
                {
                    session[arg.Substring(0, separator)] = arg.Substring(separator + 1);
                    continue;
                }

                var customAction = customActions.FirstOrDefault(method => method.DeclaringType.Name + "." + method.Name == arg);
                if (customAction == null)
                {
                    Console.Error.WriteLine("No custom action named " + arg);
                    return 1;
                }

                Console.WriteLine(arg + " returned " + customAction.Invoke(null, new object[] { session }));
            }

            return 0;
        }
    }
}
