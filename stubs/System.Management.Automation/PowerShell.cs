// Stand-in for PowerShell's System.Management.Automation.PowerShell: runs Import-Module and the
// imported cmdlets statement by statement, binding parameters as PowerShell does for the types
// that ShowMessage declares.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Reflection;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private readonly List<Command> commands = new List<Command>();
        private readonly Dictionary<string, Type> importedCmdlets = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        internal Collection<PSObject> Output;

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public bool HadErrors
        {
            get { return Streams.Error.Count > 0; }
        }

        private PowerShell() { }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddCommand(string cmdlet)
        {
            commands.Add(new Command(cmdlet, false));
            return this;
        }

        public PowerShell AddCommand(CommandInfo commandInfo)
        {
            commands.Add(new Command(commandInfo.Name, false) { CommandInfo = (CmdletInfo)commandInfo });
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            commands[commands.Count - 1].Parameters.Add(parameterName, value);
            return this;
        }

        public PowerShell AddArgument(object value)
        {
            return AddParameter(null, value);
        }

        /// <summary>
        /// Returns this and does nothing else, because this stub never pipes one command into the
        /// next; PowerShell pipes commands added with no AddStatement between them.
        /// </summary>
        public PowerShell AddStatement()
        {
            return this;
        }

        /// <summary>
        /// The stand-in runs in the caller's process and opens no runspace, so there is nothing to close.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// A terminating error or any other exception goes into Streams.Error and skips the
        /// commands after it. PowerShell's Invoke throws such errors to the caller instead.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            Output = new Collection<PSObject>();
            foreach (Command command in commands)
            {
                try
                {
                    Run(command);
                }
                catch (TerminatingErrorException e)
                {
                    Streams.Error.Add(e.ErrorRecord);
                    break;
                }
                catch (Exception e)
                {
                    Streams.Error.Add(new ErrorRecord(e, e.GetType().Name, ErrorCategory.NotSpecified, command.CommandText));
                    break;
                }
            }
            return Output;
        }

        private void Run(Command command)
        {
            if (command.CommandInfo == null && command.CommandText.Equals("Import-Module", StringComparison.OrdinalIgnoreCase))
            {
                CommandParameter name = command.Parameters.FirstOrDefault(p => p.Name == null || p.Name.Equals("Name", StringComparison.OrdinalIgnoreCase));
                Import(Assembly.LoadFrom(Convert.ToString(name.Value, CultureInfo.InvariantCulture)));
                return;
            }
            Type type = command.CommandInfo != null ? command.CommandInfo.ImplementingType : null;
            if (type == null && !importedCmdlets.TryGetValue(command.CommandText, out type))
            {
                throw new ArgumentException(string.Format("The term '{0}' is not recognized as the name of a cmdlet.", command.CommandText));
            }
            Cmdlet cmdlet = (Cmdlet)Activator.CreateInstance(type);
            cmdlet.Runtime = this;
            Bind(cmdlet, command);
            cmdlet.Run();
        }

        private void Import(Assembly assembly)
        {
            foreach (Type type in assembly.GetExportedTypes())
            {
                CmdletAttribute attribute = (CmdletAttribute)Attribute.GetCustomAttribute(type, typeof(CmdletAttribute));
                if (attribute != null && typeof(Cmdlet).IsAssignableFrom(type))
                {
                    importedCmdlets[attribute.VerbName + "-" + attribute.NounName] = type;
                }
            }
        }

        private static void Bind(Cmdlet cmdlet, Command command)
        {
            Type type = cmdlet.GetType();
            MemberInfo[] members = type.GetMembers(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => (m is FieldInfo || m is PropertyInfo) && m.IsDefined(typeof(ParameterAttribute), true)).ToArray();
            InvocationInfo invocation = new InvocationInfo { MyCommand = command.CommandInfo ?? new CmdletInfo(command.CommandText, type) };
            List<object> positional = new List<object>();

            foreach (CommandParameter parameter in command.Parameters)
            {
                if (parameter.Name == null)
                {
                    positional.Add(parameter.Value);
                    continue;
                }
                // -Verbose and -WhatIf are accepted for every cmdlet, while PowerShell offers
                // -WhatIf only where the Cmdlet attribute sets SupportsShouldProcess. Other common
                // parameters, such as -Debug, are not known here at all.
                if (parameter.Name.Equals("Verbose", StringComparison.OrdinalIgnoreCase) || parameter.Name.Equals("WhatIf", StringComparison.OrdinalIgnoreCase))
                {
                    SwitchParameter value = (SwitchParameter)ConvertTo(parameter.Value, typeof(SwitchParameter));
                    if (parameter.Name.Equals("Verbose", StringComparison.OrdinalIgnoreCase)) cmdlet.Verbose = value.IsPresent; else cmdlet.WhatIf = value.IsPresent;
                    invocation.BoundParameters[parameter.Name] = value;
                    continue;
                }
                // A name must match a member in full, apart from case, while PowerShell also
                // accepts a unique prefix or an alias.
                MemberInfo member = members.FirstOrDefault(m => m.Name.Equals(parameter.Name, StringComparison.OrdinalIgnoreCase));
                if (member == null)
                {
                    throw new ArgumentException(string.Format("A parameter cannot be found that matches parameter name '{0}'.", parameter.Name));
                }
                SetValue(cmdlet, member, parameter.Value, invocation);
            }

            MemberInfo[] byPosition = members.Where(m => GetAttribute(m).Position != int.MinValue && !invocation.BoundParameters.ContainsKey(m.Name))
                .OrderBy(m => GetAttribute(m).Position).ToArray();
            int index = 0;
            for (; index < positional.Count && index < byPosition.Length; index++)
            {
                SetValue(cmdlet, byPosition[index], positional[index], invocation);
            }
            if (index < positional.Count)
            {
                MemberInfo remaining = members.FirstOrDefault(m => GetAttribute(m).ValueFromRemainingArguments);
                if (remaining == null)
                {
                    throw new ArgumentException(string.Format("A positional parameter cannot be found that accepts argument '{0}'.", positional[index]));
                }
                SetValue(cmdlet, remaining, positional.Skip(index).ToArray(), invocation);
            }

            string[] missing = members.Where(m => GetAttribute(m).Mandatory && !invocation.BoundParameters.ContainsKey(m.Name)).Select(m => m.Name).ToArray();
            if (missing.Length > 0)
            {
                throw new ArgumentException(string.Format("Cannot process command because of one or more missing mandatory parameters: {0}.", string.Join(" ", missing)));
            }
            PSCmdlet psCmdlet = cmdlet as PSCmdlet;
            if (psCmdlet != null)
            {
                psCmdlet.MyInvocation = invocation;
            }
        }

        private static ParameterAttribute GetAttribute(MemberInfo member)
        {
            return (ParameterAttribute)Attribute.GetCustomAttribute(member, typeof(ParameterAttribute), true);
        }

        private static void SetValue(Cmdlet cmdlet, MemberInfo member, object value, InvocationInfo invocation)
        {
            foreach (ArgumentTransformationAttribute transformation in member.GetCustomAttributes(typeof(ArgumentTransformationAttribute), true))
            {
                value = transformation.Transform(new EngineIntrinsics(), value);
            }
            FieldInfo field = member as FieldInfo;
            Type type = field != null ? field.FieldType : ((PropertyInfo)member).PropertyType;
            try
            {
                value = ConvertTo(value, type);
            }
            catch (Exception e)
            {
                throw new ArgumentException(string.Format("Cannot bind parameter '{0}'. Cannot convert value \"{1}\" to type \"{2}\": {3}", member.Name, value, type, e.Message), e);
            }
            if (field != null)
            {
                field.SetValue(cmdlet, value);
            }
            else
            {
                ((PropertyInfo)member).SetValue(cmdlet, value);
            }
            invocation.BoundParameters[member.Name] = value;
        }

        private static object ConvertTo(object value, Type type)
        {
            if (value is PSObject)
            {
                value = ((PSObject)value).BaseObject;
            }
            if (type == typeof(SwitchParameter))
            {
                return new SwitchParameter(value == null || (value is SwitchParameter ? ((SwitchParameter)value).IsPresent : Convert.ToBoolean(value, CultureInfo.InvariantCulture)));
            }
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type.IsArray)
            {
                IEnumerable items = value is string || !(value is IEnumerable) ? new object[] { value } : (IEnumerable)value;
                object[] converted = items.Cast<object>().Select(item => ConvertTo(item, type.GetElementType())).ToArray();
                Array array = Array.CreateInstance(type.GetElementType(), converted.Length);
                Array.Copy(converted, array, converted.Length);
                return array;
            }
            TypeConverter converter = TypeDescriptor.GetConverter(type);
            if (converter.CanConvertFrom(value.GetType()))
            {
                return converter.ConvertFrom(null, CultureInfo.InvariantCulture, value);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public class PSDataStreams
    {
        public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();

        public Collection<WarningRecord> Warning { get; } = new Collection<WarningRecord>();

        public Collection<VerboseRecord> Verbose { get; } = new Collection<VerboseRecord>();
    }
}
