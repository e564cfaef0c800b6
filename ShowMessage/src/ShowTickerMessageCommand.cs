/*
 * Shows a borderless, always-on-top band docked to an edge of the primary screen's working area,
 * in which text scrolls on and on, as the PowerShell cmdlet Show-TickerMessage. The cmdlet's
 * ShowDialog turns its parameters into a TickerForm. It resolves the icon, copies fonts, colours,
 * padding and speed, and may hand a TickerControl to the action state so text can be replaced,
 * queued or dropped from other threads while the form runs; then it blocks in the form's modal
 * loop. TickerForm keeps a list of pre-measured TickerItems, repaints every few milliseconds and
 * derives the scroll offset from elapsed time. When the strip of items scrolls past an edge, a
 * copy drawn behind it takes its place, and only at that moment are queued items added and marked
 * items removed. The duration timer is the only close that yields Timeout; every other close
 * yields Ok.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Management.Automation;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ShowMessage
{
    /// <summary>
    /// Registered as Show-TickerMessage. Besides the ticker's own parameters, it answers the base
    /// class's DoSpawn, DoUseTask and DoUseRunspace from the matching switches and supplies the
    /// ShowDialog and GetControlType overrides.
    /// </summary>
    [Cmdlet("Show", "TickerMessage")]
    public class ShowTickerMessageCommand : ShowDialogCommandBase
    {
        /// <summary>
        /// Becomes the first ticker item's text. ShowDialog turns null or empty into an empty
        /// string, and an item with empty text simply has no text part.
        /// </summary>
        [Parameter(Mandatory = true, Position = 1)]
        public string Text;

        /// <summary>
        /// Serves twice: as the window title through DialogCaption and as the caption drawn in
        /// front of the text. When empty, the title falls back to a generated name and no caption
        /// is drawn.
        /// </summary>
        [Parameter(Mandatory = false, Position = 2)]
        public string Caption;

        /// <summary>
        /// A system icon for the ticker, used only when TickerIcon is not given. If both are given,
        /// the file wins and a warning says this value is ignored.
        /// </summary>
        [Parameter(Mandatory = false)]
        public MessageBoxIcon Icon;

        /// <summary>
        /// These three switches are only read back through DoSpawn, DoUseTask and DoUseRunspace;
        /// how the dialog is run with them is up to the base class.
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter Spawn = false;

        [Parameter(Mandatory = false)]
        public SwitchParameter UseTask = false;

        [Parameter(Mandatory = false)]
        public SwitchParameter UseRunspace = false;

        /// <summary>
        /// Path to an icon file. A relative path is resolved against the session's current
        /// file-system location, not the process working directory, and a path that does not exist
        /// throws FileNotFoundException before the form is shown.
        /// </summary>
        [Parameter(Mandatory = false)]
        public string TickerIcon;

        /// <summary>
        /// How CalculateBounds sizes the icon: Zoom fits it to the caption font's ascent, Tile and
        /// Stretch fit it to the band height, and Center and None keep its own size, letting the
        /// band grow to hold it.
        /// </summary>
        [Parameter(Mandatory = false)]
#pragma warning disable IDE1006
        public ImageLayout IconLayout = ImageLayout.Zoom;
#pragma warning restore IDE1006
        /// <summary>
        /// Which edge of the primary screen's working area the band sits on. Left and Right make a
        /// vertical band, painted through a 90-degree rotation; Fill covers the whole working area;
        /// None centres a full-width band vertically.
        /// </summary>
        [Parameter(Mandatory = false)]
#pragma warning disable IDE1006
        public DockStyle Dock = DockStyle.Bottom;
#pragma warning restore IDE1006
        /// <summary>
        /// Drawn at one end of every item. With positive Speed it leads each item, with negative
        /// Speed it trails, so in both directions it is the first part to come into view.
        /// </summary>
        [Parameter(Mandatory = false)]
#pragma warning disable IDE1006
        public string Separator = "+++";
#pragma warning restore IDE1006
        /// <summary>
        /// Scroll speed in centimetres per second, turned into pixels per millisecond with the
        /// screen's DPI. Positive values move text toward the left, negative ones toward the right,
        /// and zero leaves the strip standing at the left edge.
        /// </summary>
        [Parameter(Mandatory = false)]
#pragma warning disable IDE1006
        public float Speed = 1;

        /// <summary>
        /// Copied to Form.Opacity, where 1 is opaque. The cmdlet always assigns it, so the form's
        /// own default of 0.5 never shows through this command.
        /// </summary>
        [Parameter(Mandatory = false)]
#pragma warning disable IDE1006
        public float Opacity = 1;

        /// <summary>
        /// When null, the form falls back to its own Font, the generic monospace family at 24
        /// points.
        /// </summary>
        [Parameter(Mandatory = false)]
        public Font TextFont;

        /// <summary>
        /// Color.Empty keeps the form's default, the system's tooltip text colour; the same holds
        /// for BackColor, with the tooltip background colour.
        /// </summary>
        [Parameter(Mandatory = false)]
#pragma warning disable IDE1006
        public Color TextColor = Color.Empty;

        [Parameter(Mandatory = false)]
#pragma warning disable IDE1006
        public Color BackColor = Color.Empty;

        /// <summary>
        /// When null, the caption uses a variant of the text font with one style added, normally
        /// bold, built by TickerForm.BoldTextFont.
        /// </summary>
        [Parameter(Mandatory = false)]
        public Font CaptionFont;

        /// <summary>
        /// Empty caption colours fall back to the text colours. A caption background is filled only
        /// when it differs from the text background, because the whole band is already cleared with
        /// that colour on every paint.
        /// </summary>
        [Parameter(Mandatory = false)]
#pragma warning disable IDE1006
        public Color CaptionColor = Color.Empty;
#pragma warning restore IDE1006
        [Parameter(Mandatory = false)]
        public Color CaptionBackColor = Color.Empty;

        /// <summary>
        /// When null, the separator uses the text font.
        /// </summary>
        [Parameter(Mandatory = false)]
        public Font SeparatorFont;

        /// <summary>
        /// Separator colours follow the caption rules: empty means the text colour, and a
        /// background is filled only when it differs from the text background.
        /// </summary>
        [Parameter(Mandatory = false)]
#pragma warning disable IDE1006
        public Color SeparatorColor = Color.Empty;
#pragma warning restore IDE1006
        [Parameter(Mandatory = false)]
        public Color SeparatorBackColor = Color.Empty;

        /// <summary>
        /// Per-part spacing. Each part of an item is offset by the Left value and followed by the
        /// horizontal total, and the vertical total is added to the band's height and to each
        /// item's height.
        /// </summary>
        [Parameter(Mandatory = false)]
#pragma warning disable IDE1006
        public Padding Padding = Padding.Empty;
#pragma warning restore IDE1006
        /// <summary>
        /// Caches the generated window title so repeated reads of DialogCaption return the same
        /// name.
        /// </summary>
        private string dialogCaptionField;

        /// <summary>
        /// Maps the icon choice to a SystemIcons instance; None and any value without a case give
        /// null. ShowDialog disposes only icons it loaded from a file, so icons from here are never
        /// disposed by this command.
        /// </summary>
        private static Icon GetSystemIcon(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.None:
                    return null;
                case MessageBoxIcon.Error:
                    return SystemIcons.Error;
                case MessageBoxIcon.Information:
                    return SystemIcons.Information;
                case MessageBoxIcon.Question:
                    return SystemIcons.Question;
                case MessageBoxIcon.Warning:
                    return SystemIcons.Warning;
                case MessageBoxIcon.User:
                    return SystemIcons.Application;
            }
            return null;
        }

        /// <summary>
        /// Besides the taskbar button, decides whether the ticker icon is also set as the form's
        /// window icon.
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter ShowInTaskbar;

        /// <summary>
        /// Lists the results a button set can produce, in button order; Default and any value
        /// without a case give just Ok.
        /// </summary>
        protected static DialogBoxResult[] ToDialogBoxResults(MessageBoxButtonSet buttonSet)
        {
            switch (buttonSet)
            {
                case MessageBoxButtonSet.Default:
                    return new DialogBoxResult[] { DialogBoxResult.Ok };
                case MessageBoxButtonSet.AbortRetryIgnore:
                    return new DialogBoxResult[] { DialogBoxResult.Abort, DialogBoxResult.Retry, DialogBoxResult.Ignore };
                case MessageBoxButtonSet.CancelRetryContinue:
                    return new DialogBoxResult[] { DialogBoxResult.Cancel, DialogBoxResult.Retry, DialogBoxResult.Continue };
                case MessageBoxButtonSet.OkCancel:
                    return new DialogBoxResult[] { DialogBoxResult.Ok, DialogBoxResult.Cancel };
                case MessageBoxButtonSet.RetryCancel:
                    return new DialogBoxResult[] { DialogBoxResult.Retry, DialogBoxResult.Cancel };
                case MessageBoxButtonSet.YesNo:
                    return new DialogBoxResult[] { DialogBoxResult.Yes, DialogBoxResult.No };
                case MessageBoxButtonSet.YesNoCancel:
                    return new DialogBoxResult[] { DialogBoxResult.Yes, DialogBoxResult.No, DialogBoxResult.Cancel };
                default:
                    return new DialogBoxResult[] { DialogBoxResult.Ok };
            }
        }

        /// <summary>
        /// Collapses several results into one DialogResult, so the mapping cannot be undone:
        /// Timeout becomes Abort, and ToDialogBoxResult turns Abort back into Abort, not Timeout.
        /// Async and unlisted values give None.
        /// </summary>
        protected static DialogResult ToDialogResult(DialogBoxResult value)
        {
            switch (value)
            {
                case DialogBoxResult.Async:
                    return DialogResult.None;
                case DialogBoxResult.Error:
                case DialogBoxResult.Abort:
                case DialogBoxResult.Timeout:
                    return DialogResult.Abort;
                case DialogBoxResult.Cancel:
                case DialogBoxResult.Close:
                    return DialogResult.Cancel;
                case DialogBoxResult.Ignore:
                case DialogBoxResult.Continue:
                    return DialogResult.Ignore;
                case DialogBoxResult.No:
                    return DialogResult.No;
                case DialogBoxResult.Ok:
                    return DialogResult.OK;
                case DialogBoxResult.Retry:
                case DialogBoxResult.TryAgain:
                    return DialogResult.Retry;
                case DialogBoxResult.Yes:
                    return DialogResult.Yes;
                default:
                    return DialogResult.None;
            }
        }

        /// <summary>
        /// Converts back one to one for the seven WinForms results that have a counterpart; None
        /// and anything else give DialogBoxResult.None.
        /// </summary>
        protected static DialogBoxResult ToDialogBoxResult(DialogResult value)
        {
            switch (value)
            {
                case DialogResult.Abort:
                    return DialogBoxResult.Abort;
                case DialogResult.Cancel:
                    return DialogBoxResult.Cancel;
                case DialogResult.Ignore:
                    return DialogBoxResult.Ignore;
                case DialogResult.No:
                    return DialogBoxResult.No;
                case DialogResult.OK:
                    return DialogBoxResult.Ok;
                case DialogResult.Retry:
                    return DialogBoxResult.Retry;
                case DialogResult.Yes:
                    return DialogBoxResult.Yes;
                case DialogResult.None:
                default:
                    return DialogBoxResult.None;
            }
        }

        protected override string DialogCaption
        {
            get
            {
                // Caption wins when set. Otherwise the name is built once from the type name and
                // the current time, formatted with the current culture, as
                // ShowTickerMessageCommand_ followed by the date and time, and then reused on
                // every later read.
                return (string.IsNullOrEmpty(Caption) ?
                    (string.IsNullOrEmpty(dialogCaptionField) ? (dialogCaptionField = string.Format("{0}_{1}", GetType().Name, DateTime.Now)) : dialogCaptionField) :
                    Caption);
            }
        }

        protected override bool DoSpawn
        {
            get
            {
                return Spawn.ToBool();
            }
        }

        protected override bool DoUseRunspace
        {
            get
            {
                return UseRunspace.ToBool();
            }
        }

        protected override bool DoUseTask
        {
            get
            {
                return UseTask.ToBool();
            }
        }

        /// <summary>
        /// Runs the whole ticker for one invocation and blocks until its form closes. The result
        /// stored in the action state is Timeout when the form's duration ran out and Ok for any
        /// other close.
        /// </summary>
        protected override void ShowDialog(ActionState actionState)
        {
            TickerForm form = new TickerForm();

            form.Text = DialogCaption;
            // The form's constructor sets Visible to true, and WinForms refuses to show an already
            // visible form as a modal dialog, so it is hidden before ShowDialog.
            form.Visible = false;

            Icon theTickerIcon = null;

            if (!string.IsNullOrEmpty(TickerIcon))
            {
                string iconFile = TickerIcon;

                // SessionState holds PowerShell's location, which can differ from the process
                // working directory, so relative names are joined to its provider path.
                if (!Path.IsPathRooted(iconFile))
                {
                    iconFile = Path.Combine(SessionState.Path.CurrentFileSystemLocation.ProviderPath, iconFile);
                }

                if (!File.Exists(iconFile))
                {
                    throw new FileNotFoundException(string.Format("Icon '{0}' not found.", iconFile));
                }

                theTickerIcon = new Icon(iconFile);
            }

            // Precedence: a file icon wins; the -Icon choice is used only without one, and a None
            // choice yields no icon at all.
            if (theTickerIcon == null)
            {
                theTickerIcon = GetSystemIcon(Icon);
            }
            else if (Icon != MessageBoxIcon.None)
            {
                // The warning is handed to the action state; the ticker still shows with the file
                // icon.
                actionState.Append(new WarningRecord(string.Format("The value '{0}' of the -Icon parameter is ignored.", Icon)));
            }

            form.ShowInTaskbar = ShowInTaskbar.IsPresent;
            // Without -ShowInTaskbar the window icon stays null, and the icon is drawn only inside
            // the band.
            form.Icon = ShowInTaskbar.IsPresent ? theTickerIcon : null;
            // The icon, layout, dock, padding and font setters recompute the band's bounds and the
            // shared icon box when their value changes the layout. Text, caption and separator
            // strings are only read later, when the form's ShowDialog builds the first item.
            form.TickerIcon = theTickerIcon;
            form.TickerIconLayout = IconLayout;
            form.TickerDock = Dock;
            form.TickerText = string.IsNullOrEmpty(Text) ? string.Empty : Text;
            form.TextFont = TextFont;
            form.TextColor = TextColor;
            form.TextBackColor = BackColor;
            form.TickerCaption = string.IsNullOrEmpty(Caption) ? string.Empty : Caption;
            form.CaptionFont = CaptionFont;
            form.CaptionColor = CaptionColor;
            form.CaptionBackColor = CaptionBackColor;
            form.TickerSeparator = string.IsNullOrEmpty(Separator) ? string.Empty : Separator;
            form.SeparatorFont = SeparatorFont;
            form.SeparatorColor = SeparatorColor;
            form.SeparatorBackColor = SeparatorBackColor;
            form.TickerPadding = Padding;
            // The setter converts centimetres per second into pixels per millisecond; nothing is
            // recomputed when the value equals the form's starting value of 1.
            form.Speed = Speed;
            form.Opacity = Opacity;

            // The TickerControl has to be in place before the modal loop starts, because
            // ShowDialog blocks this thread until the form closes; code on other threads reaches
            // the running form through it.
            if (actionState.Control != null)
            {
                actionState.Control.Control = new TickerControl(form);
            }

            // Blocks here until the form closes through the close button, a TickerControl call or
            // its duration timer.
            actionState.Result = form.ShowDialog(Timeout);
            form.Dispose();
            if (!string.IsNullOrEmpty(TickerIcon))
            {
                // An icon loaded from a file is the command's own; the form does not dispose it.
                theTickerIcon.Dispose();
            }
        }

        /// <summary>
        /// Tells the base class which control type this command produces; ShowDialog creates one
        /// whenever the action state carries a control slot.
        /// </summary>
        protected override Type GetControlType()
        {
            return typeof(TickerControl);
        }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
        }

        /// <summary>
        /// A synchronization context that defers work: Post and Send both only queue the callback
        /// and return at once, and nothing runs until InvokeWorkItem is called on whichever thread
        /// is to run it.
        /// </summary>
        public class TickerSynchronizationContext : SynchronizationContext
        {
            /// <summary>
            /// A ConcurrentQueue lets callbacks be queued from any thread while another thread
            /// drains them.
            /// </summary>
            private ConcurrentQueue<Tuple<SendOrPostCallback, object>> queue = new ConcurrentQueue<Tuple<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback d, object state)
            {
                queue.Enqueue(new Tuple<SendOrPostCallback, object>(d, state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                queue.Enqueue(new Tuple<SendOrPostCallback, object>(d, state));
            }

            /// <summary>
            /// Only a snapshot; another thread may queue work right after it reads false.
            /// </summary>
            public bool HasWorkItem { get { return queue.Count > 0; } }

            /// <summary>
            /// Runs callbacks in the order queued until the queue is empty, including any queued
            /// while it runs. If a callback throws, the loop stops and the remaining callbacks stay
            /// queued for a later call.
            /// </summary>
            public void InvokeWorkItem(object state = null)
            {
                Tuple<SendOrPostCallback, object> item = null;

                while (queue.TryDequeue(out item))
                {
                    item.Item1.Invoke(item.Item2);
                }
            }
        }

        /// <summary>
        /// The handle callers use to steer a running ticker. SetText, EnqueueText, DequeueText and
        /// Close go through Control.Invoke, which runs the call on the form's thread and waits for
        /// it, so an exception there, such as one from loading an icon file, reaches the caller.
        /// </summary>
        public class TickerControl : IMessageControl
        {
            private TickerForm TickerForm;
            private SynchronizationContext Sync;
            CancellationTokenSource CancelSource;

            /// <summary>
            /// Only the form is needed; the synchronization context and cancellation source are
            /// optional.
            /// </summary>
            internal TickerControl(TickerForm tickerForm, TickerSynchronizationContext sync = null, CancellationTokenSource cancelSource = null)
            {
                TickerForm = tickerForm;
                Sync = sync;
                CancelSource = cancelSource;
            }

            /// <summary>
            /// Replaces every queued item with this one. Because the queue is empty when the item
            /// is added, it is not held back and appears at the current scroll position on the next
            /// paint.
            /// </summary>
            public void SetText(string text, string caption = null, object icon = null)
            {
                TickerForm.Invoke(new Action(() => TickerForm.SetText(text, caption, ToIcon(icon))));
            }

            /// <summary>
            /// Appends an item. When others are already queued, it is held out of the strip, can
            /// first show up in the copy drawn behind it, and joins the strip at the next wrap.
            /// </summary>
            public void EnqueueText(string text, string caption = null, object icon = null)
            {
                TickerForm.Invoke(new Action(() => TickerForm.EnqueueText(text, caption, ToIcon(icon))));
            }

            public int TextCount
            {
                get { return TickerForm.GetTextCount(); }
            }

            /// <summary>
            /// With immediately set, the oldest item disappears at once; otherwise the oldest item
            /// not yet marked is marked and dropped at a later wrap, when the copy did not show it.
            /// </summary>
            public void DequeueText(bool immediately = false)
            {
                TickerForm.Invoke(new Action(() => TickerForm.DequeueText(immediately)));
            }

            public void Close()
            {
                // Close, like the text methods, runs on the form's thread, which paints the queue.
                if (TickerForm.InvokeRequired)
                {
                    // Invoke runs this same method again on the form's thread, where
                    // InvokeRequired is false and the form closes. With no DialogResult set,
                    // TickerForm.ShowDialog reports Ok.
                    TickerForm.Invoke(new Action(() => Close()));
                }
                else
                {
                    TickerForm.Close();
                }
            }

            /// <summary>
            /// Accepts null, an Icon, a MessageBoxIcon value or anything whose text is a
            /// MessageBoxIcon name or number, ignoring case; other text is taken as an icon file
            /// path. A relative path goes through Path.GetFullPath, so it is resolved against the
            /// process working directory, unlike the cmdlet's -TickerIcon parameter.
            /// </summary>
            Icon ToIcon(Object value)
            {
                if (value == null)
                {
                    return null;
                }
                else if (value is Icon)
                {
                    return value as Icon;
                }
                else if (value is MessageBoxIcon)
                {
                    return ShowTickerMessageCommand.GetSystemIcon((MessageBoxIcon)value);
                }
                else
                {
                    // Enum.TryParse also accepts numeric strings, so a file name made only of
                    // digits is read as an enum value rather than opened.
                    string theStr = value.ToString();

                    if (string.IsNullOrEmpty(theStr))
                    {
                        return null;
                    }

                    MessageBoxIcon theMessageBoxIcon = MessageBoxIcon.None;

                    return Enum.TryParse<MessageBoxIcon>(theStr, true, out theMessageBoxIcon) ?
                        ShowTickerMessageCommand.GetSystemIcon(theMessageBoxIcon) :
                        new Icon(Path.GetFullPath(theStr));
                }
            }

            /// <summary>
            /// Through the interface only text is given, so caption and icon are cleared along with
            /// the queue.
            /// </summary>
            void IMessageControl.SetText(string text)
            {
                SetText(text);
            }
        }

        /// <summary>
        /// A close glyph painted with ControlPaint. Hot and Pressed follow the mouse and keyboard
        /// so the glyph can look greyed, normal or pushed, and a click closes the hosting form.
        /// </summary>
        public class CloseButton : Button
        {
            public bool Hot { get; private set; }

            public bool Pressed { get; private set; }

            public CloseButton() : base()
            {
                // A transparent back colour needs the SupportsTransparentBackColor style, which
                // WinForms checks when the colour is set; the band then shows around the glyph.
                SetStyle(ControlStyles.SupportsTransparentBackColor, true);
                BackColor = Color.Transparent;
                Margin = new Padding(3);
                Padding = new Padding(16, 4, 16, 4);
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                // Space and Return are the keys that press a Button from the keyboard, so they set
                // the pushed look too.
                if ((e.KeyCode == Keys.Space) || (e.KeyCode == Keys.Return))
                {
                    Pressed = true;
                }

                base.OnKeyDown(e);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                Pressed = true;
                base.OnMouseDown(e);
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                Hot = true;
                base.OnMouseEnter(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                Hot = false;
                base.OnMouseLeave(e);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                Pressed = false;
                base.OnMouseUp(e);
            }

            protected override void OnKeyUp(KeyEventArgs e)
            {
                Pressed = false;
                base.OnKeyUp(e);
            }

            /// <summary>
            /// Flat is always set; Inactive greys the glyph while the pointer is elsewhere, and
            /// Pushed draws it pressed. For example, hovering without pressing gives just Flat, a
            /// normal glyph.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;

                // Paints what lies behind the transparent button before the glyph is drawn over
                // it.
                InvokePaintBackground(this, e);

                ButtonState state = ButtonState.Flat;

                if (!Hot)
                {
                    state |= ButtonState.Inactive;
                }

                if (Pressed)
                {
                    state |= ButtonState.Pushed;
                }

                Rectangle rectangle = ClientRectangle;

                ControlPaint.DrawCaptionButton(graphics, rectangle, CaptionButton.Close, state);
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                base.OnPaintBackground(e);
            }

            /// <summary>
            /// Layout asks for 16 by 16, but CalculateBounds sets the actual size, 8 to 16 pixels
            /// square.
            /// </summary>
            public override Size GetPreferredSize(Size proposedSize)
            {
                return new Size(16, 16);
            }

            /// <summary>
            /// After Click handlers run, the form is closed with Cancel. TickerForm.ShowDialog only
            /// distinguishes Ignore, so this close reports Ok.
            /// </summary>
            protected override void OnClick(EventArgs e)
            {
                base.OnClick(e);

                Form form = FindForm();

                form.DialogResult = DialogResult.Cancel;
                form.Close();
            }
        }

        /// <summary>
        /// A borderless, topmost window that is the ticker band. It measures items once into
        /// TickerItems, keeps them in TickerQueue, and on every timer tick repaints, moving the
        /// strip by elapsed time multiplied by speed. A copy of the strip follows it across the
        /// band so the text seems endless, and queue changes take effect when the copy takes over.
        /// </summary>
        public class TickerForm : Form
        {
            private static readonly FontFamily DefaultFontFamily = FontFamily.GenericMonospace;
            private static readonly Color DefaultTextColor = SystemColors.InfoText;
            private static readonly Color DefaultTextBackColor = SystemColors.Info;

            /// <summary>
            /// Centimetres to inches, 1 divided by 2.54, used with the DPI to turn the speed
            /// setting into pixels.
            /// </summary>
            private const double InchPerCm = 0.39370078740157477;

            private const double DefaultOpacity = 0.5;
            private const float DefaultSpeed = 1;
            private const float DefaultFontEmSize = 24;
            private const ImageLayout DefaultTickerIconLayout = ImageLayout.Zoom;
            private const DockStyle DefaultTickerDock = DockStyle.Bottom;

            /// <summary>
            /// Only how often a repaint is asked for; the distance moved comes from the clock in
            /// OnPaint, so a late tick makes a bigger step instead of slowing the text.
            /// </summary>
            private const int TickerInterval = 10; // UpdateInterval in milliseconds
            /// <summary>
            /// Lower bound, in pixels, for the content height before padding is added.
            /// </summary>
            private const int MinimumHeight = 8;

            private System.ComponentModel.IContainer components;

            /// <summary>
            /// One scrolling entry. Its part boxes are measured once relative to the item's own
            /// left edge, and their Y values are set while drawing. IsVisible and IsCopyVisible
            /// record whether the strip or its copy drew the item on the last paint; ToAdd keeps it
            /// out of the strip until the next wrap, and ToRemove drops it at a wrap when the copy
            /// did not show it.
            /// </summary>
            public class TickerItem
            {
                public string Separator;
                public Icon Icon;
                public string Caption;
                public string Text;
                public bool IsVisible;
                public bool IsCopyVisible;
                public bool ToRemove;
                public bool ToAdd;
                public RectangleF Bounds = RectangleF.Empty;
                public RectangleF SeparatorBounds = RectangleF.Empty;
                public RectangleF IconBounds = RectangleF.Empty;
                public RectangleF CaptionBounds = RectangleF.Empty;
                public RectangleF TextBounds = RectangleF.Empty;
            }

            public String TickerCaption { get; set; }

            public String TickerText { get; set; }

            public String TickerSeparator { get; set; }

            private float speedField;

            /// <summary>
            /// Setting an equal value does nothing; a new value recomputes pixels per millisecond
            /// at once, which needs a Graphics from the form.
            /// </summary>
            public float Speed
            {
                get
                {
                    return speedField;
                }
                set
                {
                    if (speedField != value)
                    {
                        speedField = value;
                        CalculateSpeedPixelsPerMillisecond();
                    }
                }
            }

            private Color textColorField = Color.Empty;

            public Color TextColor
            {
                get
                {
                    // Empty means follow the form's ForeColor.
                    return (textColorField.IsEmpty ? ForeColor : textColorField);
                }
                set
                {
                    textColorField = value;
                }
            }

            private Color textBackColorField = Color.Empty;

            public Color TextBackColor
            {
                get
                {
                    return (textBackColorField.IsEmpty ? BackColor : textBackColorField);
                }
                set
                {
                    textBackColorField = value;
                }
            }

            /// <summary>
            /// Empty caption and separator colours chain through the text colours to the form's own
            /// colours. With nothing set, for example, CaptionColor yields TextColor, which yields
            /// ForeColor, the tooltip text colour set in the constructor.
            /// </summary>
            private Color captionColorField = Color.Empty;

            public Color CaptionColor
            {
                get
                {
                    return (captionColorField.IsEmpty ? TextColor : captionColorField);
                }
                set
                {
                    captionColorField = value;
                }
            }

            private Color captionBackColorField = Color.Empty;

            public Color CaptionBackColor
            {
                get
                {
                    return (captionBackColorField.IsEmpty ? TextBackColor : captionBackColorField);
                }
                set
                {
                    captionBackColorField = value;
                }
            }

            private Color separatorColorField = Color.Empty;

            public Color SeparatorColor
            {
                get
                {
                    return (separatorColorField.IsEmpty ? TextColor : separatorColorField);
                }
                set
                {
                    separatorColorField = value;
                }
            }

            private Color separatorBackColorField = Color.Empty;

            public Color SeparatorBackColor
            {
                get
                {
                    return (separatorBackColorField.IsEmpty ? TextBackColor : separatorBackColorField);
                }
                set
                {
                    separatorBackColorField = value;
                }
            }

            private Icon tickerIconField;

            public Icon TickerIcon
            {
                get
                {
                    return tickerIconField;
                }
                set
                {
                    if (tickerIconField != value)
                    {
                        Size oldIconSize = (tickerIconField == null ? Size.Empty : tickerIconField.Size);
                        Size newIconSize = (value == null ? Size.Empty : value.Size);

                        tickerIconField = value;

                        // Only a change of size triggers CalculateBounds; swapping one 32-pixel
                        // icon for another keeps the computed bounds.
                        if (oldIconSize != newIconSize)
                        {
                            CalculateBounds();
                        }
                    }
                }
            }

            private ImageLayout tickerIconLayoutField;

            public ImageLayout TickerIconLayout
            {
                get
                {
                    return tickerIconLayoutField;
                }
                set
                {
                    if (tickerIconLayoutField != value)
                    {
                        tickerIconLayoutField = value;
                        CalculateBounds();
                    }
                }
            }

            private DockStyle tickerDockField;

            public DockStyle TickerDock
            {
                get
                {
                    return tickerDockField;
                }
                set
                {
                    if (tickerDockField != value)
                    {
                        tickerDockField = value;
                        CalculateBounds();
                    }
                }
            }

            /// <summary>
            /// The one icon box CalculateBounds derives from TickerIcon. Every item copies it and
            /// only sets X, so an icon passed to EnqueueText is drawn in this box whatever its own
            /// size.
            /// </summary>
            private RectangleF TickerIconBounds = RectangleF.Empty;

            private Padding tickerPaddingField = Padding.Empty;

            public Padding TickerPadding
            {
                get
                {
                    return tickerPaddingField;
                }
                set
                {
                    if (tickerPaddingField != value)
                    {
                        tickerPaddingField = value;
                        CalculateBounds();
                    }
                }
            }

            private Font textFontField;

            public Font TextFont
            {
                get
                {
                    return (textFontField == null ? Font : textFontField);
                }
                set
                {
                    // A null value means the form's Font. The bold cache is cleared first because
                    // BoldTextFont is derived from the text font, and bounds are recomputed only
                    // when the line height changes.
                    if (textFontField != value)
                    {
                        boldTextFontField = null;

                        int oldHeight = TextFont.Height;

                        textFontField = value;

                        int newHeight = TextFont.Height;

                        if (oldHeight != newHeight)
                        {
                            CalculateBounds();
                        }
                    }
                }
            }

            private Font boldTextFontField;

            public Font BoldTextFont
            {
                get
                {
                    // The bold variant is cached and rebuilt after TextFont changes.
                    // Each step adds the next style the text font already has: bold, then
                    // underline, then italic. A font that has all three falls back to Regular, so
                    // the caption still stands out.
                    if (boldTextFontField == null)
                    {
                        // For example, with a Bold Italic text font: Bold is present, so Underline
                        // is added; Bold with Underline is not present, so the caption font
                        // becomes Bold Underline, without the italic. A Regular text font simply
                        // gets Bold.
                        FontStyle boldItalicUnderline = FontStyle.Bold;

                        if ((TextFont.Style & boldItalicUnderline) == boldItalicUnderline)
                        {
                            boldItalicUnderline |= FontStyle.Underline;
                        }

                        if ((TextFont.Style & boldItalicUnderline) == boldItalicUnderline)
                        {
                            boldItalicUnderline |= FontStyle.Italic;
                        }

                        if ((TextFont.Style & boldItalicUnderline) == boldItalicUnderline)
                        {
                            boldItalicUnderline = FontStyle.Regular;
                        }

                        boldTextFontField = new Font(TextFont, boldItalicUnderline);
                    }

                    return boldTextFontField;
                }
            }

            private Font captionFontField;

            public Font CaptionFont
            {
                get
                {
                    // Unless a caption font is set, the caption uses the bold variant; the setter
                    // compares line heights before and after and recomputes bounds only when they
                    // differ.
                    return (captionFontField == null ? BoldTextFont : captionFontField);
                }
                set
                {
                    if (captionFontField != value)
                    {
                        int oldHeight = CaptionFont.Height;

                        captionFontField = value;

                        int newHeight = CaptionFont.Height;

                        if (oldHeight != newHeight)
                        {
                            CalculateBounds();
                        }
                    }
                }
            }

            private Font separatorFontField;

            public Font SeparatorFont
            {
                get
                {
                    // Unless set, the separator shares the text font, so changing TextFont changes
                    // it too.
                    return (separatorFontField == null ? TextFont : separatorFontField);
                }
                set
                {
                    if (separatorFontField != value)
                    {
                        int oldHeight = SeparatorFont.Height;

                        separatorFontField = value;

                        int newHeight = SeparatorFont.Height;

                        if (oldHeight != newHeight)
                        {
                            CalculateBounds();
                        }
                    }
                }
            }

            public Exception Error { get; private set; }

            /// <summary>
            /// Negative for positive Speed, as text then moves toward smaller X; its sign picks the
            /// drawing method in OnPaint and the part order in CalculateTickerItem.
            /// </summary>
            private double SpeedPixelsPerMillisecond;

            /// <summary>
            /// MinValue means no paint has happened since ShowDialog reset it, so the next paint
            /// places the strip at its starting edge.
            /// </summary>
            DateTime LastTick = DateTime.MinValue;

            /// <summary>
            /// Changed by SetText, EnqueueText and DequeueText and by the wrap step in the drawing
            /// methods, which loop over an array copy so that removing items does not disturb their
            /// loops.
            /// </summary>
            private List<TickerItem> TickerQueue = new List<TickerItem>();

            private Timer TickerTimer;

            /// <summary>
            /// Strip position returned by the last paint: its left end when moving left or
            /// standing, its right end when moving right.
            /// </summary>
            float LastOffset = 0;

            private Timer DurationTimer;

            private CloseButton CloseButton;

            /// <summary>
            /// Order matters here: Font is set before TextFont, because the TextFont setter reads
            /// the current TextFont height, which falls back to Font. The layout setters already
            /// call CalculateBounds before CloseButton exists, which is why CalculateBounds checks
            /// it for null; the last call positions the button.
            /// </summary>
            public TickerForm()
            {
                WindowState = FormWindowState.Normal;
                StartPosition = FormStartPosition.Manual;
                FormBorderStyle = FormBorderStyle.None;
                DoubleBuffered = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Visible = true;
                TopMost = true;
                Opacity = DefaultOpacity;
                BackColor = DefaultTextBackColor;
                ForeColor = DefaultTextColor;
                Font = new Font(DefaultFontFamily, DefaultFontEmSize);
                Speed = DefaultSpeed;
                TickerIconLayout = DefaultTickerIconLayout;
                TextFont = new Font(DefaultFontFamily, DefaultFontEmSize);
                TextColor = DefaultTextColor;
                TextBackColor = DefaultTextBackColor;
                TickerDock = DefaultTickerDock;
                CloseButton = new CloseButton();
                Controls.Add(CloseButton);
                CalculateBounds();
            }

            private void CalculateSpeedPixelsPerMillisecond()
            {
                Graphics graphics = CreateGraphics();
                // Example: Speed 1 on a 96-DPI screen gives -(1 / 1000 × 0.3937 × 96), about
                // -0.038 pixels per millisecond, roughly 38 pixels per second toward the left.
                SpeedPixelsPerMillisecond = -1 * ((Speed / 1000d) * InchPerCm * graphics.DpiX);
                graphics.Dispose();
            }

            /// <summary>
            /// Recomputes the band's screen rectangle and the shared icon box, then pins the close
            /// button to the band's top-right corner with a 2-pixel margin.
            /// </summary>
            private void CalculateBounds()
            {
                Graphics graphics = CreateGraphics();
                Tuple<RectangleF, Rectangle> bounds = CalculateBounds(graphics, TickerText, TickerCaption, TickerIcon, TickerSeparator);
                graphics.Dispose();
                TickerIconBounds = bounds.Item1;
                Bounds = bounds.Item2;

                if (CloseButton != null)
                {
                    Padding margins = new Padding(2);
                    // The button side is the band's smaller dimension clamped to 8 through 16: a
                    // 42-pixel band gives 16, a 12-pixel band gives 12, and a 5-pixel band still
                    // gives 8.
                    int size = Math.Min(16, Math.Max(8, Math.Min(Bounds.Width, Bounds.Height)));

                    CloseButton.Bounds = new Rectangle(ClientRectangle.Right - margins.Right - size, ClientRectangle.Top + margins.Top, size, size);
                }
            }

            protected override void OnResize(EventArgs e)
            {
            }

            /// <summary>
            /// Runs the ticker modally. A positive duration starts a timer that closes the form
            /// once; zero or negative means no time limit. The ticker timer is created once and
            /// reused, and the queue, offset and clock are reset so each showing starts with one
            /// fresh item at its starting edge.
            /// </summary>
            public DialogBoxResult ShowDialog(TimeSpan duration)
            {
                if (duration > TimeSpan.Zero)
                {
                    DurationTimer = new Timer();
                    // Whole milliseconds; a fraction is dropped, so 2.9999 seconds becomes 2999.
                    DurationTimer.Interval = (int)duration.TotalMilliseconds;
                    DurationTimer.Tick += DurationTimer_Tick;
                    DurationTimer.Start();
                }

                if (TickerTimer == null)
                {
                    TickerTimer = new Timer();
                    TickerTimer.Interval = TickerInterval;
                    TickerTimer.Enabled = false;
                    TickerTimer.Tick += TickerTimer_Tick;
                }

                // Builds the first item from TickerText, TickerCaption, TickerIcon and
                // TickerSeparator, so those must be set before this call.
                InitializeTickerQueue();
                LastOffset = 0;
                LastTick = DateTime.MinValue;
                Invalidate();
                TickerTimer.Start();
                // Starting from None, a result of Ignore after the loop means the duration timer
                // closed the form.
                DialogResult = DialogResult.None;
                DialogResult result = base.ShowDialog();
                TickerTimer.Stop();
                if (DurationTimer != null)
                {
                    // Released here, as the ticker may have closed before its timeout.
                    DurationTimer.Dispose();
                }

                return (result == DialogResult.Ignore) ? DialogBoxResult.Timeout : DialogBoxResult.Ok;
            }

            private void DurationTimer_Tick(object sender, EventArgs e)
            {
                // Stopping first keeps the timer from firing again while the form closes; Ignore
                // is the marker ShowDialog turns into Timeout.
                DurationTimer.Stop();
                DialogResult = DialogResult.Ignore;
                Close();
            }

            private void TickerTimer_Tick(object sender, EventArgs e)
            {
                // Only requests a repaint; OnPaint works out how far to move.
                Invalidate();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && (components != null))
                {
                    components.Dispose();
                }

                base.Dispose(disposing);
            }

            /// <summary>
            /// Works out the band's height from the tallest of the three fonts and the padding,
            /// sizes the icon box by layout, and places the band on the primary screen's working
            /// area according to TickerDock.
            /// </summary>
            private Tuple<RectangleF, Rectangle> CalculateBounds(Graphics graphics, string TickerText, string TickerCaption, Icon TickerIcon, string TickerSeparator)
            {
                // A sample with a descender and an accent gives each font's full line height,
                // independent of the actual text.
                float separatorHeight = graphics.MeasureString("QÖ", SeparatorFont).Height;
                float captionHeight = graphics.MeasureString("QÖ", CaptionFont).Height;
                float textHeight = graphics.MeasureString("QÖ", TextFont).Height;

                // Example: vertical padding 4 and fonts measuring 37.2 pixels give Ceiling(4 +
                // 37.2) = 42; with tiny fonts the 8-pixel minimum applies before padding is added.
                float maximumHeight = (float)Math.Ceiling(TickerPadding.Vertical + Math.Max(MinimumHeight, Math.Max(separatorHeight, Math.Max(textHeight, captionHeight))));

                RectangleF tickerIconBounds = RectangleF.Empty;

                if (TickerIcon != null)
                {
                    switch (TickerIconLayout)
                    {
                        case ImageLayout.Tile:
                            // Tile fits at least two whole icons into the height: a 42-pixel band
                            // and a 32-pixel icon give count 2 and tiles 21 high; a 16-pixel icon
                            // gives count 3, tiles 14 high, and Y = Floor((42 - 42) / 2) = 0.
                            int count = Math.Max((int)Math.Ceiling(maximumHeight / TickerIcon.Height), 2);
                            tickerIconBounds.Height = (float)Math.Floor(maximumHeight / count);
                            tickerIconBounds.Width = (float)Math.Floor(TickerIcon.Width * (tickerIconBounds.Height / TickerIcon.Height));
                            tickerIconBounds.Y = (float)Math.Floor((maximumHeight - (count * tickerIconBounds.Height)) / 2);
                            break;
                        case ImageLayout.Stretch:
                            // Stretch spans the whole band height, padding included, keeping the
                            // icon's aspect ratio; CalculateTickerItem subtracts that padding
                            // again from the item height.
                            tickerIconBounds.Height = (float)Math.Floor(maximumHeight);
                            tickerIconBounds.Width = (float)Math.Floor(TickerIcon.Width * (tickerIconBounds.Height / TickerIcon.Height));
                            tickerIconBounds.Y = (maximumHeight - tickerIconBounds.Height) / 2;
                            break;
                        case ImageLayout.Zoom:
                            // Zoom makes the icon as tall as the caption font's ascent, the font
                            // size scaled by cell ascent over em height, and centres the icon
                            // together with the descent below it, so it lines up with the
                            // caption's letters. The band grows if padding plus icon is taller.
                            float fontHeight = CaptionFont.Size / CaptionFont.FontFamily.GetEmHeight(CaptionFont.Style);
                            tickerIconBounds.Height = fontHeight * CaptionFont.FontFamily.GetCellAscent(CaptionFont.Style);
                            tickerIconBounds.Width = (float)Math.Floor(TickerIcon.Width * (tickerIconBounds.Height / TickerIcon.Height));
                            maximumHeight = Math.Max(maximumHeight, TickerPadding.Vertical + tickerIconBounds.Height);
                            tickerIconBounds.Y = TickerPadding.Top + ((maximumHeight - (TickerPadding.Vertical + tickerIconBounds.Height + (fontHeight * CaptionFont.FontFamily.GetCellDescent(CaptionFont.Style)))) / 2);
                            break;
                        case ImageLayout.Center:
                            // Center and None keep the icon's own size and let the band grow to
                            // fit it; Center centres it vertically, None puts it at the very top.
                            tickerIconBounds.Size = TickerIcon.Size;
                            maximumHeight = Math.Max(maximumHeight, TickerPadding.Vertical + tickerIconBounds.Height);
                            tickerIconBounds.Y = (maximumHeight - tickerIconBounds.Height) / 2;
                            break;
                        case ImageLayout.None:
                        default:
                            tickerIconBounds.Size = TickerIcon.Size;
                            maximumHeight = Math.Max(maximumHeight, TickerPadding.Vertical + tickerIconBounds.Height);
                            tickerIconBounds.Y = 0;
                            break;
                    }
                }

                // Always the primary screen, without the taskbar area, whatever screen the form
                // would otherwise be on.
                RectangleF tickerBounds = Screen.PrimaryScreen.WorkingArea;

                // None keeps the full width and centres the band vertically; Left and Right use
                // the computed height as the band's width; Fill keeps the whole working area;
                // Bottom and anything else put the band on the bottom edge.
                switch (TickerDock)
                {
                    case DockStyle.None:
                        tickerBounds.Y = tickerBounds.Top + ((tickerBounds.Height - maximumHeight) / 2);
                        tickerBounds.Height = maximumHeight;
                        break;
                    case DockStyle.Top:
                        tickerBounds.Height = maximumHeight;
                        break;
                    case DockStyle.Left:
                        tickerBounds.Width = maximumHeight;
                        break;
                    case DockStyle.Right:
                        tickerBounds.X = tickerBounds.Right - maximumHeight;
                        tickerBounds.Width = maximumHeight;
                        break;
                    case DockStyle.Fill:
                        break;
                    case DockStyle.Bottom:
                    default:
                        tickerBounds.Y = tickerBounds.Bottom - maximumHeight;
                        tickerBounds.Height = maximumHeight;
                        break;
                }

                // Rectangle.Ceiling rounds each coordinate and size up to whole pixels for the
                // form's Bounds; the icon box stays fractional.
                return new Tuple<RectangleF, Rectangle>(tickerIconBounds, Rectangle.Ceiling(tickerBounds));
            }

            /// <summary>
            /// The overloads without a Graphics create one from the form for measuring and dispose
            /// it before returning.
            /// </summary>
            private TickerItem CalculateTickerItem()
            {
                Graphics graphics = CreateGraphics();
                TickerItem item = CalculateTickerItem(graphics);
                graphics.Dispose();
                return item;
            }

            private TickerItem CalculateTickerItem(Graphics graphics)
            {
                return CalculateTickerItem(graphics, TickerText, TickerCaption, TickerIcon, TickerSeparator);
            }

            private TickerItem CalculateTickerItem(string text, string caption, Icon icon, string separator)
            {
                Graphics graphics = CreateGraphics();
                TickerItem item = CalculateTickerItem(graphics, text, caption, icon, separator);
                graphics.Dispose();
                return item;
            }

            /// <summary>
            /// Measures one item and lays out its parts side by side. Leftward or standing movement
            /// orders them separator, icon, caption, text; rightward movement reverses this, so in
            /// either direction the separator enters the band first.
            /// </summary>
            private TickerItem CalculateTickerItem(Graphics graphics, string text, string caption, Icon icon, string separator)
            {
                TickerItem item = new TickerItem()
                {
                    Separator = separator,
                    Icon = icon,
                    Caption = caption,
                    Text = text,
                };

                // Example with padding 5 all round: left starts at 5, a 30-pixel separator sits at
                // X 10 and left moves to 45, then a 100-pixel text sits at X 50; the item is 40 +
                // 110 = 150 wide.
                float left = TickerPadding.Left;
                item.Bounds = RectangleF.Empty;
                item.SeparatorBounds = RectangleF.Empty;
                item.IconBounds = RectangleF.Empty;
                item.CaptionBounds = RectangleF.Empty;
                item.TextBounds = RectangleF.Empty;

                // Zero speed takes this branch too, so a standing ticker uses the leftward order.
                if (SpeedPixelsPerMillisecond <= 0)
                {
                    if (!string.IsNullOrEmpty(item.Separator))
                    {
                        item.SeparatorBounds = new RectangleF(new PointF(left + TickerPadding.Left, 0), graphics.MeasureString(item.Separator, SeparatorFont));
                        left += item.SeparatorBounds.Width + TickerPadding.Horizontal;
                        item.Bounds.Width += (item.SeparatorBounds.Width + TickerPadding.Horizontal);
                        item.Bounds.Height = Math.Max(item.Bounds.Height, item.SeparatorBounds.Height);
                    }

                    if (item.Icon != null)
                    {
                        item.IconBounds = TickerIconBounds;
                        item.IconBounds.X = left + TickerPadding.Left;
                        left += item.IconBounds.Width + TickerPadding.Horizontal;
                        item.Bounds.Width += (item.IconBounds.Width + TickerPadding.Horizontal);
                        // With Stretch, the icon height already includes the vertical padding, so
                        // it is subtracted here. Otherwise the padding added to the item's height
                        // below would count twice.
                        item.Bounds.Height = Math.Max(item.Bounds.Height, TickerIconLayout == ImageLayout.Stretch ? item.IconBounds.Height - TickerPadding.Vertical : item.IconBounds.Height);
                    }

                    if (!string.IsNullOrEmpty(item.Caption))
                    {
                        item.CaptionBounds = new RectangleF(new PointF(left + TickerPadding.Left, 0), graphics.MeasureString(item.Caption, CaptionFont));
                        left += item.CaptionBounds.Width + TickerPadding.Horizontal;
                        item.Bounds.Width += (item.CaptionBounds.Width + TickerPadding.Horizontal);
                        item.Bounds.Height = Math.Max(item.Bounds.Height, item.CaptionBounds.Height);
                    }

                    if (!string.IsNullOrEmpty(item.Text))
                    {
                        item.TextBounds = new RectangleF(new PointF(left + TickerPadding.Left, 0), graphics.MeasureString(item.Text, TextFont));
                        left += item.TextBounds.Width + TickerPadding.Horizontal;
                        item.Bounds.Width += (item.TextBounds.Width + TickerPadding.Horizontal);
                        item.Bounds.Height = Math.Max(item.Bounds.Height, item.TextBounds.Height);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(item.Text))
                    {
                        item.TextBounds = new RectangleF(new PointF(left + TickerPadding.Left, 0), graphics.MeasureString(item.Text, TextFont));
                        left += item.TextBounds.Width + TickerPadding.Horizontal;
                        item.Bounds.Width += (item.TextBounds.Width + TickerPadding.Horizontal);
                        item.Bounds.Height = Math.Max(item.Bounds.Height, item.TextBounds.Height);
                    }

                    if (!string.IsNullOrEmpty(item.Caption))
                    {
                        item.CaptionBounds = new RectangleF(new PointF(left + TickerPadding.Left, 0), graphics.MeasureString(item.Caption, CaptionFont));
                        left += item.CaptionBounds.Width + TickerPadding.Horizontal;
                        item.Bounds.Width += (item.CaptionBounds.Width + TickerPadding.Horizontal);
                        item.Bounds.Height = Math.Max(item.Bounds.Height, item.CaptionBounds.Height);
                    }

                    if (item.Icon != null)
                    {
                        item.IconBounds = TickerIconBounds;
                        item.IconBounds.X = left + TickerPadding.Left;
                        left += item.IconBounds.Width + TickerPadding.Horizontal;
                        item.Bounds.Width += (item.IconBounds.Width + TickerPadding.Horizontal);
                        item.Bounds.Height = Math.Max(item.Bounds.Height, TickerIconLayout == ImageLayout.Stretch ? item.IconBounds.Height - TickerPadding.Vertical : item.IconBounds.Height);
                    }

                    if (!string.IsNullOrEmpty(item.Separator))
                    {
                        item.SeparatorBounds = new RectangleF(new PointF(left + TickerPadding.Left, 0), graphics.MeasureString(item.Separator, SeparatorFont));
                        left += item.SeparatorBounds.Width + TickerPadding.Horizontal;
                        item.Bounds.Width += (item.SeparatorBounds.Width + TickerPadding.Horizontal);
                        item.Bounds.Height = Math.Max(item.Bounds.Height, item.SeparatorBounds.Height);
                    }
                }

                // Vertical padding is added once for the whole item, then both sizes are rounded
                // up to whole pixels, so 149.3 by 41.2 becomes 150 by 42.
                item.Bounds.Height += TickerPadding.Vertical;
                item.Bounds.Size = new SizeF((int)Math.Ceiling(item.Bounds.Width), (int)Math.Ceiling(item.Bounds.Height));

                return item;
            }

            /// <summary>
            /// Draws one item with its origin moved to location. Each part's Y is centred in the
            /// item's content height, and the translation is undone at the end so the next item
            /// starts from the same transform.
            /// </summary>
            private void DrawTickerItem(Graphics graphics, TickerItem item, PointF location)
            {
                graphics.TranslateTransform(location.X, location.Y);

                if (!string.IsNullOrEmpty(item.Separator))
                {
                    Brush theSeparatorBrush = new SolidBrush(SeparatorColor);
                    // Example: item height 50, separator 37 high, padding 2 top and bottom: Y = 2
                    // + ((50 - 37) - 4) / 2 = 6.5.
                    item.SeparatorBounds.Y = TickerPadding.Top + (((item.Bounds.Height - item.SeparatorBounds.Height) - TickerPadding.Vertical) / 2);
                    // The band is cleared with TextBackColor before drawing, so a separate fill is
                    // only needed for a different colour; it covers the part plus its horizontal
                    // padding over the item's full height.
                    if (SeparatorBackColor != TextBackColor)
                    {
                        Brush theSeparatorBackBrush = new SolidBrush(SeparatorBackColor);
                        RectangleF theSeparatorBackBounds = new RectangleF(item.SeparatorBounds.X - TickerPadding.Left, 0, item.SeparatorBounds.Width + TickerPadding.Horizontal, item.Bounds.Height);
                        graphics.FillRectangle(theSeparatorBackBrush, theSeparatorBackBounds);
                        theSeparatorBackBrush.Dispose();
                    }
                    graphics.DrawString(item.Separator, SeparatorFont, theSeparatorBrush, item.SeparatorBounds.Location);
                    theSeparatorBrush.Dispose();
                }

                if (item.Icon != null)
                {
                    Rectangle theIconBounds = Rectangle.Round(item.IconBounds);

                    // Tiles the item's icon.
                    if (TickerIconLayout == ImageLayout.Tile)
                    {
                        // Tiles are repeated down to the item's height, starting at the centred Y
                        // from CalculateBounds. Without a form TickerIcon the tile box is empty.
                        while (theIconBounds.Height > 0 && theIconBounds.Y < item.Bounds.Height)
                        {
                            graphics.DrawIcon(item.Icon, theIconBounds);

                            theIconBounds.Y += theIconBounds.Height;
                        }
                    }
                    else
                    {
                        graphics.DrawIcon(item.Icon, theIconBounds);
                    }
                }

                if (!string.IsNullOrEmpty(item.Caption))
                {
                    Brush theCaptionBrush = new SolidBrush(CaptionColor);
                    item.CaptionBounds.Y = TickerPadding.Top + (((item.Bounds.Height - item.CaptionBounds.Height) - TickerPadding.Vertical) / 2);
                    if (CaptionBackColor != TextBackColor)
                    {
                        Brush theCaptionBackBrush = new SolidBrush(CaptionBackColor);
                        RectangleF theCaptionBackBounds = new RectangleF(item.CaptionBounds.X - TickerPadding.Left, 0, item.CaptionBounds.Width + TickerPadding.Horizontal, item.Bounds.Height);
                        graphics.FillRectangle(theCaptionBackBrush, theCaptionBackBounds);
                        theCaptionBackBrush.Dispose();
                    }
                    graphics.DrawString(item.Caption, CaptionFont, theCaptionBrush, item.CaptionBounds.Location);
                    theCaptionBrush.Dispose();
                }

                // Text has no background fill of its own; it always sits on the band's cleared
                // colour.
                if (!string.IsNullOrEmpty(item.Text))
                {
                    Brush theTextBrush = new SolidBrush(TextColor);
                    item.TextBounds.Y = TickerPadding.Top + (((item.Bounds.Height - item.TextBounds.Height) - TickerPadding.Vertical) / 2);
                    graphics.DrawString(item.Text, TextFont, theTextBrush, item.TextBounds.Location);
                    theTextBrush.Dispose();
                }

                graphics.TranslateTransform(-location.X, -location.Y);
            }

            /// <summary>
            /// Draws left-moving or standing text. The strip of items starts at offset; once its
            /// left end has passed the band's left edge and its right end has come inside, a copy
            /// is drawn after it. When the strip has fully left the band, the copy becomes the
            /// strip: the returned offset jumps to the copy's start, visibility flags move over,
            /// marked items are dropped and held items join.
            /// </summary>
            private float DrawTicker(Graphics graphics, RectangleF bounds, float offset)
            {
                RectangleF virtualBounds = RectangleF.Empty;
                virtualBounds.X = offset;

                TickerItem[] tickerItems = TickerQueue.ToArray();

                // Clearing here stands in for the skipped background paint.
                graphics.Clear(TextBackColor);

                // Draws each item from left to right until the right border of the control.

                PointF location = virtualBounds.Location;

                for (int index = 0; index < tickerItems.Length; index++)
                {
                    TickerItem item = tickerItems[index];

                    // Items held with ToAdd are left out of the strip; they only appear in the
                    // copy until the next wrap.
                    if ((item != null) && !item.ToAdd)
                    {
                        item.IsVisible = ((location.X < bounds.Right) && ((location.X + item.Bounds.Width) > bounds.Left));

                        if (item.IsVisible)
                        {
                            location.Y = (bounds.Height - item.Bounds.Height) / 2;
                            DrawTickerItem(graphics, item, location);
                        }

                        // Items are spaced by the right padding, and the accumulated width is what
                        // the wrap test below uses.
                        virtualBounds.Width += (item.Bounds.Width + TickerPadding.Right);
                        location.X = virtualBounds.Right;
                    }
                }

                if ((virtualBounds.Left < bounds.Left) && (virtualBounds.Right < bounds.Right))
                {
                    // The copy starts one band width after the strip's start or right after its
                    // end, whichever is later. Example: band 0 to 1000, strip from -200 and 600
                    // wide: Min(200, 600) = 200 puts the copy at 800, 400 pixels after the strip's
                    // end; a 1500-wide strip from -900 gives Min(900, 400) = 400, copy at 600, its
                    // very end.
                    location = new PointF(bounds.Right - Math.Min(bounds.Left - virtualBounds.Left, bounds.Right - virtualBounds.Right), virtualBounds.Top);

                    // While part of the strip is still on screen, both strip and copy are drawn;
                    // otherwise the copy takes over.
                    if (virtualBounds.Right >= bounds.Left)
                    {
                        for (int index = 0; index < tickerItems.Length; index++)
                        {
                            TickerItem item = tickerItems[index];

                            // Items marked for removal are left out of the copy unless it already
                            // shows them, so they vanish once they scroll away.
                            if ((item != null) && (!item.ToRemove || item.IsCopyVisible))
                            {
                                item.IsCopyVisible = ((location.X < bounds.Right) && ((location.X + item.Bounds.Width) > bounds.Left));

                                if (item.IsCopyVisible)
                                {
                                    location.Y = (bounds.Height - item.Bounds.Height) / 2;
                                    DrawTickerItem(graphics, item, location);
                                }

                                location.X += (item.Bounds.Width + TickerPadding.Right);
                            }
                        }
                    }
                    else
                    {
                        // Wrap step: the copy's start becomes the strip's offset, what the copy
                        // showed counts as shown by the strip, and the queue is pruned.
                        virtualBounds.X = location.X;

                        foreach (TickerItem item in tickerItems)
                        {
                            if (item != null)
                            {
                                item.IsVisible = item.IsCopyVisible;
                                item.IsCopyVisible = false;
                            }
                        }

                        foreach (TickerItem item in tickerItems)
                        {
                            if (item != null)
                            {
                                // A marked item is removed only when the copy did not show it;
                                // otherwise it stays and is checked again at a later wrap.
                                if (item.ToRemove && !item.IsVisible && !item.IsCopyVisible)
                                {
                                    TickerQueue.Remove(item);
                                }
                                else if (item.ToAdd)
                                {
                                    item.ToAdd = false;
                                }
                            }
                        }
                    }
                }

                // The offset is unchanged unless the wrap step moved it.
                return virtualBounds.X;
            }

            /// <summary>
            /// Mirror of DrawTicker for right-moving text. Items are placed right to left from
            /// offset, so offset is the strip's right end and items are spaced by the full
            /// horizontal padding. The copy is drawn to the left, and once the strip's left end,
            /// offset minus the total width, has passed the band's right edge, the copy takes over
            /// in the same wrap step.
            /// </summary>
            private float DrawReverseTicker(Graphics graphics, RectangleF bounds, float offset)
            {
                RectangleF virtualBounds = RectangleF.Empty;
                virtualBounds.X = offset;

                TickerItem[] tickerItems = TickerQueue.ToArray();

                graphics.Clear(TextBackColor);

                PointF location = virtualBounds.Location;

                for (int index = 0; index < tickerItems.Length; index++)
                {
                    TickerItem item = tickerItems[index];

                    if ((item != null) && !item.ToAdd)
                    {
                        // The position moves left before drawing, so the first item ends one
                        // horizontal padding short of offset.
                        location.X -= (item.Bounds.Width + TickerPadding.Horizontal);

                        item.IsVisible = ((location.X < bounds.Right) && ((location.X + item.Bounds.Width) > bounds.Left));

                        if (item.IsVisible)
                        {
                            location.Y = (bounds.Height - item.Bounds.Height) / 2;
                            DrawTickerItem(graphics, item, location);
                        }

                        virtualBounds.Width += (item.Bounds.Width + TickerPadding.Horizontal);
                    }
                }

                // Draws the items newly entered from the left (when the item's right border enters the control).

                if ((virtualBounds.Right > bounds.Right) && (virtualBounds.Left > bounds.Left))
                {
                    // This mirrors the copy in DrawTicker for left-to-right movement. Subtracting
                    // the total width places the copy so that it ends where the strip began.
                    location = new PointF(bounds.Left + Math.Min(virtualBounds.Right - bounds.Right, virtualBounds.Left - bounds.Left) - virtualBounds.Width, virtualBounds.Top);

                    if (virtualBounds.Left - virtualBounds.Width <= bounds.Right)
                    {
                        for (int index = 0; index < tickerItems.Length; index++)
                        {
                            TickerItem item = tickerItems[index];

                            if ((item != null) && (!item.ToRemove || item.IsCopyVisible))
                            {
                                // Copy items are likewise placed leftward from the copy's
                                // position.
                                location.X -= (item.Bounds.Width + TickerPadding.Horizontal);

                                item.IsCopyVisible = ((location.X < bounds.Right) && ((location.X + item.Bounds.Width) > bounds.Left));

                                if (item.IsCopyVisible)
                                {
                                    location.Y = (bounds.Height - item.Bounds.Height) / 2;
                                    DrawTickerItem(graphics, item, location);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Wrap step as in DrawTicker: the copy's position becomes the new offset
                        // and the queue is pruned.
                        virtualBounds.X = location.X;

                        foreach (TickerItem item in tickerItems)
                        {
                            if (item != null)
                            {
                                item.IsVisible = item.IsCopyVisible;
                                item.IsCopyVisible = false;
                            }
                        }

                        foreach (TickerItem item in tickerItems)
                        {
                            if (item != null)
                            {
                                if (item.ToRemove && !item.IsVisible && !item.IsCopyVisible)
                                {
                                    TickerQueue.Remove(item);
                                }
                                else if (item.ToAdd)
                                {
                                    item.ToAdd = false;
                                }
                            }
                        }
                    }
                }

                return virtualBounds.X;
            }

            /// <summary>
            /// Paints one frame: computes the strip's new offset from the time since the last
            /// paint, then draws through DrawTicker or DrawReverseTicker and keeps the offset it
            /// returns.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                RectangleF bounds = ClientRectangle;

                if ((TickerDock == DockStyle.Left) || (TickerDock == DockStyle.Right))
                {
                    // Transposes drawing to neutralize vertical dock.

                    bounds.Size = new SizeF(bounds.Height, bounds.Width);
                    // With width and height already swapped, the rotation turns drawing X into
                    // screen Y and the translation keeps the rotated drawing inside the band;
                    // left-moving text therefore runs upward in a side band.
                    graphics.RotateTransform(90);
                    graphics.TranslateTransform(0, -bounds.Height);
                }

                float theOffset = 0;
                DateTime tickTime = DateTime.Now;

                if (LastTick != DateTime.MinValue)
                {
                    // Calculates the offset with accurate timing.

                    float virtualOffset = (float)(SpeedPixelsPerMillisecond * (tickTime - LastTick).TotalMilliseconds);
                    // Example: at -0.038 pixels per millisecond, a paint 20 ms after the previous
                    // one moves the strip by about -0.76 pixels; a one-second stall moves it 38
                    // pixels at once.
                    theOffset = LastOffset + virtualOffset;
                }
                else
                {
                    // First paint after a reset: left-moving text starts at the right edge and
                    // enters from there; right-moving or standing text starts at the left edge.
                    theOffset = ((SpeedPixelsPerMillisecond < 0) ? bounds.Right : bounds.Left);
                }

                if (SpeedPixelsPerMillisecond <= 0)
                {
                    LastOffset = DrawTicker(graphics, bounds, theOffset);
                }
                else
                {
                    LastOffset = DrawReverseTicker(graphics, bounds, theOffset);
                }

                LastTick = tickTime;
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                // Do nothing; OnPaint draws the complete background.
            }

            /// <summary>
            /// The first item is added to an empty queue, so it is not held back and appears on the
            /// first paint.
            /// </summary>
            private void InitializeTickerQueue()
            {
                TickerQueue.Clear();
                TickerQueue.Add(CalculateTickerItem());
            }

            /// <summary>
            /// Clearing first means EnqueueText sees an empty queue, so the new item is drawn at
            /// once instead of waiting for a wrap.
            /// </summary>
            public void SetText(string text, string caption = null, Icon icon = null)
            {
                TickerQueue.Clear();
                EnqueueText(text, caption, icon);
            }

            public void EnqueueText(string text, string caption = null, Icon icon = null)
            {
                // The separator is the form's current one, not a parameter, so every item shares
                // it.
                TickerItem item = CalculateTickerItem(text, caption, icon, TickerSeparator);

                if (TickerQueue.Count > 0)
                {
                    item.ToAdd = true;
                }

                TickerQueue.Add(item);
            }

            /// <summary>
            /// Counts every queued item, including those still held back or marked for removal.
            /// </summary>
            public int GetTextCount()
            {
                return TickerQueue.Count;
            }

            public void DequeueText(bool immediately = false)
            {
                if (TickerQueue.Count == 0)
                {
                    return;
                }

                if (immediately)
                {
                    // Removes the oldest item at once, even if it is on screen.
                    TickerQueue.RemoveAt(0);
                }
                else
                {
                    // Marks the oldest unmarked item; each call marks one more. Example: with
                    // three items, two calls mark the first two and leave the third.
                    foreach (TickerItem item in TickerQueue.ToArray())
                    {
                        if ((item != null) && !item.ToRemove)
                        {
                            item.ToRemove = true;
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// The close button is shown while the pointer is over the band; the trace lines only
            /// log for diagnostics.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e)
            {
                Point mouse = PointToClient(Cursor.Position);
                Control child = GetChildAtPoint(mouse);
                string childname = child == null ? "(none)" : string.Format("[{0}] '{1}'", child.GetType().Name, child.Name);

                System.Diagnostics.Trace.WriteLine(string.Format("OnMouseEnter at {0} over {1}", mouse, childname));

                CloseButton.Visible = true;

                base.OnMouseEnter(e);
            }

            /// <summary>
            /// Runs once: it unsubscribes itself and re-runs the form's leave logic with the child
            /// that was left.
            /// </summary>
            private void child_MouseLeave(object sender, EventArgs e)
            {
                Control child = sender as Control;
                string childname = child == null ? "(none)" : string.Format("[{0}] '{1}'", child.GetType().Name, child.Name);

                System.Diagnostics.Trace.WriteLine(string.Format("child_MouseLeave {0}", childname));

                child.MouseLeave -= child_MouseLeave;

                OnMouseLeave(new ChildLeftEventArgs(child));
            }

            /// <summary>
            /// WinForms raises MouseLeave on the form when the pointer moves onto a child such as
            /// the close button. The button is hidden only when no child, or the form itself, is
            /// under the pointer, or when the pointer is still over the child reported as left;
            /// otherwise hiding waits for that child's own MouseLeave.
            /// </summary>
            protected override void OnMouseLeave(EventArgs e)
            {
                Point mouse = PointToClient(Cursor.Position);
                Control child = GetChildAtPoint(mouse);
                string childname = child == null ? "(none)" : string.Format("[{0}] '{1}'", child.GetType().Name, child.Name);

                System.Diagnostics.Trace.WriteLine(string.Format("OnMouseLeave at {0} over {1}", mouse, childname));

                if ((child == null) || (child == this) || ((e is ChildLeftEventArgs) && ((e as ChildLeftEventArgs).Child == child)))
                {
                    CloseButton.Visible = false;
                }
                else
                {
                    child.MouseLeave += child_MouseLeave;
                }

                base.OnMouseLeave(e);
            }

            /// <summary>
            /// Lets OnMouseLeave tell a leave forwarded from a child apart from the form's own.
            /// </summary>
            protected class ChildLeftEventArgs : EventArgs
            {
                public Control Child { get; private set; }

                protected internal ChildLeftEventArgs(Control child)
                {
                    Child = child;
                }
            }
        }
    }
}
