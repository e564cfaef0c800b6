/*
 * Defines a PowerShell cmdlet that shows a message as a balloon tip from a system-tray icon and
 * reports whether the user clicked it or the wait ran out. ShowDialog(ActionState) resolves the
 * tray icon, maps the message-box icon to a balloon icon and fills a hidden NotifyForm. It then
 * runs that form modally through NotifyForm.ShowDialog and stores the result in the action state.
 * Inside the form, the Shown handler starts an optional timer and shows the first balloon. A
 * balloon click, a timer tick or a balloon close after the wait ends the modal loop, and the
 * DialogResult set at that moment becomes the command's result.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace ShowMessage
{
    [Cmdlet(VerbsCommon.Show, "NotifyIconMessage")]
    public class ShowNotifyIconMessageCommand : ShowDialogCommandBase
    {
        [Parameter(Mandatory = false)]
        [WindowHandleTransformation]
        public IntPtr Owner = IntPtr.Zero;

        [Parameter(Mandatory = false, Position = 1)]
        public string Text;

        [Parameter(Mandatory = false, Position = 2)]
        public string Caption;

        [Parameter(Mandatory = false)]
        public MessageBoxIcon Icon = MessageBoxIcon.None;

        [Parameter(Mandatory = false)]
        public string NotifyIcon;

        [Parameter(Mandatory = false)]
        public string ToolTip;

        [Parameter(Mandatory = false)]
        public SwitchParameter Spawn = false;

        [Parameter(Mandatory = false)]
        public SwitchParameter UseTask = false;

        [Parameter(Mandatory = false)]
        public SwitchParameter UseRunspace = false;

        [Parameter(Mandatory = false)]
        public SwitchParameter EnforcePopUpTime = false;

        private string dialogCaptionField;

        /// <summary>
        /// Without a Caption, a name made from the type name and the current time is built on the
        /// first read and cached, so later reads return the same string.
        /// </summary>
        protected override string DialogCaption
        {
            get
            {
                if (string.IsNullOrEmpty(Caption))
                {
                    if (string.IsNullOrEmpty(dialogCaptionField))
                        dialogCaptionField = string.Format("{0}_{1}", GetType().Name, DateTime.Now);
                    return dialogCaptionField;
                }
                else
                    return Caption;
            }
        }

        /// <summary>
        /// These expose the switch parameters to the base class as plain booleans.
        /// </summary>
        protected override bool DoSpawn => Spawn.ToBool();

        protected override bool DoUseRunspace => UseRunspace.ToBool();

        protected override bool DoUseTask => UseTask.ToBool();

        /// <summary>
        /// Hidden modal form that exists only to run a message loop for the NotifyIcon events and
        /// its timer.
        /// </summary>
        public class NotifyForm : Form
        {
            /// <summary>
            /// When set, a balloon that closes before the timeout is shown again instead of being
            /// left closed while the wait goes on.
            /// </summary>
            public bool EnforcePopUpTime = false;

            public NotifyIcon Notify { get; private set; }

            public int Timeout { get; private set; }

            public string TipTitle { get; private set; }

            public string TipText { get; private set; }

            public ToolTipIcon TipIcon { get; private set; }

            public Exception Error { get; private set; }

            private Timer Timer;
            private IContainer components;

            /// <summary>
            /// The form starts minimized, invisible and out of the taskbar, so only the tray icon
            /// and balloon are seen while it runs modally.
            /// </summary>
            public NotifyForm()
            {
                WindowState = FormWindowState.Minimized;
                Visible = false;
                ShowInTaskbar = false;

                Shown += NotifyForm_Shown;
                FormClosed += NotifyForm_FormClosed;

                components = new Container();

                // The timer and the notify icon are created with the components container, so
                // Dispose releases both together.
                Timer = new Timer(components);
                Timer.Enabled = false;
                Timer.Tick += timer_Tick;

                Notify = new NotifyIcon(components);
                Notify.BalloonTipClicked += Notify_BalloonTipClicked;
                Notify.BalloonTipClosed += Notify_BalloonTipClosed;
                Notify.Click += Notify_Click;

            }

            public DialogBoxResult ShowDialog(int timeout, string tipTitle, string tipText, ToolTipIcon tipIcon)
            {
                Timeout = timeout;
                TipTitle = tipTitle;
                TipText = tipText;
                TipIcon = tipIcon;

                // Ignore is set when the balloon closes for good or the timer ends the wait, so it
                // maps to Timeout; a click sets OK.
                return (ShowDialog() != DialogResult.Ignore) ? DialogBoxResult.Ok : DialogBoxResult.Timeout;
            }

            private void timer_Tick(object sender, EventArgs e)
            {
                Timer.Stop();
                Notify.Visible = false;
                DialogResult = DialogResult.Ignore;
                Close();
            }

            /// <summary>
            /// The timer is started only for a positive Timeout, and that is the only place
            /// Timer.Tag gets a start time. A balloon timeout of 0 leaves the display length to the
            /// system.
            /// </summary>
            private void NotifyForm_Shown(object sender, EventArgs e)
            {
                if (Timeout > 0)
                {
                    Timer.Interval = Timeout;
                    Timer.Tag = DateTime.Now;
                    Timer.Start();
                }
                ShowBalloonTip(0, TipTitle, TipText, TipIcon);
            }

            private void NotifyForm_FormClosed(object sender, FormClosedEventArgs e)
            {
                Notify.Visible = false;
            }

            public void ShowBalloonTip(int timeout, string tipTitle, string tipText, ToolTipIcon tipIcon)
            {
                Notify.ShowBalloonTip(timeout, tipTitle, tipText, tipIcon);
            }

            protected override void Dispose(bool disposing)
            {
                Trace.WriteLine(string.Format("Form disposing {0}", disposing));
                if (disposing && (components != null))
                    components.Dispose();
                base.Dispose(disposing);
            }

            /// <summary>
            /// Clicking the tray icon itself brings the balloon back and does not end the dialog.
            /// </summary>
            private void Notify_Click(object sender, EventArgs e)
            {
                ShowBalloonTip(Timeout, TipTitle, TipText, TipIcon);
            }

            /// <summary>
            /// This handler decides whether a balloon close ends the dialog. With Timeout 5000 and
            /// a close after 2000 ms, 2000 &lt; 5000, so the form stays open, and it shows the
            /// balloon again if EnforcePopUpTime is set. A close after 6000 ms, or any close when
            /// Timeout is 0 or less, falls through and ends the dialog.
            /// </summary>
            private void Notify_BalloonTipClosed(object sender, EventArgs e)
            {
                if ((Timeout > 0) && (Timer.Tag is DateTime))
                {
                    TimeSpan ts = (Timer.Tag is DateTime) ? DateTime.Now - (DateTime)Timer.Tag : TimeSpan.MaxValue;
                    if (ts.TotalMilliseconds < Timeout)
                    {
                        if (EnforcePopUpTime)
                        {
                            Notify.ShowBalloonTip(0, TipTitle, TipText, TipIcon);
                        }

                        return;
                    }
                }
                // Hiding the icon before closing removes it from the tray at once.
                Notify.Visible = false;
                DialogResult = DialogResult.Ignore;
                Close();
            }

            /// <summary>
            /// Only a click on the balloon yields OK.
            /// </summary>
            private void Notify_BalloonTipClicked(object sender, EventArgs e)
            {
                Notify.Visible = false;
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Runs on the thread that calls it and blocks until the form closes.
        /// </summary>
        protected override void ShowDialog(ActionState actionState)
        {
            Drawing.Icon trayIcon = null;
            if (!string.IsNullOrEmpty(NotifyIcon))
            {
                var iconFile = NotifyIcon;
                // A relative path is resolved against the PowerShell session's current file-system
                // location, not the process working directory.
                if (!Path.IsPathRooted(iconFile))
                {
                    iconFile = Path.Combine(SessionState.Path.CurrentFileSystemLocation.ProviderPath, iconFile);
                }

                if (!File.Exists(iconFile))
                {
                    throw new FileNotFoundException(string.Format("Icon '{0}' not found.", iconFile));
                }

                trayIcon = new Drawing.Icon(iconFile);
            }

            Drawing.Icon systemIcon = null;
            ToolTipIcon tipIcon = ToolTipIcon.None;

            // Question and User share the information icon. None and any other value give a
            // balloon without an icon, but the tray still shows the information icon.
            switch (Icon)
            {
                case MessageBoxIcon.Error:
                    tipIcon = ToolTipIcon.Error;
                    systemIcon = Drawing.SystemIcons.Error;
                    break;
                case MessageBoxIcon.Question:
                case MessageBoxIcon.Information:
                case MessageBoxIcon.User:
                    tipIcon = ToolTipIcon.Info;
                    systemIcon = Drawing.SystemIcons.Information;
                    break;
                case MessageBoxIcon.Warning:
                    tipIcon = ToolTipIcon.Warning;
                    systemIcon = Drawing.SystemIcons.Warning;
                    break;
                default:
                    tipIcon = ToolTipIcon.None;
                    systemIcon = Drawing.SystemIcons.Information;
                    break;
            }

            // NotifyIcon.ShowBalloonTip throws for empty text, so a single space stands in when no
            // Text was given.
            if (string.IsNullOrEmpty(Text))
            {
                Text = " ";
            }

            if (string.IsNullOrEmpty(ToolTip))
            {
                ToolTip = string.Empty;
            }

            // Without an icon the tray entry would not appear, so the system icon chosen above is
            // used.
            if (trayIcon == null)
            {
                trayIcon = systemIcon;
            }

            NotifyForm form = new NotifyForm();
            form.Text = DialogCaption;

            form.Visible = false;
            form.EnforcePopUpTime = EnforcePopUpTime.IsPresent;

            var notify = form.Notify;
            notify.BalloonTipIcon = tipIcon;
            notify.BalloonTipText = Text;
            // The balloon title is the raw Caption, not the generated DialogCaption that names the
            // form.
            notify.BalloonTipTitle = Caption;
            notify.Icon = trayIcon;
            notify.Text = ToolTip;
            // The icon must already be visible when the form's Shown event shows the first
            // balloon.
            notify.Visible = true;

            // The inherited Timeout is passed in milliseconds. A value of 0 means no timer, so
            // only a click or a balloon close ends the wait.
            int time = (int)Timeout.TotalMilliseconds;
            actionState.Result = form.ShowDialog(time, Caption, Text, tipIcon);

            form.Dispose();
            // An icon loaded from a file is the command's own; the notify icon does not dispose it.
            if (trayIcon != systemIcon)
                trayIcon.Dispose();
        }

        /// <summary>
        /// Defers entirely to the base class, which dispatches to ShowDialog.
        /// </summary>
        protected override void ProcessRecord()
        {
            base.ProcessRecord();
        }
    }
}
