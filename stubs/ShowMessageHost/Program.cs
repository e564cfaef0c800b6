// Stand-in for the PowerShell console: imports ShowMessage.dll, runs one command given as
// "Verb-Noun -Name value -Switch positional ..." and prints what it writes.
using System;
using System.IO;
using System.Management.Automation;
using ShowMessage;

namespace ShowMessageHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            PowerShell powerShell = PowerShell.Create();
            powerShell.AddCommand("Import-Module").AddParameter("Name", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShowMessage.dll")).AddStatement();
            powerShell.AddCommand(args[0]);
            for (int index = 1; index < args.Length; index++)
            {
                if (args[index].Length > 1 && args[index][0] == '-')
                {
                    // A word starting with a dash takes the next word as its value unless that
                    // word starts with a dash, even when the parameter is a switch; the PowerShell
                    // console never gives a switch the next word as its value.
                    bool hasValue = index + 1 < args.Length && !args[index + 1].StartsWith("-", StringComparison.Ordinal);
                    powerShell.AddParameter(args[index].Substring(1), hasValue ? args[++index] : (object)true);
                }
                else
                {
                    powerShell.AddArgument(args[index]);
                }
            }
            foreach (PSObject output in powerShell.Invoke())
            {
                AsyncActionState state = output.BaseObject as AsyncActionState;
                if (state != null)
                {
                    state.Wait();
                }
                Console.WriteLine(state != null ? state.Result : output);
            }
            foreach (VerboseRecord record in powerShell.Streams.Verbose)
            {
                Console.WriteLine("VERBOSE: {0}", record.Message);
            }
            foreach (WarningRecord record in powerShell.Streams.Warning)
            {
                Console.WriteLine("WARNING: {0}", record.Message);
            }
            foreach (ErrorRecord record in powerShell.Streams.Error)
            {
                Console.WriteLine("ERROR: {0}", record);
            }
            return powerShell.HadErrors ? 1 : 0;
        }
    }
}
