/*
 * Drives the Install-MessageAgent cmdlet through Shell.Run and checks its effect in the current
 * user's Run registry key, where the tests expect a value named after the agent file without its
 * extension. Installing writes the agent at Path and registers its quoted path, passing /u through
 * InstallArgs removes that value, and a file that is not an agent or a WhatIf run registers
 * nothing.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace ShowMessage.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// A null result means no such value, which the tests read as not registered; CreateSubKey
        /// opens the key, creating it if needed, so a missing Run key also gives null.
        /// </summary>
        private static object RunValue(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                return key.GetValue(name);
            }
        }

        [Fact]
        public void InstallRegistersTheAgentAtLogonAndUninstallRemovesIt()
        {
            string path = Path.Combine(Shell.TempFolder(), "InstalledAgent.exe");
            // PassThru makes the cmdlet emit the installed file, which the test expects as exactly
            // one FileInfo.
            var install = Shell.Run("Install-MessageAgent", "Path", path, "PassThru", true);
            Assert.Empty(install.PowerShell.Streams.Error);
            Assert.Equal(path, ((FileInfo)install.Output.Single()).FullName);
            Assert.Equal("\"" + path + "\"", RunValue("InstalledAgent"));

            Shell.Run("Install-MessageAgent", "Path", path, "InstallArgs", new[] { "/u" });
            Assert.Null(RunValue("InstalledAgent"));
        }

        [Fact]
        public void RemainingArgsFollowInstallArgs()
        {
            string path = Path.Combine(Shell.TempFolder(), "ArgsAgent.exe");
            Shell.Run("Install-MessageAgent", "Path", path);
            Assert.NotNull(RunValue("ArgsAgent"));
            // InstallArgs come first and the agent's path last, so /u given as a trailing word uninstalls.
            var uninstall = Shell.Run("Install-MessageAgent", "Path", path, "InstallArgs", new[] { "/LogFile=" }, null, "/u");
            Assert.Empty(uninstall.PowerShell.Streams.Error);
            Assert.Null(RunValue("ArgsAgent"));
        }

        [Fact]
        public void ForeignFilesAndWhatIfInstallNothing()
        {
            string folder = Shell.TempFolder();
            string text = Path.Combine(folder, "TextAgent.exe");
            // A text file with an .exe name is refused with an error in the stream rather than an
            // exception.
            File.WriteAllText(text, "hello");
            var foreign = Shell.Run("Install-MessageAgent", "Path", text);
            Assert.StartsWith(string.Format("Invalid agent file '{0}': ", text), foreign.PowerShell.Streams.Error.Single().ToString());
            Assert.Null(RunValue("TextAgent"));

            string whatIf = Path.Combine(folder, "WhatIfAgent.exe");
            Shell.Run("Install-MessageAgent", "Path", whatIf, "WhatIf", true);
            Assert.False(File.Exists(whatIf));
            Assert.Null(RunValue("WhatIfAgent"));
        }
    }
}
