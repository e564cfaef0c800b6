// Stand-in for PowerShell's System.Management.Automation: the cmdlet base classes, the attributes
// and the records that ShowMessage uses, doing their work without a PowerShell host.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management.Automation
{
    public abstract class Cmdlet
    {
        internal PowerShell Runtime;
        internal bool WhatIf;
        internal bool Verbose;

        protected virtual void BeginProcessing() { }

        protected virtual void ProcessRecord() { }

        protected virtual void EndProcessing() { }

        internal void Run()
        {
            BeginProcessing();
            ProcessRecord();
            EndProcessing();
        }

        public void WriteObject(object sendToPipeline)
        {
            Runtime.Output.Add(sendToPipeline as PSObject ?? new PSObject(sendToPipeline));
        }

        public void WriteError(ErrorRecord errorRecord)
        {
            Runtime.Streams.Error.Add(errorRecord);
        }

        public void ThrowTerminatingError(ErrorRecord errorRecord)
        {
            throw new TerminatingErrorException(errorRecord);
        }

        public void WriteWarning(string text)
        {
            Runtime.Streams.Warning.Add(new WarningRecord(text));
        }

        public void WriteVerbose(string text)
        {
            // Only the -Verbose switch turns on verbose output here, while PowerShell also writes
            // it when $VerbosePreference asks for it.
            if (Verbose)
            {
                Runtime.Streams.Verbose.Add(new VerboseRecord(text));
            }
        }

        /// <summary>
        /// This stub never prompts and returns true whenever -WhatIf is absent, while PowerShell
        /// may ask for confirmation, depending on -Confirm, the cmdlet's ConfirmImpact and
        /// $ConfirmPreference.
        /// </summary>
        public bool ShouldProcess(string target, string action)
        {
            if (WhatIf)
            {
                Console.WriteLine("What if: Performing the operation \"{0}\" on target \"{1}\".", action, target);
            }
            return !WhatIf;
        }
    }

    internal class TerminatingErrorException : Exception
    {
        public ErrorRecord ErrorRecord { get; private set; }

        public TerminatingErrorException(ErrorRecord errorRecord) : base(errorRecord.ToString(), errorRecord.Exception)
        {
            ErrorRecord = errorRecord;
        }
    }

    public abstract class PSCmdlet : Cmdlet
    {
        public SessionState SessionState { get; } = new SessionState();

        public InvocationInfo MyInvocation { get; internal set; }
    }

    public class InvocationInfo
    {
        public CommandInfo MyCommand { get; internal set; }

        public Dictionary<string, object> BoundParameters { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    public class SessionState
    {
        public PathIntrinsics Path { get; } = new PathIntrinsics();
    }

    public class PathIntrinsics
    {
        /// <summary>
        /// Gives the process's working directory, while PowerShell gives the session's current
        /// location, which can differ from it.
        /// </summary>
        public PathInfo CurrentFileSystemLocation
        {
            get { return new PathInfo(Environment.CurrentDirectory); }
        }

        /// <summary>
        /// Combines the path with the process directory and resolves no PowerShell drive or
        /// provider path, while PowerShell resolves against the session's location and its drives.
        /// </summary>
        public string GetUnresolvedProviderPathFromPSPath(string path)
        {
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(Environment.CurrentDirectory, path));
        }
    }

    public class PathInfo
    {
        public string ProviderPath { get; private set; }

        internal PathInfo(string providerPath)
        {
            ProviderPath = providerPath;
        }
    }

    public abstract class CommandInfo
    {
        public string Name { get; private set; }

        protected CommandInfo(string name)
        {
            Name = name;
        }
    }

    public class CmdletInfo : CommandInfo
    {
        public Type ImplementingType { get; private set; }

        public CmdletInfo(string name, Type implementingType) : base(name)
        {
            ImplementingType = implementingType;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public string VerbName { get; private set; }

        public string NounName { get; private set; }

        public bool SupportsShouldProcess { get; set; }

        public ConfirmImpact ConfirmImpact { get; set; }

        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ParameterAttribute : Attribute
    {
        public bool Mandatory { get; set; }

        public int Position { get; set; } = int.MinValue;

        public bool ValueFromRemainingArguments { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public abstract class ArgumentTransformationAttribute : Attribute
    {
        public abstract object Transform(EngineIntrinsics engineIntrinsics, object inputData);
    }

    public class EngineIntrinsics
    {
        internal EngineIntrinsics() { }
    }

    public enum ConfirmImpact { None, Low, Medium, High }

    public static class VerbsCommon
    {
        public const string New = "New";
        public const string Show = "Show";
    }

    public static class VerbsLifecycle
    {
        public const string Install = "Install";
    }

    public struct SwitchParameter
    {
        public bool IsPresent { get; private set; }

        public SwitchParameter(bool isPresent)
        {
            IsPresent = isPresent;
        }

        public bool ToBool()
        {
            return IsPresent;
        }

        public static implicit operator SwitchParameter(bool value)
        {
            return new SwitchParameter(value);
        }

        public override string ToString()
        {
            return IsPresent.ToString();
        }
    }

    /// <summary>
    /// Only one category exists here, while PowerShell's enum has many.
    /// </summary>
    public enum ErrorCategory { NotSpecified }

    [Serializable]
    public class ErrorRecord
    {
        public Exception Exception { get; private set; }

        /// <summary>
        /// Only the exception is kept, while PowerShell's ErrorRecord also stores the error ID, the
        /// category and the target object.
        /// </summary>
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception;
        }

        public override string ToString()
        {
            return Exception.Message;
        }
    }

    [Serializable]
    public abstract class InformationalRecord
    {
        public string Message { get; private set; }

        internal InformationalRecord(string message)
        {
            Message = message;
        }

        public override string ToString()
        {
            return Message;
        }
    }

    [Serializable]
    public class WarningRecord : InformationalRecord
    {
        public WarningRecord(string message) : base(message) { }
    }

    [Serializable]
    public class VerboseRecord : InformationalRecord
    {
        public VerboseRecord(string message) : base(message) { }
    }

    public class PSObject
    {
        public object BaseObject { get; private set; }

        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public override string ToString()
        {
            return BaseObject == null ? string.Empty : BaseObject.ToString();
        }
    }

    public abstract class PSPropertyInfo
    {
        public string Name { get; protected set; }

        public abstract object Value { get; set; }
    }

    public class PSNoteProperty : PSPropertyInfo
    {
        public PSNoteProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public override object Value { get; set; }
    }

    public class PSVariable
    {
        public string Name { get; private set; }

        public object Value { get; set; }

        public PSVariable(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    public class MethodInvocationException : Exception
    {
        public MethodInvocationException() { }
    }
}
