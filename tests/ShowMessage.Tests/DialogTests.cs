/*
 * Runs the ticker and notify-icon cmdlets through the Shell helper and checks what they give. The
 * checks cover one-second timeouts, errors for missing icon files and missing text, and the
 * warning for an ignored -Icon. They also cover the mapping between DialogBoxResult and
 * DialogResult, and the TickerForm text queue and its painting. The last tests use the UseTask,
 * UseRunspace and Spawn modes, which output an AsyncActionState instead of a result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static ShowMessage.ShowTickerMessageCommand;

namespace ShowMessage.Tests
{
    public class DialogTests
    {
        private static readonly TimeSpan OneSecond = TimeSpan.FromSeconds(1);

        [Fact]
        public void TickerEndsWithTimeout()
        {
            // The values are strings, such as "00:00:01", "Top" and "Yellow", which the binder
            // converts to the parameter types. The one-second timeout leaves Timeout as the only
            // output.
            var run = Shell.Run("Show-TickerMessage", "Text", "Markets open", "Caption", "News", "Timeout", "00:00:01", "Dock", "Top", "TextColor", "Yellow");
            Assert.Empty(run.PowerShell.Streams.Error);
            Assert.Equal(new object[] { DialogBoxResult.Timeout }, run.Output);
        }

        [Fact]
        public void NotifyIconEndsWithTimeout()
        {
            // Here the timeout is passed as a TimeSpan, which the binder takes as it is.
            var run = Shell.Run("Show-NotifyIconMessage", "Text", "Backup done", "Caption", "Backup", "Icon", "Information", "Timeout", OneSecond);
            Assert.Empty(run.PowerShell.Streams.Error);
            Assert.Equal(new object[] { DialogBoxResult.Timeout }, run.Output);
        }

        [Fact]
        public void MissingIconFilesAndTextAreErrors()
        {
            var ticker = Shell.Run("Show-TickerMessage", "Text", "Hi", "TickerIcon", "missing.ico");
            Assert.Empty(ticker.Output);
            // The relative icon name appears in the error resolved against the current directory.
            Assert.Equal(string.Format("Icon '{0}' not found.", Path.Combine(Environment.CurrentDirectory, "missing.ico")), ticker.PowerShell.Streams.Error.Single().ToString());

            var notify = Shell.Run("Show-NotifyIconMessage", "Text", "Hi", "NotifyIcon", "missing.ico");
            // For the notify icon the missing file is checked by its exception type, a
            // FileNotFoundException, rather than by its message.
            Assert.IsType<FileNotFoundException>(notify.PowerShell.Streams.Error.Single().Exception);

            var noText = Shell.Run("Show-TickerMessage", "Caption", "News");
            // Text is mandatory, so binding fails before the cmdlet runs, and the message names
            // the missing parameter.
            Assert.Contains("missing mandatory parameters: Text", noText.PowerShell.Streams.Error.Single().ToString());
        }

        [Fact]
        public void IconIsIgnoredBesideATickerIconFile()
        {
            // A real icon file is saved from the system application icon so that TickerIcon loads;
            // only then is -Icon reported as ignored.
            string iconFile = Path.Combine(Shell.TempFolder(), "ticker.ico");
            using (FileStream stream = File.Create(iconFile))
            {
                SystemIcons.Application.Save(stream);
            }
            var run = Shell.Run("Show-TickerMessage", "Text", "Hi", "TickerIcon", iconFile, "Icon", "Warning", "Timeout", OneSecond);
            Assert.Equal("The value 'Warning' of the -Icon parameter is ignored.", run.PowerShell.Streams.Warning.Single().Message);
            Assert.Equal(new object[] { DialogBoxResult.Timeout }, run.Output);
        }

        [Fact]
        public void ResultsMapBothWays()
        {
            // To and Back invert each other for Ok. Timeout maps to Abort, None maps back to None,
            // and YesNoCancel gives its three results in button order.
            Assert.Equal(DialogBoxResult.Ok, ResultMapping.Back(ResultMapping.To(DialogBoxResult.Ok)));
            Assert.Equal(DialogResult.Abort, ResultMapping.To(DialogBoxResult.Timeout));
            Assert.Equal(DialogBoxResult.None, ResultMapping.Back(DialogResult.None));
            Assert.Equal(new[] { DialogBoxResult.Yes, DialogBoxResult.No, DialogBoxResult.Cancel }, ResultMapping.Buttons(MessageBoxButtonSet.YesNoCancel));
        }

        /// <summary>
        /// Deriving from the command gives access to its static conversion helpers, which these
        /// wrappers expose to the tests.
        /// </summary>
        private class ResultMapping : ShowTickerMessageCommand
        {
            public static DialogResult To(DialogBoxResult value) { return ToDialogResult(value); }

            public static DialogBoxResult Back(DialogResult value) { return ToDialogBoxResult(value); }

            public static DialogBoxResult[] Buttons(MessageBoxButtonSet set) { return ToDialogBoxResults(set); }
        }

        [Fact]
        public void TickerQueueReplacesAddsAndRemovesTexts()
        {
            using (TickerForm form = new TickerForm())
            {
                // SetText starts the queue and EnqueueText adds to it. DequeueText(true) then
                // removes the head at once, taking the count from 2 to 1.
                form.SetText("one");
                form.EnqueueText("two");
                Assert.Equal(2, form.GetTextCount());
                form.DequeueText(true);
                Assert.Equal(1, form.GetTextCount());
                // Without immediately the head is only marked, and goes at the next wrap.
                form.DequeueText();
                Assert.Equal(1, form.GetTextCount());
                // SetText replaces the whole queue, so the count stays at 1.
                form.SetText("three");
                Assert.Equal(1, form.GetTextCount());

                // Tiled, with no icon of the form's own: an item's icon has an empty tile box.
                form.TickerIconLayout = ImageLayout.Tile;
                form.SetText("four", null, SystemIcons.Warning);
                // OnPaint is not public, so it is invoked by reflection onto an off-screen bitmap,
                // three times 50 ms apart. The test passes if no paint throws.
                MethodInfo onPaint = typeof(TickerForm).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance);
                using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    for (int paint = 0; paint < 3; paint++, Thread.Sleep(50))
                    {
                        onPaint.Invoke(form, new object[] { new PaintEventArgs(graphics, form.ClientRectangle) });
                    }
                }
            }
        }

        [Fact]
        public void ControlInterfaceSetsTheText()
        {
            using (TickerForm form = new TickerForm())
            {
                ((IMessageControl)new TickerControl(form)).SetText("body");
                // TickerQueue is private and is read by reflection. SetText through the interface
                // leaves one item, with the text and a null caption.
                TickerForm.TickerItem item = ((List<TickerForm.TickerItem>)typeof(TickerForm).GetField("TickerQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Single();
                Assert.Equal("body", item.Text);
                Assert.Null(item.Caption);
            }
        }

        [Fact]
        public void UseTaskHandsOutTheControlAndCloseEndsWithOk()
        {
            // With UseTask the cmdlet outputs the state at once while the ticker keeps running,
            // and its Control is a TickerControl.
            AsyncActionState state = (AsyncActionState)Shell.Run("Show-TickerMessage", "Text", "one", "UseTask", true).Output.Single();
            TickerControl control = Assert.IsType<TickerControl>(state.Control);
            // No -Dock: the band lies along the bottom edge, where CalculateBounds put it.
            Assert.Equal(Screen.PrimaryScreen.WorkingArea.Bottom, ((TickerForm)typeof(TickerControl).GetField("TickerForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control)).Bounds.Bottom);
            // The control's queue calls behave as on the form: the count is 2 after enqueueing and
            // 1 after SetText.
            control.EnqueueText("two");
            Assert.Equal(2, control.TextCount);
            control.SetText("three");
            Assert.Equal(1, control.TextCount);
            // Closing through the control ends the task with Ok, and Wait blocks until that result
            // is set.
            control.Close();
            state.Wait();
            Assert.Equal(DialogBoxResult.Ok, state.Result);
        }

        [Fact]
        public void UseRunspaceWritesTheStateOfTheTask()
        {
            // UseRunspace also outputs a state with a control, and Close followed by Wait gives
            // Ok.
            AsyncActionState state = (AsyncActionState)Shell.Run("Show-TickerMessage", "Text", "one", "UseRunspace", true).Output.Single();
            state.Control.Close();
            state.Wait();
            Assert.Equal(DialogBoxResult.Ok, state.Result);
        }

        [Fact]
        public void NotifyIconTaskEndsWithTimeout()
        {
            // The notify icon hands out no control, so the task can only end by its timeout.
            AsyncActionState state = (AsyncActionState)Shell.Run("Show-NotifyIconMessage", "Text", "Hi", "UseTask", true, "Timeout", OneSecond).Output.Single();
            Assert.Null(state.Control);
            state.Wait();
            Assert.Equal(DialogBoxResult.Timeout, state.Result);
        }

        [Fact]
        public void FailingTaskEndsWithItsError()
        {
            // A failing task still outputs a state. That state is already terminated and carries
            // the FileNotFoundException as ErrorData.
            AsyncActionState state = (AsyncActionState)Shell.Run("Show-TickerMessage", "Text", "Hi", "UseTask", true, "TickerIcon", "missing.ico").Output.Single();
            Assert.True(state.IsTerminated);
            Assert.IsType<FileNotFoundException>(state.GetComplexData().OfType<ErrorData>().Single().ErrorRecord.Exception);

            // The agent sends the error back.
            state = (AsyncActionState)Shell.Run("Show-TickerMessage", "Text", "Hi", "Spawn", true, "TickerIcon", Path.Combine(Environment.CurrentDirectory, "missing.ico")).Output.Single();
            // Here the state is waited on before its data is read, while the UseTask failure above
            // was already terminated when it was output.
            state.Wait();
            Assert.IsType<FileNotFoundException>(state.GetComplexData().OfType<ErrorData>().Single().ErrorRecord.Exception);
        }
    }
}
