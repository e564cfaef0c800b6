using System.ServiceModel;

namespace ShowMessage
{
    /// <summary>
    /// The message agent's service: runs Show-* commands in the agent's process and drives their
    /// controls.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IMessageAgentCallback))]
    public interface IMessageAgent
    {
        [OperationContract]
        object Invoke(RemoteCommand command);

        [OperationContract]
        void CancelInvoke(RemoteCommand command);

        [OperationContract]
        object InvokeControl(RemoteCommand command);

        [OperationContract]
        int GetSessionID();

        [OperationContract]
        string GetUserName();

        [OperationContract]
        string GetContext();
    }

    /// <summary>
    /// Tells the caller that a command has ended.
    /// </summary>
    public interface IMessageAgentCallback
    {
        [OperationContract(IsOneWay = true)]
        void InvokeCompleted(RemoteCommand command, RemoteActionState state);
    }
}
