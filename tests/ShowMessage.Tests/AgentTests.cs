/*
 * Tests the message agent from several sides. A console agent written by MessageAgent.Create is
 * started on a free loopback port and driven through a client, and a Spawn ticker is steered
 * through its control object. New-MessageAgent is checked for its output, its warnings and its
 * overwriting, Verify for the files it refuses, and the in-process service for the commands it
 * refuses. Command parameters and action data are round-tripped through their Base64 strings, and
 * values of foreign types are refused when read back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ShowMessage.Tests
{
    public class AgentTests
    {
        /// <summary>
        /// Binding to port 0 lets the system pick an unused loopback port; the listener is stopped
        /// at once so that the agent process can listen on that port itself.
        /// </summary>
        private static Uri FreeAgentUri()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return new Uri(string.Format("net.tcp://localhost:{0}/MessageAgent", port));
        }

        /// <summary>
        /// Copies a control call's remote reply into a fresh ActionState, whose complex data must
        /// hold exactly one OutputData, and returns its Data; Single throws on zero or several
        /// items and the cast throws on any other kind.
        /// </summary>
        private static object Value(object remoteActionState)
        {
            ActionState state = new ActionState();
            ((RemoteActionState)remoteActionState).SetDataTo(state);
            return ((OutputData)state.GetComplexData().Single()).Data;
        }

        /// <summary>
        /// Retries a control call until the agent has registered the command's dialog.
        /// </summary>
        private static object WhenRunning(Func<object> call)
        {
            // Calls every 100 ms for up to 20 seconds and returns the first non-null result, or at
            // the deadline the last one, which may still be null.
            DateTime deadline = DateTime.Now.AddSeconds(20);
            object result;
            while ((result = call()) == null && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            return result;
        }

        [Fact]
        public void AgentFileRunsDrivesAndEndsATicker()
        {
            // A console agent is written into a temporary folder and started with the URI as its
            // only argument.
            string path = Path.Combine(Shell.TempFolder(), "Agent.exe");
            MessageAgent.Create(path, PEFileKinds.ConsoleApplication);
            Uri uri = FreeAgentUri();
            Process agent = Process.Start(new ProcessStartInfo(path, uri.ToString()) { UseShellExecute = false });
            try
            {
                // The client waits up to 20 seconds. GetUserName returning this test's own user
                // name shows that the agent runs under the same account.
                MessageAgentClient client = MessageAgent.CreateClient(uri, false, TimeSpan.FromSeconds(20));
                Assert.Equal(Environment.UserName, client.AgentProxy.GetUserName());
                RemoteActionState completed = null;
                ManualResetEvent ended = new ManualResetEvent(false);
                // The handler keeps the final state and sets the event, so the test can wait for
                // the ticker to end after Close.
                client.InvokeCompleted += (command, state) => { completed = state; ended.Set(); };

                Command ticker = new Command("Show-TickerMessage", false);
                ticker.Parameters.Add("Text", "one");
                ticker.Parameters.Add("UseTask", true);
                // The RemoteCommand's Guid names this invocation, and the later control calls pass
                // it to reach this ticker's dialog.
                RemoteCommand remote = new RemoteCommand(ticker);
                client.Invoke(remote);

                // EnqueueText goes with its three named arguments, caption and icon null. A
                // non-null reply means the dialog was reached, after which the queue holds "one"
                // and "two", hence the count of 2.
                Assert.NotNull(WhenRunning(() => client.InvokeControl(new RemoteCommand(remote.Guid, "EnqueueText", new[] { Tuple.Create("text", (object)"two"), Tuple.Create("caption", (object)null), Tuple.Create("icon", (object)null) }))));
                Assert.Equal(2, Value(client.InvokeControl(new RemoteCommand(remote.Guid, "TextCount", null))));
                client.InvokeControl(new RemoteCommand(remote.Guid, "Close", null));

                // Close ends the ticker and raises InvokeCompleted, whose state carries Ok as the
                // result; the test allows 20 seconds for it.
                Assert.True(ended.WaitOne(20000));
                ActionState result = new ActionState();
                completed.SetDataTo(result);
                Assert.Equal(DialogBoxResult.Ok, result.Result);
                client.Close();
            }
            finally
            {
                // The agent is killed in finally, so the process ends even when an assertion
                // fails.
                agent.Kill();
            }
        }

        [Fact]
        public void SpawnShowsTheTickerInAnAgentAndEndsIt()
        {
            // With -Spawn the cmdlet outputs an AsyncActionState whose Control reaches a ticker in
            // an agent. Calls through dynamic return remote states, so the counts go through
            // Value.
            AsyncActionState state = (AsyncActionState)Shell.Run("Show-TickerMessage", "Text", "one", "Spawn", true, "Timeout", TimeSpan.FromSeconds(30)).Output.Single();
            dynamic control = state.Control;
            control.EnqueueText("two");
            Assert.Equal(2, Value(control.TextCount));
            ((IMessageControl)control).SetText("three");
            Assert.Equal(1, Value(control.TextCount));
            control.Close();
            state.Wait();
            Assert.Equal(DialogBoxResult.Ok, state.Result);
        }

        [Fact]
        public void NewMessageAgentWritesWarnsAndOverwrites()
        {
            string folder = Shell.TempFolder();
            string path = Path.Combine(folder, "MessageAgent.exe");
            // Given a folder, New-MessageAgent writes MessageAgent.exe into it and outputs that
            // file's FileInfo.
            FileInfo file = (FileInfo)Shell.Run("New-MessageAgent", "Path", folder).Output.Single();
            Assert.Equal(path, file.FullName);
            Exception error;
            Assert.True(MessageAgent.Verify(path, out error));

            // A second run without -Force outputs nothing and warns that the file already exists.
            // With -Force it overwrites the file, here as a window application.
            var again = Shell.Run("New-MessageAgent", "Path", folder);
            Assert.Empty(again.Output);
            Assert.Contains("already exists", again.PowerShell.Streams.Warning.Single().Message);
            Assert.Single(Shell.Run("New-MessageAgent", "Path", folder, "Force", true, "WindowApplication", true).Output);
            // The PE optional header's subsystem: 2 is a window application, 3 a console one.
            byte[] image = File.ReadAllBytes(path);
            // Offset 0x3c holds the start of the PE header. Its 4-byte signature and the 20-byte
            // file header make the 24, and the subsystem lies 68 bytes into the optional header.
            Assert.Equal(2, image[BitConverter.ToInt32(image, 0x3c) + 24 + 68]);

            // A path inside a missing folder only warns. With -Force the folder is made and the
            // file is written.
            string missing = Path.Combine(folder, "sub", "Agent.exe");
            Assert.Contains("does not exist", Shell.Run("New-MessageAgent", "Path", missing).PowerShell.Streams.Warning.Single().Message);
            Shell.Run("New-MessageAgent", "Path", missing, "Force", true);
            Assert.True(File.Exists(missing));
        }

        [Fact]
        public void VerifyRefusesWhatCreateDidNotWrite()
        {
            string folder = Shell.TempFolder();
            string text = Path.Combine(folder, "text.exe");
            File.WriteAllText(text, "hello");
            // The three paths are a missing file, a text file with an .exe name and a real
            // assembly, the Windows Forms one, that Create did not write. Each must fail and
            // report an error.
            foreach (string path in new[] { Path.Combine(folder, "missing.exe"), text, typeof(Form).Assembly.Location })
            {
                Exception error;
                Assert.False(MessageAgent.Verify(path, out error));
                Assert.NotNull(error);
            }
        }

        [Fact]
        public void AgentRefusesUnsupportedAndScriptCommands()
        {
            // The service is called in-process with no agent. Each refusal comes back as a single
            // ErrorData inside the returned state, not as a thrown exception.
            MessageAgentService service = new MessageAgentService();
            foreach (var command in new[] { Tuple.Create(new Command("X", false), "Unsupported command 'X'."), Tuple.Create(new Command("Show-TickerMessage", true), "Not processing script commands.") })
            {
                ActionState state = new ActionState();
                ((RemoteActionState)service.Invoke(new RemoteCommand(command.Item1))).SetDataTo(state);
                Assert.Equal(command.Item2, state.GetComplexData().OfType<ErrorData>().Single().ErrorRecord.Exception.Message);
            }
        }

        [Fact]
        public void ParametersCrossAsBase64AndTheBinderRefusesOtherTypes()
        {
            Command command = new Command("Show-TickerMessage", false);
            command.Parameters.Add("Text", "Hi");
            command.Parameters.Add("UseTask", new SwitchParameter(true));
            command.Parameters.Add("Timeout", TimeSpan.FromSeconds(3));
            command.Parameters.Add("Dock", DockStyle.Top);
            // Only the Base64 string is carried over. Args then gives the values in the order they
            // were added, with the switch as a plain true.
            RemoteCommand received = new RemoteCommand(Guid.Empty, "Show-TickerMessage", null) { Base64ParametersString = new RemoteCommand(command).Base64ParametersString };
            Assert.Equal(new object[] { "Hi", true, TimeSpan.FromSeconds(3), DockStyle.Top }, received.Args);

            // A parameter of a type the binder does not accept, here a Uri, makes setting the
            // string throw a SerializationException.
            string foreign = RemoteCommand.ToBase64String(new List<Tuple<string, object>> { Tuple.Create("Uri", (object)new Uri("http://localhost/")) });
            Assert.Throws<SerializationException>(() => received.Base64ParametersString = foreign);
        }

        [Fact]
        public void DataCrossesAsBase64WithTheErrorsTermination()
        {
            ActionState sent = new ActionState { Result = DialogBoxResult.Timeout };
            sent.Append(new ErrorData(new InvalidOperationException("boom"), true));
            sent.Append(new WarningRecord("careful"));
            // This output item must arrive with ToPipeline set, as the Single check on the
            // received data requires.
            sent.Append("out", true, false, null, null);

            ActionState received = new ActionState();
            // The round trip keeps the result, the error's terminating flag and message, the
            // warning text and the pipeline output.
            new RemoteActionState { Base64DataString = new RemoteActionState(sent).Base64DataString }.SetDataTo(received);
            Assert.Equal(DialogBoxResult.Timeout, received.Result);
            ErrorData error = received.GetComplexData().OfType<ErrorData>().Single();
            Assert.True(error.IsTerminating);
            Assert.Equal("boom", error.ErrorRecord.Exception.Message);
            Assert.Equal("careful", received.GetComplexData().OfType<TextData>().Single().Record.Message);
            Assert.Equal("out", received.GetComplexData().OfType<OutputData>().Single(output => output.ToPipeline).Data);

            // Data tagged for the pipeline but holding a Uri is refused when the string is read
            // back.
            string foreign = RemoteActionState.ToBase64String(new List<Tuple<RemoteActionState.DataAttributes, string, object>> { Tuple.Create(RemoteActionState.DataAttributes.Pipeline, "Uri", (object)new Uri("http://localhost/")) });
            Assert.Throws<SerializationException>(() => new RemoteActionState { Base64DataString = foreign });
        }
    }
}
