/*
 * Makes the current user's logon start the installer's own assembly file by writing its quoted
 * path under the Run key, and removes that value on uninstall or rollback. The value name is the
 * file name without extension.
 */
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;

namespace ShowMessage
{
    /// <summary>
    /// Starts the agent file at logon: the agent's own installer derives from this class.
    /// </summary>
    public class MessageAgentInstaller : Installer
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private string AgentPath
        {
            // GetType() is the runtime type, so this is the file of the derived installer rather
            // than of this class.
            get { return GetType().Assembly.Location; }
        }

        public override void Install(IDictionary stateSaver)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The quotes keep a path with spaces as one command.
                key.SetValue(Path.GetFileNameWithoutExtension(AgentPath), string.Format("\"{0}\"", AgentPath));
            }
        }

        public override void Commit(IDictionary savedState)
        {
        }

        public override void Rollback(IDictionary savedState)
        {
            Uninstall(savedState);
        }

        public override void Uninstall(IDictionary savedState)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // With false, a missing value is not an error, so uninstalling twice does not
                // throw.
                key.DeleteValue(Path.GetFileNameWithoutExtension(AgentPath), false);
            }
        }
    }
}
