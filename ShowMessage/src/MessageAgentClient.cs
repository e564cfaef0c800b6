using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;

namespace ShowMessage
{
    /// <summary>
    /// A connection to a message agent, which receives the agent's InvokeCompleted.
    /// </summary>
    public class MessageAgentClient : IMessageAgentCallback
    {
        /// <summary>
        /// The duplex client of the agent.
        /// </summary>
        public MessageAgentProxy AgentProxy { get; private set; }

        private Process agentProcess;

        public event Action<RemoteCommand, RemoteActionState> InvokeCompleted;

        /// <summary>
        /// Connects to the agent at <paramref name="listenUri"/>, retrying until <paramref name="openTimeout"/> has passed.
        /// </summary>
        internal MessageAgentClient(Uri listenUri, TimeSpan openTimeout, Process agentProcess)
        {
            this.agentProcess = agentProcess;
            DateTime deadline = DateTime.Now + openTimeout;
            while (true)
            {
                NetTcpBinding binding = new NetTcpBinding(SecurityMode.None) { OpenTimeout = openTimeout };
                AgentProxy = new MessageAgentProxy(new InstanceContext(this), binding, new EndpointAddress(listenUri));
                AgentProxy.Endpoint.ListenUri = listenUri;
                ResolverDataContractSerializerOperationBehavior.Replace(new[] { AgentProxy.Endpoint });
                RemoteCommandResolver.AppendDataContractSerializerOperationBehavior(new[] { AgentProxy.Endpoint });
                try
                {
                    AgentProxy.Open();
                    return;
                }
                catch (Exception e) when (e is CommunicationException || e is SocketException)
                {
                    if (DateTime.Now > deadline || (agentProcess != null && agentProcess.HasExited))
                    {
                        EndAgent();
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
        }

        public object Invoke(RemoteCommand command)
        {
            return AgentProxy.Invoke(command);
        }

        public object InvokeControl(RemoteCommand command)
        {
            return AgentProxy.InvokeControl(command);
        }

        /// <summary>
        /// Closes the connection and ends the agent that this client started.
        /// </summary>
        public void Close()
        {
            // Mono's duplex channel waits out its receive timeout on Close, so the session is aborted.
            AgentProxy.Abort();
            EndAgent();
        }

        private void EndAgent()
        {
            if (agentProcess != null && !agentProcess.HasExited)
            {
                agentProcess.Kill();
                agentProcess.WaitForExit();
            }
        }

        void IMessageAgentCallback.InvokeCompleted(RemoteCommand command, RemoteActionState state)
        {
            if (InvokeCompleted != null)
            {
                InvokeCompleted(command, state);
            }
        }
    }

    /// <summary>
    /// The duplex WCF client of <see cref="IMessageAgent"/>.
    /// </summary>
    public class MessageAgentProxy : DuplexClientBase<IMessageAgent>, IMessageAgent
    {
        public MessageAgentProxy(InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress)
            : base(callbackInstance, binding, remoteAddress)
        {
        }

        public object Invoke(RemoteCommand command) { return Channel.Invoke(command); }

        public void CancelInvoke(RemoteCommand command) { Channel.CancelInvoke(command); }

        public object InvokeControl(RemoteCommand command) { return Channel.InvokeControl(command); }

        public int GetSessionID() { return Channel.GetSessionID(); }

        public string GetUserName() { return Channel.GetUserName(); }

        public string GetContext() { return Channel.GetContext(); }
    }
}
