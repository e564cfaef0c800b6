// Stand-in for System.Configuration.Install.ManagedInstallerClass, whose InstallHelper Mono does not
// implement (and whose AssemblyInstaller never calls an assembly's installers). Compiled into
// ShowMessage, in its namespace, so that Install-MessageAgent binds to it.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace ShowMessage
{
    public static class ManagedInstallerClass
    {
        /// <summary>
        /// Runs the installers of the assembly named by the last argument: /u or /uninstall
        /// uninstalls, other /key=value options go to the installers' context.
        /// </summary>
        public static void InstallHelper(string[] args)
        {
            string path = Path.GetFullPath(args[args.Length - 1]);
            bool uninstall = false;
            InstallContext context = new InstallContext();
            for (int index = 0; index < args.Length - 1; index++)
            {
                string[] option = args[index].TrimStart('/', '-').Split(new char[] { '=' }, 2);
                if (option[0].Equals("u", StringComparison.OrdinalIgnoreCase) || option[0].Equals("uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    uninstall = true;
                }
                else
                {
                    context.Parameters[option[0]] = option.Length > 1 ? option[1] : string.Empty;
                }
            }
            context.Parameters["assemblypath"] = path;

            foreach (Type type in Assembly.LoadFrom(path).GetExportedTypes())
            {
                RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (!typeof(Installer).IsAssignableFrom(type) || type.IsAbstract || runInstaller == null || !runInstaller.RunInstaller)
                {
                    continue;
                }
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                IDictionary state = new Hashtable();
                if (uninstall)
                {
                    installer.Uninstall(state);
                    continue;
                }
                try
                {
                    installer.Install(state);
                }
                catch
                {
                    installer.Rollback(state);
                    throw;
                }
                installer.Commit(state);
            }
        }
    }
}
