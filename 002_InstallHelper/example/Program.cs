// Does the installer's part for one custom action: gives it a real DTF Session on the Windows
// Installer stand-in (stubs/native/msi.c) holding the properties it was told, runs it, and prints
// the result. The stand-in prints the log lines and property changes.
// usage: RunAction.exe ACTIONNAME [NAME=VALUE ...]
using System;
using System.Linq;
using System.Reflection;
using InstallHelper;
using Microsoft.Deployment.WindowsInstaller;

// The product version that BackupPreviousConfig and RestorePreviousConfig name the backup after.
[assembly: AssemblyInformationalVersion(Talvivel.Version.PRODUCT_VERSION)]

static class Program
{
    static int Main(string[] args)
    {
        MethodInfo action = args.Length == 0 ? null : typeof(CustomActions).Assembly.GetTypes()
            .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .FirstOrDefault(method => method.Name == args[0] && method.IsDefined(typeof(CustomActionAttribute)));
        if (action == null)
        {
            Console.Error.WriteLine("usage: RunAction.exe ACTIONNAME [NAME=VALUE ...]");
            return 2;
        }

        // The stand-in keeps one session; any handle that is not one of its records names it.
        Session session = Session.FromHandle((IntPtr)1, false);
        foreach (string property in args.Skip(1))
        {
            int equals = property.IndexOf('=');
            session[property.Substring(0, equals)] = property.Substring(equals + 1);
        }

        ActionResult result = (ActionResult)action.Invoke(null, new object[] { session });
        Console.WriteLine(result);
        return result == ActionResult.Success ? 0 : 1;
    }
}
