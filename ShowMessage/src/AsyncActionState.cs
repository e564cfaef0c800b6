using System.Threading;

namespace ShowMessage
{
    /// <summary>
    /// The state of a dialog that runs on another thread, runspace or process.
    /// </summary>
    public class AsyncActionState : ActionState
    {
        private readonly ManualResetEvent terminated = new ManualResetEvent(false);
        private readonly ManualResetEvent controlled = new ManualResetEvent(false);
        private IMessageControl control;

        /// <summary>
        /// The state that carries the dialog's result.
        /// </summary>
        public ActionState ActionState
        {
            get { return this; }
        }

        /// <summary>
        /// Drives the running dialog; null when it has none.
        /// </summary>
        public new IMessageControl Control
        {
            get { return control; }
            set
            {
                control = value;
                controlled.Set();
            }
        }

        public bool IsTerminated
        {
            get { return terminated.WaitOne(0); }
        }

        public string MessageStatus
        {
            get { return IsTerminated ? string.Format("terminated with {0}", Result) : string.Format("running, control {0}", control != null ? control.GetType().Name : "(none)"); }
        }

        /// <summary>
        /// Returns when the dialog has ended.
        /// </summary>
        public void Wait()
        {
            terminated.WaitOne();
        }

        internal void WaitForControl()
        {
            WaitHandle.WaitAny(new WaitHandle[] { controlled, terminated });
        }

        internal void Terminate()
        {
            terminated.Set();
        }
    }
}
