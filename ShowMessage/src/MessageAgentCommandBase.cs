/*
 * Turns a plain message into a non-terminating PowerShell error for cmdlets built on this base, by
 * wrapping it in an Exception and an ErrorRecord.
 */
using System.Management.Automation;

namespace ShowMessage
{
    /// <summary>
    /// エラー出力の共通化
    /// </summary>
    public class MessageAgentCommandBase : PSCmdlet
    {
        /// <summary>
        /// エラーの追加
        /// </summary>
        protected void WriteError(string message, string errorId = "", ErrorCategory errorCategory = ErrorCategory.NotSpecified, object targetObject = null, System.Exception innerException = null)
        {
            // A caller may pass only the message. The id then defaults to an empty string, the
            // category to NotSpecified, and the target and inner exception to null.
            WriteError(new ErrorRecord(new System.Exception(message, innerException), errorId, errorCategory, targetObject));
        }
    }
}
