namespace ShowMessage
{
    /// <summary>
    /// The result of a dialog shown by a Show-* command.
    /// </summary>
    public enum DialogBoxResult { None, Ok, Cancel, Abort, Retry, Ignore, Yes, No, Close, TryAgain, Continue, Timeout, Async, Error }

    /// <summary>
    /// The sets of buttons that a dialog can offer.
    /// </summary>
    public enum MessageBoxButtonSet { Default, OkCancel, AbortRetryIgnore, YesNoCancel, YesNo, RetryCancel, CancelRetryContinue }

    /// <summary>
    /// The icon of a message; unlike WinForms' enum it has User.
    /// </summary>
    public enum MessageBoxIcon { None, Error, Question, Warning, Information, User }
}
