/*
 * Base of PowerShell commands that show a dialog, choosing where the derived ShowDialog runs.
 * Spawn sends the command to a new agent process, the runspace path reruns it in a nested
 * PowerShell, the task path runs it on a background STA thread and returns an AsyncActionState at
 * once, and otherwise it runs synchronously and its state is written afterwards. Both the spawn
 * and runspace paths drop their own switch and add UseTask, so the other side takes the thread
 * path.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ShowMessage
{
    /// <summary>
    /// Shows a dialog on the calling thread, on a task, in another runspace or in a spawned agent.
    /// </summary>
    public abstract class ShowDialogCommandBase : PSCmdlet
    {
        /// <summary>
        /// How long the dialog stays; zero means no limit.
        /// </summary>
        [Parameter(Mandatory = false)]
        public TimeSpan Timeout = TimeSpan.Zero;

        protected abstract string DialogCaption { get; }

        protected abstract bool DoSpawn { get; }

        protected abstract bool DoUseRunspace { get; }

        protected abstract bool DoUseTask { get; }

        /// <summary>
        /// Fills the state's data and Result; exceptions it throws are caught in ProcessRecord and
        /// kept as non-terminating errors.
        /// </summary>
        protected abstract void ShowDialog(ActionState actionState);

        /// <summary>
        /// A non-null type means the dialog has a control, so the thread and spawn paths wait until
        /// it can be driven before returning the state.
        /// </summary>
        protected virtual Type GetControlType()
        {
            return null;
        }

        protected override void ProcessRecord()
        {
            // Checked in this order, so DoSpawn wins over UseRunspace and UseTask.
            if (DoSpawn)
            {
                WriteObject(Spawn());
            }
            else if (DoUseRunspace)
            {
                PowerShell powerShell = PowerShell.Create();
                powerShell.AddCommand(MyInvocation.MyCommand);
                foreach (KeyValuePair<string, object> parameter in MyInvocation.BoundParameters)
                {
                    // Dropping UseRunspace keeps the nested command from opening yet another
                    // runspace.
                    if (!parameter.Key.Equals("UseRunspace", StringComparison.OrdinalIgnoreCase))
                    {
                        powerShell.AddParameter(parameter.Key, parameter.Value);
                    }
                }
                powerShell.AddParameter("UseTask", true);
                // Invoke blocks until the nested pipeline ends; its errors are forwarded only
                // after all its output.
                foreach (PSObject output in powerShell.Invoke())
                {
                    WriteObject(output.BaseObject);
                }
                foreach (ErrorRecord error in powerShell.Streams.Error)
                {
                    WriteError(error);
                }
            }
            else if (DoUseTask)
            {
                AsyncActionState state = new AsyncActionState();
                Thread thread = new Thread(() =>
                {
                    try
                    {
                        ShowDialog(state);
                    }
                    catch (Exception e)
                    {
                        // The exception stays in the state instead of escaping the thread, and
                        // Terminate still runs, so Wait returns.
                        state.Append(new ErrorData(e, false));
                    }
                    state.Terminate();
                });
                // The dialog's UI runs on this thread, and Windows UI components expect a
                // single-threaded apartment.
                thread.SetApartmentState(ApartmentState.STA);
                // A background thread does not keep the process alive on its own.
                thread.IsBackground = true;
                thread.Start();
                if (GetControlType() != null)
                {
                    // Returns once ShowDialog has set Control or has already ended.
                    state.WaitForControl();
                }
                WriteObject(state);
            }
            else
            {
                ActionState state = new ActionState();
                try
                {
                    ShowDialog(state);
                }
                catch (Exception e)
                {
                    state.Append(new ErrorData(e, false));
                }
                WriteState(state);
            }
        }

        /// <summary>
        /// Writes the appended data to the pipeline and the streams, then the result.
        /// </summary>
        private void WriteState(ActionState state)
        {
            // Items are written in the order they were appended; a terminating error throws, so
            // later items and Result are not written.
            foreach (ResultData data in state.GetComplexData())
            {
                OutputData output = data as OutputData;
                ErrorData error = data as ErrorData;
                TextData text = data as TextData;
                if (output != null && output.ToComplexData)
                {
                    // Writes a named note property instead of the bare value.
                    WriteObject(new PSNoteProperty(output.PropertyName, output.Data));
                }
                else if (output != null && output.ToVariables)
                {
                    WriteObject(new PSVariable(output.PropertyName, output.Data));
                }
                else if (output != null)
                {
                    WriteObject(output.Data);
                }
                else if (error != null && error.IsTerminating)
                {
                    ThrowTerminatingError(error.ErrorRecord);
                }
                else if (error != null)
                {
                    WriteError(error.ErrorRecord);
                }
                else if (text != null && text.Record is WarningRecord)
                {
                    WriteWarning(text.Record.Message);
                }
                else if (text != null)
                {
                    // Informational records other than warnings go to the verbose stream as their
                    // message text.
                    WriteVerbose(Convert.ToString(text.Data));
                }
            }
            // Result comes last and only when set.
            if (state.Result != null)
            {
                WriteObject(state.Result);
            }
        }

        /// <summary>
        /// Sends this command, with -UseTask in place of -Spawn, to a new agent process.
        /// </summary>
        private AsyncActionState Spawn()
        {
            // Port 0 lets the system choose a free loopback port; the listener is stopped at once
            // so the agent can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Command command = new Command(MyInvocation.MyCommand.Name, false);
            foreach (KeyValuePair<string, object> parameter in MyInvocation.BoundParameters)
            {
                if (!parameter.Key.Equals("Spawn", StringComparison.OrdinalIgnoreCase))
                {
                    command.Parameters.Add(parameter.Key, parameter.Value);
                }
            }
            command.Parameters.Add("UseTask", true);
            RemoteCommand remoteCommand = new RemoteCommand(command);

            AsyncActionState state = new AsyncActionState();
            CancellationTokenSource cancelSource = new CancellationTokenSource();
            object gate = new object();
            // Starts the agent at that port and retries connecting for up to 30 seconds.
            MessageAgentClient client = MessageAgent.CreateClient(new Uri(string.Format("net.tcp://localhost:{0}/MessageAgent", port)), true, TimeSpan.FromSeconds(30));
            // Copies the agent's data into the state and cancels the source, which ends the
            // polling below.
            Action<RemoteActionState> end = (RemoteActionState result) =>
            {
                result.SetDataTo(state);
                cancelSource.Cancel();
                // The agent is ended off the callback's thread, which its channel still uses.
                ThreadPool.QueueUserWorkItem((object unused) =>
                {
                    // The gate keeps Close from running in the middle of a control poll.
                    lock (gate)
                    {
                        client.Close();
                    }
                    // Terminate follows Close, so Wait returns only after the agent has been
                    // ended.
                    state.Terminate();
                });
            };
            client.InvokeCompleted += (RemoteCommand completed, RemoteActionState result) => end(result);
            // Setting Control here also releases WaitForControl.
            state.Control = new RemoteDynamicMessageControl(client, GetControlType(), remoteCommand, cancelSource);

            RemoteActionState answer;
            try
            {
                answer = client.Invoke(remoteCommand) as RemoteActionState;
            }
            catch
            {
                // A command that the agent refuses, such as one with a parameter type that may
                // not cross, ends the agent too.
                client.Close();
                throw;
            }
            // An answer that already carries data ends the command now; a null or empty one leaves
            // the end to InvokeCompleted.
            if (answer != null && answer.Data != null && answer.Data.Count > 0)
            {
                end(answer);
            }
            // The agent registers the control only once the command has shown its dialog; until
            // then a control call finds none. The state is written once a call is answered, or
            // once the command has ended.
            bool held = GetControlType() == null;
            // Without a control type the state is returned at once.
            while (!held)
            {
                Thread.Sleep(100);
                lock (gate)
                {
                    // Every 100 ms, a GetHashCode call through the control path returns non-null
                    // once the agent holds the control.
                    held = cancelSource.IsCancellationRequested || client.InvokeControl(new RemoteCommand(remoteCommand.Guid, "GetHashCode", null)) != null;
                }
            }
            return state;
        }
    }
}
