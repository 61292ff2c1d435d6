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
        /// <summary>Hands the control keys as the form does when it has the focus.</summary>
        private class KeyedTextDisplayControl : TextDisplayControl
        {
            public void Press(Keys key)
            {
                OnKeyDown(new KeyEventArgs(key));
                Application.DoEvents();
            }
        }

        private readonly Form form_ = new Form();
        private readonly KeyedTextDisplayControl control_ = new KeyedTextDisplayControl();

        public TextDisplayControlTests()
        {
            form_.ClientSize = new Size(600, 260);
            control_.Location = new Point(10, 10);
            form_.Controls.Add(control_);
            form_.Show();
        }

        public void Dispose()
        {
            form_.Close();
            form_.Dispose();
        }

        private void Display(string text)
        {
            control_.DisplayText = text;
            control_.Refresh();
            Application.DoEvents();
        }

        private byte[] Drawn()
        {
            using (Bitmap bitmap = new Bitmap(control_.Width, control_.Height))
            using (MemoryStream stream = new MemoryStream())
            {
                control_.DrawToBitmap(bitmap, new Rectangle(0, 0, control_.Width, control_.Height));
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
        public void TheScrollPanelShowsOnlyWhenTheTextDoesNotFit()
        {
            Control scrollPanel = control_.Controls[0];

            Display("Insert card");
            Assert.False(scrollPanel.Visible);

            Display(Lines(30));
            Assert.True(scrollPanel.Visible);
        }

        [Fact]
        public void DownKeysScrollTheTextAndUpAtTheTopDoesNot()
        {
            Display(Lines(30));
            byte[] top = Drawn();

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
