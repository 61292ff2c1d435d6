/*
 * Shows a TextDisplayControl docked on a real Form and checks its scroll panel layout and its
 * keyboard scrolling by comparing rendered bitmaps. Keys are fed through a subclass that builds
 * the key-down message itself. Each step runs pending window messages so painting and layout
 * finish before anything is measured.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Ixdara.Common.Controls;
using Xunit;

namespace Ixdara.Vault.POSInterface.Tests
{
    /// <summary>
    /// TextDisplayControl on a shown Form (run under xvfb-run).
    /// </summary>
    public class TextDisplayControlTests : IDisposable
    {
        /// <summary>Hands the focused control a key as the message loop does.</summary>
        private class KeyedTextDisplayControl : TextDisplayControl
        {
            private const int WM_KEYDOWN = 0x0100;

            public void Press(Keys key)
            {
                // The key code travels in the message's wParam, as in a real key-down.
                Message message = Message.Create(Handle, WM_KEYDOWN, (IntPtr)key, IntPtr.Zero);
                // Pre-processing runs first, and only a message it does not report as processed is
                // sent on to WndProc, so no key is handled twice.
                if (PreProcessControlMessage(ref message) != PreProcessControlState.MessageProcessed)
                {
                    WndProc(ref message);
                }
                // Runs pending messages so the repaint caused by the key has happened before the
                // test draws the control.
                Application.DoEvents();
            }
        }

        private readonly Form form_ = new Form();
        private readonly KeyedTextDisplayControl control_ = new KeyedTextDisplayControl();

        /// <summary>The control fills a form smaller than its design size, beside a button.</summary>
        public TextDisplayControlTests()
        {
            form_.ClientSize = new Size(400, 300);
            control_.Dock = DockStyle.Fill;
            form_.Controls.Add(control_);
            // The bottom-docked button takes its height out of the 300-pixel client area, so the
            // control fills only what remains.
            form_.Controls.Add(new Button { Text = "OK", Dock = DockStyle.Bottom });
            form_.Show();
            // Focus comes after Show, since a control that is not yet shown cannot take focus.
            control_.Focus();
        }

        public void Dispose()
        {
            form_.Close();
            form_.Dispose();
        }

        private void Display(string text)
        {
            control_.DisplayText = text;
            // Refresh repaints at once and DoEvents handles any remaining messages, so the new
            // text is on screen before a test checks it.
            control_.Refresh();
            Application.DoEvents();
        }

        private byte[] Drawn()
        {
            using (Bitmap bitmap = new Bitmap(control_.Width, control_.Height))
            using (MemoryStream stream = new MemoryStream())
            {
                control_.DrawToBitmap(bitmap, new Rectangle(0, 0, control_.Width, control_.Height));
                // Saved as BMP bytes so two drawings can be compared byte for byte; identical
                // output gives equal arrays.
                bitmap.Save(stream, ImageFormat.Bmp);
                return stream.ToArray();
            }
        }

        private static string Lines(int count)
        {
            string text = "";
            for (int i = 1; i <= count; ++i)
            {
                text += "Line " + i + Environment.NewLine;
            }
            return text;
        }

        [Fact]
        public void TheScrollPanelShowsAtTheRightEdgeOnlyWhenTheTextDoesNotFit()
        {
            // Takes the control's first child as the scroll panel.
            Control scrollPanel = control_.Controls[0];

            Display("Insert card");
            Assert.False(scrollPanel.Visible);

            Display(Lines(30));
            Assert.True(scrollPanel.Visible);
            Assert.True(control_.ClientRectangle.Contains(scrollPanel.Bounds), scrollPanel.Bounds.ToString());
            // The panel must lie inside the client area, with its right edge within 4 pixels of
            // the client width.
            Assert.True(scrollPanel.Right >= control_.ClientSize.Width - 4, scrollPanel.Bounds.ToString());
        }

        [Fact]
        public void DownKeysScrollTheTextAndUpAtTheTopDoesNot()
        {
            Display(Lines(30));
            byte[] top = Drawn();

            // At the top, an Up key changes nothing, so the drawing must equal the first one.
            control_.Press(Keys.Up);
            Assert.Equal(top, Drawn());

            control_.Press(Keys.Down);
            byte[] down = Drawn();
            Assert.NotEqual(top, down);

            control_.Press(Keys.PageDown);
            Assert.NotEqual(down, Drawn());
        }
    }
}
