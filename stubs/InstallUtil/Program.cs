// Stand-in for Windows' installutil.exe: Mono's own gives installers no Context. It loads the
// assembly, creates each [RunInstaller(true)] installer, gives it a Context whose Parameters come
// from the /name=value arguments, and runs Install, or Uninstall with /u, reporting what fails.
// Usage: mono installutil.exe [/u] [/name=value ...] assembly.exe
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            bool uninstall = args.Any(a => a.Equals("/u", StringComparison.OrdinalIgnoreCase) || a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));
            string[] parameters = args.Where(a => a.StartsWith("/") && a.Contains("=")).ToArray();
            Assembly assembly = Assembly.LoadFrom(args.Last(a => !a.StartsWith("/")));
            int failures = 0;

            foreach (Type type in assembly.GetTypes().Where(t => typeof(Installer).IsAssignableFrom(t) && !t.IsAbstract))
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (run == null || !run.RunInstaller)
                {
                    continue;
                }

                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext(null, new string[0]);
                foreach (string parameter in parameters)
                {
                    installer.Context.Parameters[parameter.Substring(1, parameter.IndexOf('=') - 1)] = parameter.Substring(parameter.IndexOf('=') + 1);
                }
                foreach (Installer child in installer.Installers)
                {
                    child.Context = installer.Context;
                }
                try
                {
                    if (uninstall)
                    {
                        installer.Uninstall(null);
                    }
                    else
                    {
                        installer.Install(new Hashtable());
                    }
                    Console.WriteLine(type.FullName + ": " + (uninstall ? "uninstalled" : "installed"));
                }
                catch (Exception ex)
                {
                    failures++;
                    Console.WriteLine(type.FullName + ": " + (uninstall ? "uninstall" : "install") + " failed: " + (ex.InnerException ?? ex).GetType().Name + ": " + (ex.InnerException ?? ex).Message);
                }
            }
            return failures == 0 ? 0 : 1;
        }
    }
}
