/*
 * Runs a cmdlet of the ShowMessage module in a new PowerShell instance and hands back its output
 * and that instance, and makes fresh temporary folders. The assembly Guid is the product id the
 * license tests use, and tests run one at a time because they share registry keys and the
 * provider's static debug path.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using ShowMessage;
using Xunit;

[assembly: Guid("6f1c2a57-3d0e-4b8a-9c2f-5e7d1a9b4c30")]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShowMessage.Tests
{
    /// <summary>
    /// Runs a ShowMessage command as the host does: imported, then called by name.
    /// </summary>
    internal static class Shell
    {
        public static (object[] Output, PowerShell PowerShell) Run(string command, params object[] namesAndValues)
        {
            PowerShell powerShell = PowerShell.Create();
            powerShell.AddCommand("Import-Module").AddParameter("Name", typeof(MessageAgent).Assembly.Location).AddStatement();
            powerShell.AddCommand(command);
            for (int index = 0; index < namesAndValues.Length; index += 2)
            {
                // Arguments come as name and value pairs; a switch is passed as true, and a null
                // name adds its value as a positional argument.
                powerShell.AddParameter((string)namesAndValues[index], namesAndValues[index + 1]);
            }
            Collection<PSObject> output = powerShell.Invoke();
            return (output.Select(item => item.BaseObject).ToArray(), powerShell);
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ShowMessageTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
