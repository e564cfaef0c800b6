// Stand-in for PowerShell's System.Management.Automation.Runspaces: a command with its parameters.
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public class Command
    {
        public string CommandText { get; private set; }

        public bool IsScript { get; private set; }

        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();

        internal CmdletInfo CommandInfo;

        public Command(string command, bool isScript)
        {
            CommandText = command;
            // Only stored: Invoke still runs the text as a command name, where PowerShell would
            // run it as script.
            IsScript = isScript;
        }
    }

    public class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name, object value)
        {
            Add(new CommandParameter(name, value));
        }
    }

    public class CommandParameter
    {
        public string Name { get; private set; }

        public object Value { get; private set; }

        public CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}
