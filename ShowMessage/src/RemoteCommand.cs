/*
 * Carries a PowerShell command across WCF as a Guid, a command name and a Base64 text of its named
 * parameters, since only those three properties are data members. On the sending side it wraps a
 * live Command and reads the name and parameters from it. On the receiving side the serializer
 * fills the backing fields, and the Command property builds a fresh Command from them. Parameters
 * go through BinaryFormatter, and reading them back accepts only the simple types ParametersBinder
 * allows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace ShowMessage
{
    [Serializable, DataContract]
    public class RemoteCommand
    {
        private Guid guidField = Guid.Empty;

        /// <summary>
        /// When set, this Command takes precedence over commandTextField and parametersField for
        /// CommandText and Parameters, and those setters then have no visible effect.
        /// </summary>
        private Command commandField;
        private string commandTextField;
        private List<Tuple<string, object>> parametersField;

        /// <summary>
        /// Returns the wrapped Command if there is one, and null when there is no name. Otherwise
        /// it builds a new Command on every read, so changes made to a returned Command are not
        /// kept.
        /// </summary>
        public Command Command
        {
            get
            {
                if (commandField != null)
                {
                    return commandField;
                }
                if (string.IsNullOrEmpty(commandTextField))
                {
                    return null;
                }
                Command command = new Command(commandTextField, isScript: false);
                SetParameters(command, parametersField);
                return command;
            }
            private set
            {
                commandField = value;
            }
        }

        [DataMember]
        public Guid Guid
        {
            get
            {
                return guidField;
            }
            set
            {
                guidField = value;
            }
        }

        [DataMember]
        public string CommandText
        {
            get
            {
                return
                    commandField == null ? commandTextField :
                    commandField.CommandText;
            }
            set
            {
                commandTextField = value;
            }
        }

        /// <summary>
        /// With a wrapped Command this builds a new list on each read, so adding to it changes
        /// nothing. Without one, the stored list itself is returned and can be edited, which the
        /// third constructor relies on.
        /// </summary>
        public List<Tuple<string, object>> Parameters
        {
            get
            {
                return
                    commandField == null ? parametersField :
                    GetParameters(commandField);
            }
            set
            {
                parametersField = value;
            }
        }

        /// <summary>
        /// Parameter values in order with names dropped, used as positional arguments for a control
        /// member; empty, never null, when there are no parameters.
        /// </summary>
        public object[] Args
        {
            get
            {
                List<object> args = new List<object>();
                List<Tuple<string, object>> parameters = this.Parameters;
                if (parameters != null)
                {
                    foreach (Tuple<string, object> argument in parameters)
                    {
                        args.Add(argument.Item2);
                    }
                }
                return args.ToArray();
            }
        }

        /// <summary>
        /// Writes an empty string when Parameters is null and reads null or empty text back as
        /// null, so a missing list survives the round trip.
        /// </summary>
        [DataMember]
        public string Base64ParametersString
        {
            get
            {
                return ToBase64String(this.Parameters);
            }
            set
            {
                this.Parameters = FromBase64String(value);
            }
        }

        /// <summary>
        /// Limits deserialization to the types IsAllowed accepts; any other type named in the
        /// stream makes Deserialize throw SerializationException.
        /// </summary>
        private sealed class ParametersBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
                if (type == null || !IsAllowed(type))
                {
                    throw new SerializationException(string.Format("Type '{0}' is not allowed.", typeName));
                }
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                // Arrays are judged by their innermost element type, so int[][] passes and
                // object[] does not.
                while (type.IsArray)
                {
                    type = type.GetElementType();
                }
                return type.IsPrimitive || type.IsEnum ||
                    type == typeof(string) || type == typeof(decimal) ||
                    type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid) ||
                    type == typeof(List<Tuple<string, object>>) || type == typeof(Tuple<string, object>);
            }
        }

        /// <summary>
        /// Malformed Base64 throws FormatException from Convert. The binder has to be set before
        /// Deserialize for the type check to apply.
        /// </summary>
        protected internal static List<Tuple<string, object>> FromBase64String(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            byte[] bytes = Convert.FromBase64String(value);
            MemoryStream stream = new MemoryStream(bytes);
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Binder = new ParametersBinder();
            return ((List<Tuple<string, object>>)formatter.Deserialize(stream));
        }

        /// <summary>
        /// Writing uses no binder, so values of types the reading side rejects still serialize here
        /// and only fail when read back.
        /// </summary>
        protected internal static string ToBase64String(List<Tuple<string, object>> value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            MemoryStream stream = new MemoryStream();
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Serialize(stream, value);
            return Convert.ToBase64String(stream.ToArray());
        }

        protected internal static List<Tuple<string, object>> ConvertToParameters(object value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// SwitchParameter values become their IsPresent bool, which ParametersBinder accepts while
        /// SwitchParameter itself is not on its list. A null command gives null.
        /// </summary>
        protected internal static List<Tuple<string, object>> GetParameters(Command command)
        {
            if (command == null)
            {
                return null;
            }
            List<Tuple<string, object>> rv = new List<Tuple<string, object>>();
            foreach (CommandParameter parameter in command.Parameters)
            {
                object pv = parameter.Value;
                if (pv is SwitchParameter)
                {
                    pv = ((SwitchParameter)pv).IsPresent;
                }
                rv.Add(new Tuple<string, object>(parameter.Name, pv));
            }
            return rv;
        }

        /// <summary>
        /// Adds to whatever parameters the command already has; a null list adds nothing, and a
        /// null command throws.
        /// </summary>
        protected internal static void AppendParameters(Command command, List<Tuple<string, object>> parameters)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            if (parameters == null)
            {
                return;
            }
            foreach (Tuple<string, object> parameter in parameters)
            {
                command.Parameters.Add(parameter.Item1, parameter.Item2);
            }
        }

        /// <summary>
        /// Clears first, so the command ends up with exactly the given parameters, or none for a
        /// null list.
        /// </summary>
        protected internal static void SetParameters(Command command, List<Tuple<string, object>> parameters)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            command.Parameters.Clear();
            AppendParameters(command, parameters);
        }

        /// <summary>
        /// Gives the command a new random Guid, which the service later uses as the key of its
        /// pending invocation.
        /// </summary>
        public RemoteCommand(Command command)
            : this(Guid.NewGuid(), command)
        {
        }

        public RemoteCommand(Guid guid, Command command)
        {
            this.Guid = guid;
            this.Command = command;
        }

        /// <summary>
        /// Copies the given parameters into a new list, so later changes to the source are not
        /// seen; a null sequence gives an empty list rather than null.
        /// </summary>
        public RemoteCommand(Guid guid, string commandText, IEnumerable<Tuple<string, object>> parameters)
        {
            this.Guid = guid;
            this.CommandText = commandText;
            this.Parameters = new List<Tuple<string, object>>();
            if (parameters != null)
            {
                this.Parameters.AddRange(parameters);
            }
        }
    }
}
