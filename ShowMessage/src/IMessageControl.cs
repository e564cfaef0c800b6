namespace ShowMessage
{
    /// <summary>
    /// Drives a message while it is shown.
    /// </summary>
    public interface IMessageControl
    {
        void SetText(string text);

        void Close();
    }
}
