/*
 * Hosts one shared service object that runs this assembly's dialog cmdlets for remote callers and
 * lets them act on a dialog while it is open. Invoke matches the command name to a cmdlet type,
 * starts a PowerShell run on a pool thread and returns at once. DoCallback then collects the
 * output and parks any still-running AsyncActionState in PendingInvocations under the command's
 * Guid until it ends, then reports the results through the caller's callback channel. While an
 * entry is parked, InvokeControl with the same Guid resolves a member of its IMessageControl
 * through FindMember and calls, reads or sets it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace ShowMessage
{
    /// <summary>
    /// InstanceContextMode.Single makes one instance serve every session, so PendingInvocations is
    /// shared by all callers. It is used both from WCF request threads and from the pool threads
    /// running DoCallback.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class MessageAgentService : IMessageAgent
    {
        /// <summary>
        /// Keyed by RemoteCommand.Guid; an entry lives only while DoCallback waits on an unfinished
        /// invocation, which is the only window in which InvokeControl can reach its control.
        /// </summary>
        private ConcurrentDictionary<Guid, AsyncActionState> PendingInvocations = new ConcurrentDictionary<Guid, AsyncActionState>();

        /// <summary>
        /// Filled on the first lookup and reused afterwards; holds the public ShowDialogCommandBase
        /// subclasses of this assembly that carry a CmdletAttribute.
        /// </summary>
        private static Type[] ShowDialogCommandTypes;

        /// <summary>
        /// Returns a CmdletInfo for the type whose 'Verb-Noun' name equals the given name ignoring
        /// case, or null when none does. For a type declared with verb Show and noun Item,
        /// 'show-item' matches, and the CmdletInfo gets the declared spelling 'Show-Item'.
        /// </summary>
        private static CmdletInfo FindShowMessageCommand(string name)
        {
            if (ShowDialogCommandTypes == null)
            {
                ShowDialogCommandTypes = Array.FindAll(Assembly.GetExecutingAssembly().GetTypes(),
                    (Type type) => { return type.IsPublic && typeof(ShowDialogCommandBase).IsAssignableFrom(type) && Attribute.IsDefined(type, typeof(CmdletAttribute)); });
            }
            foreach (Type type in ShowDialogCommandTypes)
            {
                CmdletAttribute attr = Attribute.GetCustomAttribute(type, typeof(CmdletAttribute)) as CmdletAttribute;
                if (attr != null)
                {
                    string fullName = string.Format("{0}-{1}", attr.VerbName, attr.NounName);
                    if (fullName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return new CmdletInfo(fullName, type);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a RemoteActionState holding null as soon as the run has started, or holding the
        /// exception when the command is a script, names no known cmdlet or cannot be set up. The
        /// cmdlet's real output arrives later through IMessageAgentCallback.InvokeCompleted.
        /// </summary>
        public object Invoke(RemoteCommand command)
        {
            try
            {
                Command RC = command.Command;

                if (RC.IsScript)
                {
                    throw new ArgumentException("Not processing script commands.");
                }

                CmdletInfo cmdletInfo = FindShowMessageCommand(RC.CommandText);
                if (cmdletInfo == null)
                {
                    throw new ArgumentException(string.Format("Unsupported command '{0}'.", RC.CommandText));
                }

                // The run first imports this assembly as a module from its file location, then
                // adds the matched cmdlet and the caller's parameters in their given order.
                PowerShell powerShell = PowerShell.Create();

                powerShell.AddCommand("Import-Module").AddStatement();
                powerShell.AddParameter("Name", Assembly.GetExecutingAssembly().Location);

                powerShell.AddCommand(cmdletInfo).AddStatement();

                foreach (CommandParameter p in RC.Parameters)
                {
                    powerShell.AddParameter(p.Name, p.Value);
                }

                Func<Collection<PSObject>> f = powerShell.Invoke;

                // OperationContext.Current is only set on the thread serving the request, so the
                // callback channel has to be taken here and handed on; DoCallback runs on a pool
                // thread. Without a context the outcome is never reported.
                IMessageAgentCallback callback = OperationContext.Current != null ? OperationContext.Current.GetCallbackChannel<IMessageAgentCallback>() : null;

                // Delegate BeginInvoke runs powerShell.Invoke on a thread-pool thread. The tuple
                // gives DoCallback the command, the delegate (needed for EndInvoke and to reach
                // the PowerShell for disposal) and the callback.
                f.BeginInvoke(DoCallback, new Tuple<RemoteCommand, Func<Collection<PSObject>>, IMessageAgentCallback>(command, f, callback));
                return new RemoteActionState(null);
            }
            catch (Exception ex)
            {
                return new RemoteActionState(ex);
            }
        }

        public void CancelInvoke(RemoteCommand command)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Completion handler for the pool-thread run. If the pending invocation has not
        /// terminated, this thread blocks in Wait until it does, which can last as long as the
        /// dialog stays open. Any exception escaping here is only logged, and the caller then gets
        /// no InvokeCompleted.
        /// </summary>
        private void DoCallback(IAsyncResult ar)
        {
            try
            {
                Tuple<RemoteCommand, Func<Collection<PSObject>>, IMessageAgentCallback> t = ar.AsyncState as Tuple<RemoteCommand, Func<Collection<PSObject>>, IMessageAgentCallback>;

                RemoteCommand command = t != null ? t.Item1 : null;
                // A missing command falls back to Guid.Empty as the key used in
                // PendingInvocations.
                Guid guid = command != null ? command.Guid : Guid.Empty;

                Func<Collection<PSObject>> f = t != null ? t.Item2 : null;
                List<object> results = new List<object>();
                // Starts as an empty collection so that, when EndInvoke throws, the loop below
                // finds no output and the exception is the only result.
                Collection<PSObject> rv = new Collection<PSObject>();
                try
                {
                    rv = f != null ? f.EndInvoke(ar) : null;
                }
                catch (Exception ex)
                {
                    // The command's failure is sent to the caller in place of its output.
                    results.Add(ex);
                }

                AsyncActionState pendingInvocation = null;
                // Null items and null base objects are skipped. With two AsyncActionState outputs
                // only the later one is kept, and neither is added to results here.
                foreach (PSObject pso in rv)
                {
                    object val = pso != null ? pso.BaseObject : null;
                    if (val != null)
                    {
                        if (val is AsyncActionState)
                        {
                            pendingInvocation = val as AsyncActionState;
                        }
                        else
                        {
                            results.Add(val);
                        }
                    }
                }

                if (pendingInvocation != null && !pendingInvocation.IsTerminated)
                {
                    // Indexer assignment overwrites any earlier entry under the same Guid, so a
                    // repeated Guid makes InvokeControl reach the newest invocation.
                    PendingInvocations[guid] = pendingInvocation;
                    MessageAgent.Log(TraceEventType.Information, "Remember pending command: {0}.", guid);
                    // The entry has to stay in the dictionary during this wait, since that is when
                    // InvokeControl looks it up; it is removed right after the invocation ends.
                    pendingInvocation.Wait();
                    AsyncActionState removedInvocation = null;
                    PendingInvocations.TryRemove(guid, out removedInvocation);
                }
                if (pendingInvocation != null)
                {
                    // The ended command's result, warnings and errors.
                    results.Add(pendingInvocation);
                }

                // The command has ended: its PowerShell, whose Invoke f is, is released.
                ((PowerShell)f.Target).Dispose();

                IMessageAgentCallback callback = t != null ? t.Item3 : null;

                // With no callback channel captured by Invoke, the collected results are dropped
                // after disposal.
                if (callback != null)
                {
                    RemoteActionState rs = new RemoteActionState(results);
                    callback.InvokeCompleted(command, rs);
                }
            }
            catch (Exception ex)
            {
                // Failures in collecting or reporting, including a callback that throws, are
                // logged at Information level and go no further.
                MessageAgent.Log(TraceEventType.Information, "Error in DoCallback: {0}", ex.Message);
            }
        }

        private static MemberInfo[] FindMember(object obj, string name, object[] args = null)
        {
            return FindMember(obj != null ? obj.GetType() : null, name, args);
        }

        private static MemberInfo[] GetMembers(object obj)
        {
            return GetMembers(obj != null ? obj.GetType() : null);
        }

        /// <summary>
        /// Narrows the public instance members of the type to those matching a name and, when args
        /// are given, the argument list. An empty array comes back for a null type or an empty
        /// name. Every filter after the first argument filter runs only while more than one
        /// candidate remains and is kept only if it leaves at least one. Callers therefore treat
        /// any length other than 1 as ambiguous or not found.
        /// </summary>
        private static MemberInfo[] FindMember(Type type, string name, object[] args = null)
        {
            if (type == null || string.IsNullOrEmpty(name))
            {
                return new MemberInfo[] { };
            }

            // MemberInfo.ToString() gives a method's signature text, such as 'Void Close()', so a
            // name with a space can pick one overload exactly.
            if (name.IndexOf(' ') >= 0) // Can not be member name. Treat as normal text
            {
                return Array.FindAll(GetMembers(type), (member) => { return member.ToString().Equals(name, StringComparison.Ordinal); }); // Full match, case-sensitive.
            }

            // Process regular member names, match with case first, then ignore case.
            MemberInfo[] matches = Array.FindAll(GetMembers(type), (member) => { return member.Name.Equals(name, StringComparison.OrdinalIgnoreCase); });

            // First argument filter: only methods with at least as many parameters as arguments
            // stay, so properties and fields drop out and the set can become empty. For 'show'
            // with one string argument and candidates Show(), Show(string) and Show(int), Show()
            // is dropped here. Both one-parameter overloads pass the count check below, and the
            // type check then keeps only Show(string).
            if (matches.Length > 1 && args != null)
            {
                matches = Array.FindAll(matches, (member) => { return member is MethodInfo && !((member as MethodInfo).GetParameters().Length < args.Length); });
            }
            if (matches.Length > 1 && args != null)
            {
                MemberInfo[] methods = Array.FindAll(matches, (member) => { return member is MethodInfo && (member as MethodInfo).GetParameters().Length == args.Length; });
                if (methods.Length > 0)
                {
                    matches = methods;
                }
            }
            if (matches.Length > 1 && args != null)
            {
                // A null argument fits any parameter, and other arguments must have exactly the
                // parameter's type, so a derived type or an int for a long parameter does not fit.
                // A method with more parameters than arguments fails because one position lies
                // past the end.
                MemberInfo[] methods = Array.FindAll(matches, (member) =>
                {
                    return member is MethodInfo &&
                        Array.TrueForAll((member as MethodInfo).GetParameters(), (parameter) =>
                        { return parameter.Position < args.Length && (args[parameter.Position] == null || args[parameter.Position].GetType().Equals(parameter.ParameterType)); });
                }
                );
                if (methods.Length > 0)
                {
                    matches = methods;
                }
            }
            if (matches.Length > 1)
            {
                // Last tie-break: keep members whose name matches the requested one in exact case.
                MemberInfo[] matches_case = Array.FindAll(matches, (member) => { return member.Name.Equals(name, StringComparison.Ordinal); });
                if (matches_case.Length > 0)
                {
                    matches = matches_case;
                }
            }

            return matches;
        }

        private static MemberInfo[] GetMembers(Type type)
        {
            if (type == null)
            {
                return new MemberInfo[] { };
            }
            return type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        }

        /// <summary>
        /// Methods are called with args and their return value is passed back. A property or field
        /// is set from args[0] when at least one argument is given, returning null, and read
        /// otherwise. Any other member kind yields null.
        /// </summary>
        private object InvokeControl(IMessageControl control, MemberInfo member, object[] args)
        {
            object obj = null;
            if (member is MethodInfo)
            {
                obj = (member as MethodInfo).Invoke(control, args);
            }
            else if (member is PropertyInfo && args != null && args.Length != 0)
            {
                (member as PropertyInfo).SetValue(control, args[0]);
            }
            else if (member is FieldInfo && args != null && args.Length != 0)
            {
                (member as FieldInfo).SetValue(control, args[0]);
            }
            else if (member is PropertyInfo)
            {
                obj = (member as PropertyInfo).GetValue(control);
            }
            else if (member is FieldInfo)
            {
                obj = (member as FieldInfo).GetValue(control);
            }
            return obj;
        }

        /// <summary>
        /// Lets a caller act on the dialog of a command it started with Invoke, using that
        /// command's Guid. Returns null when no unfinished invocation is parked under the Guid,
        /// when it has no control, or when the name and arguments do not resolve to exactly one
        /// member. Otherwise it returns the member's result wrapped in a RemoteActionState;
        /// exceptions thrown by the member itself reach the caller.
        /// </summary>
        public object InvokeControl(RemoteCommand command)
        {
            object rv = null;

            MessageAgent.Log(TraceEventType.Verbose, "InvokeControl [{0}]: {1}.", command.Guid, command.CommandText);

            AsyncActionState invocation = null;
            if (this.PendingInvocations.TryGetValue(command.Guid, out invocation))
            {
                MessageAgent.Log(TraceEventType.Verbose, "Found in {0}: {1}.", nameof(this.PendingInvocations), invocation.MessageStatus);
            }

            IMessageControl control = invocation != null ? invocation.Control : null;

            if (control != null)
            {
                MessageAgent.Log(TraceEventType.Verbose, "Found IMessageControl '{0}'.", control != null ? control.GetType().Name : "(null)");
                MemberInfo[] members = FindMember(control, command.CommandText, command.Args);
                MessageAgent.Log(TraceEventType.Verbose, "Found member '{0}': {1}.", command.CommandText, members.Length);

                if (members.Length == 1)
                {
                    rv = this.InvokeControl(control, members[0], command.Args);
                    rv = new RemoteActionState(rv);
                }
            }
            else
            {
                MessageAgent.Log(TraceEventType.Verbose, "Found no IMessageControl ({0}).", invocation != null && invocation.Control != null ? invocation.Control.GetType().Name : "null");
            }

            return rv;
        }

        /// <summary>
        /// SessionID and UserName read the host process's own session and Windows account.
        /// </summary>
        public int SessionID
        {
            get
            {
                return Process.GetCurrentProcess().SessionId;
            }
        }

        public string UserName
        {
            get
            {
                return WindowsIdentity.GetCurrent().Name;
            }
        }

        public string Context
        {
            get
            {
                return OperationContext.Current.ToString();
            }
        }

        public int GetSessionID()
        {
            return this.SessionID;
        }

        public string GetUserName()
        {
            return this.UserName;
        }

        public string GetContext()
        {
            return this.Context;
        }

        private IMessageAgentCallback Callback
        {
            get
            {
                return OperationContext.Current.GetCallbackChannel<IMessageAgentCallback>();
            }
        }
    }
}
