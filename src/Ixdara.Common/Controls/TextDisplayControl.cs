/*
 * Draws a block of wrapped text and, when the text is taller than the client area, shows a narrow
 * strip with up and down buttons and lets the arrow and page keys scroll it. All measuring and
 * drawing happens in the Paint handler. It decides whether the strip is needed and records the
 * lowest allowed scroll offset in minVert_. The mouse and key handlers only shift vertPosition_
 * through AdjustPosition, which clamps it between minVert_ and zero, and then invalidate so the
 * next paint draws the text at the new offset. Because minVert_ comes from the last paint, scroll
 * limits follow the size and text as last drawn.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Ixdara.Common.Controls
{
    /// <summary>
    /// A control that displays text, with scroll buttons when the text does not fit.
    /// </summary>
    [ToolboxItemFilter("System.Windows.Forms"), ToolboxItem(true), Category("Custom")]
    public class TextDisplayControl : UserControl
    {
        /// <summary>
        /// Holds the two scroll buttons; its Visible flag, set during painting, is what the paint
        /// code checks later to know whether the text currently overflows.
        /// </summary>
        private Panel scrollPanel_;
        private Label downLabel_;
        private Label upLabel_;

        /// <summary>
        /// Vertical offset of the text in pixels, zero or negative; zero shows the top of the text
        /// and more negative values move it upward.
        /// </summary>
        private int vertPosition_ = 0;
        /// <summary>
        /// Lowest value vertPosition_ may take, recomputed in each paint from the overflow; zero
        /// when the text fits.
        /// </summary>
        private int minVert_ = 0;

        ContentAlignment alignment_ = ContentAlignment.MiddleCenter;
        /// <summary>
        /// Default font for the displayed text; replaced as a whole through MessageFont.
        /// </summary>
        Font messageFont_ = new Font("Tahoma", 16);
        string displayText_ = "";

        private IContainer components = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        public TextDisplayControl()
        {
            InitializeComponent();
            // Double buffering avoids flicker, since each scroll step repaints the whole text.
            this.DoubleBuffered = true;
            // Selectable lets the control take focus so KeyDown receives keys; TabStop itself is
            // switched on only while the text overflows.
            this.SetStyle(ControlStyles.Selectable, true);
        }

        /// <summary>
        /// The text specified with the control.
        /// </summary>
        [
        Browsable(true),
        Category("Appearance"),
        Description("The display text content."),
        DefaultValue(typeof(string), "Sample Text"),
        Editor("System.ComponentModel.Design.MultilineStringEditor, System.Design, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", typeof(System.Drawing.Design.UITypeEditor))]
        public string DisplayText
        {
            get
            {
                return displayText_;
            }
            set
            {
                displayText_ = value;
                // New text starts scrolled to the top, because the old offset could lie outside
                // the new text's range.
                vertPosition_ = 0;
                Invalidate();
            }
        }

        /// <summary>
        /// The text alignment within the viewport.
        /// </summary>
        [Browsable(true), Category("Appearance")]
        public ContentAlignment TextAlign
        {
            get
            {
                return alignment_;
            }
            set
            {
                alignment_ = value;
                Invalidate();
            }
        }

        /// <summary>
        /// The font used for drawing the text.
        /// </summary>
        [Browsable(true), Category("Appearance")]
        public Font MessageFont
        {
            get
            {
                return messageFont_;
            }
            set
            {
                messageFont_ = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Measures the size of the text when wrapped to the given width.
        /// </summary>
        public static SizeF MeasureDisplayString(Graphics graphics, string text,
            Font font, float width)
        {
            // Null or blank text measures as 1 by 1, so the caller treats it as fitting.
            if (text == null)
                return new SizeF(1, 1);
            else if (text.Trim() == "")
                return new SizeF(1, 1);

            StringFormat format = new StringFormat();
            // A very tall rectangle lets the text wrap at the given width without vertical
            // clipping, so the measured height covers all wrapped lines.
            RectangleF rect = new RectangleF(0, 0, width, 10000);
            // One range covering the whole string yields a single region whose bounds enclose
            // every wrapped line.
            CharacterRange[] ranges =
            {
                new CharacterRange(0, text.Length)
            };
            Region[] regions = new Region[1];

            format.SetMeasurableCharacterRanges(ranges);

            regions = graphics.MeasureCharacterRanges(text, font, rect, format);
            rect = regions[0].GetBounds(graphics);
            regions[0].Dispose();
            format.Dispose();

            return new SizeF(rect.Width, rect.Height);
        }

        /// <summary>
        /// Order matters: the text is measured at full width first. Only if it is too tall is the
        /// width shrunk to leave room for the button strip and the text measured again, since
        /// narrower text wraps onto more lines.
        /// </summary>
        private void TextDisplayControl_Paint(object sender, PaintEventArgs e)
        {
            StringFormat format = new StringFormat();
            // Maps the nine ContentAlignment values to horizontal (Alignment) and vertical
            // (LineAlignment) placement; any other value keeps the StringFormat defaults.
            switch (alignment_)
            {
                case ContentAlignment.BottomCenter:
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Far;
                    break;
                case ContentAlignment.BottomLeft:
                    format.Alignment = StringAlignment.Near;
                    format.LineAlignment = StringAlignment.Far;
                    break;
                case ContentAlignment.BottomRight:
                    format.Alignment = StringAlignment.Far;
                    format.LineAlignment = StringAlignment.Far;
                    break;
                case ContentAlignment.MiddleCenter:
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    break;
                case ContentAlignment.MiddleLeft:
                    format.Alignment = StringAlignment.Near;
                    format.LineAlignment = StringAlignment.Center;
                    break;
                case ContentAlignment.MiddleRight:
                    format.Alignment = StringAlignment.Far;
                    format.LineAlignment = StringAlignment.Center;
                    break;
                case ContentAlignment.TopCenter:
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Near;
                    break;
                case ContentAlignment.TopLeft:
                    format.Alignment = StringAlignment.Near;
                    format.LineAlignment = StringAlignment.Near;
                    break;
                case ContentAlignment.TopRight:
                    format.Alignment = StringAlignment.Far;
                    format.LineAlignment = StringAlignment.Near;
                    break;
                default:
                    break;
            }

            // LineLimit draws only lines that fit completely inside the draw area.
            format.FormatFlags = StringFormatFlags.MeasureTrailingSpaces |
                StringFormatFlags.LineLimit;

            int textWidth = this.ClientSize.Width;
            RectangleF drawArea = new RectangleF(0, vertPosition_,
                textWidth, this.ClientSize.Height);
            SizeF textSize = MeasureDisplayString(e.Graphics, displayText_,
                messageFont_, textWidth);

            // Fitting text is drawn over the whole client area with the chosen alignment, and the
            // control drops out of the tab order.
            if (textSize.Height <= this.ClientSize.Height)
            {
                scrollPanel_.Visible = false;
                this.TabStop = false;
            }
            else
            {
                // Places the strip 2 pixels from the right, top and bottom edges; with the default
                // 537 by 210 size and a 40-pixel strip it spans x 495 to 535 and y 2 to 208.
                scrollPanel_.Bounds = new Rectangle(this.ClientSize.Width - scrollPanel_.Width - 2, 2,
                    scrollPanel_.Width, this.ClientSize.Height - 4);
                scrollPanel_.Visible = true;
                this.TabStop = true;

                // Leaves a 6-pixel gap left of the strip; at the default size the text width
                // becomes 495 - 6 = 489.
                textWidth = scrollPanel_.Left - 3 - 3;
                textSize = MeasureDisplayString(e.Graphics, displayText_,
                    messageFont_, textWidth);

                // The draw area starts 4 pixels in, shifted by vertPosition_, and is as tall as
                // the measured text plus 16, so a negative offset moves the text upward past the
                // top edge.
                drawArea = new RectangleF(4, vertPosition_ + 4,
                    textWidth, textSize.Height + 16);
                // Overflowing text is laid out from the top whatever TextAlign says, so the scroll
                // offset alone decides which lines show.
                format.LineAlignment = StringAlignment.Near;
            }

            e.Graphics.DrawString(displayText_, messageFont_,
                Brushes.Black, drawArea, format);
            format.Dispose();

            if (scrollPanel_.Visible == true)
            {
                // Lowest offset that brings the last line into view with 16 pixels to spare; for a
                // 210-high client and 400-high text it is 210 - 400 - 16 = -206.
                minVert_ = (this.ClientSize.Height - (int)textSize.Height) - 16;

                // The dotted focus outline is drawn only while scrolling is possible, the same
                // time the control is a tab stop.
                if (this.Focused == true)
                {
                    Pen outline = new Pen(Color.Black);
                    outline.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    e.Graphics.DrawRectangle(outline, new Rectangle(0, 0,
                        this.ClientSize.Width - 1, this.ClientSize.Height - 1));
                    outline.Dispose();
                }
            }
            else
            {
                // Text that fits cannot be scrolled, so any earlier offset is discarded.
                minVert_ = 0;
                vertPosition_ = 0;
            }
        }

        /// <summary>
        /// Shifts the offset by delta, positive toward the top of the text, then clamps it to
        /// minVert_..0; with minVert_ -206 and offset -200, a delta of -52 gives -252, clamped to
        /// -206.
        /// </summary>
        private void AdjustPosition(int delta)
        {
            vertPosition_ = vertPosition_ + delta;
            if (vertPosition_ > 0)
            {
                vertPosition_ = 0;
            }
            if (vertPosition_ < minVert_)
            {
                vertPosition_ = minVert_;
            }
        }

        private void upLabel__MouseDown(object sender, MouseEventArgs e)
        {
            // Steps a quarter of the client height per press; a height of 210 gives 52 pixels
            // after integer division.
            AdjustPosition(this.ClientSize.Height / 4);
            this.Invalidate();
        }

        private void downLabel__MouseDown(object sender, MouseEventArgs e)
        {
            AdjustPosition(-this.ClientSize.Height / 4);
            this.Invalidate();
        }

        /// <summary>
        /// Down and PageDown move the text up by a quarter height, while Up and PageUp move it down
        /// by the same step; the two if-chains are separate, and each key code matches at most one
        /// branch in each.
        /// </summary>
        private void TextDisplayControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Down)
            {
                AdjustPosition(-this.ClientSize.Height / 4);
                this.Invalidate();
            }
            else if (e.KeyCode == Keys.Up)
            {
                AdjustPosition(this.ClientSize.Height / 4);
                this.Invalidate();
            }

            if (e.KeyCode == Keys.PageDown)
            {
                AdjustPosition(-this.ClientSize.Height / 4);
                this.Invalidate();
            }
            else if (e.KeyCode == Keys.PageUp)
            {
                AdjustPosition(this.ClientSize.Height / 4);
                this.Invalidate();
            }
        }

        /// <summary>
        /// Up and Down scroll the text, so they come to this control rather than move the focus.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            // Without this, Up and Down count as navigation keys and do not reach the KeyDown
            // handler.
            if (keyData == Keys.Up || keyData == Keys.Down)
            {
                return true;
            }
            return base.IsInputKey(keyData);
        }

        private void TextDisplayControl_FocusChange(object sender, EventArgs e)
        {
            // Repaints so the dotted focus outline appears on Enter and disappears on Leave.
            this.Invalidate();
        }

        /// <summary>
        /// Releases the resources used by the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the button strip and wires events: Paint draws everything, Enter and Leave both
        /// repaint for the focus outline, and KeyDown and the labels' MouseDown scroll. The strip
        /// starts hidden until a paint finds overflow.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(TextDisplayControl));
            this.scrollPanel_ = new Panel();
            this.downLabel_ = new Label();
            this.upLabel_ = new Label();
            this.scrollPanel_.SuspendLayout();
            this.SuspendLayout();
            //
            // scrollPanel_
            //
            this.scrollPanel_.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Right));
            this.scrollPanel_.BackColor = Color.WhiteSmoke;
            this.scrollPanel_.Controls.Add(this.downLabel_);
            this.scrollPanel_.Controls.Add(this.upLabel_);
            this.scrollPanel_.Location = new Point(495, 2);
            this.scrollPanel_.Name = "scrollPanel_";
            this.scrollPanel_.Size = new Size(40, 206);
            this.scrollPanel_.TabIndex = 0;
            this.scrollPanel_.Visible = false;
            //
            // downLabel_
            //
            this.downLabel_.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Left));
            this.downLabel_.BackColor = Color.Transparent;
            this.downLabel_.Font = new Font("Microsoft Sans Serif", 16F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.downLabel_.Image = ((Image)(resources.GetObject("downLabel_.Image")));
            this.downLabel_.Location = new Point(0, 166);
            this.downLabel_.Name = "downLabel_";
            this.downLabel_.Padding = new Padding(3, 0, 3, 0);
            this.downLabel_.Size = new Size(40, 40);
            this.downLabel_.TabIndex = 22;
            this.downLabel_.TextAlign = ContentAlignment.MiddleCenter;
            this.downLabel_.MouseDown += new MouseEventHandler(this.downLabel__MouseDown);
            //
            // upLabel_
            //
            this.upLabel_.BackColor = Color.Transparent;
            this.upLabel_.Font = new Font("Microsoft Sans Serif", 16F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.upLabel_.Image = ((Image)(resources.GetObject("upLabel_.Image")));
            this.upLabel_.Location = new Point(0, 0);
            this.upLabel_.Name = "upLabel_";
            this.upLabel_.Padding = new Padding(3, 0, 3, 0);
            this.upLabel_.Size = new Size(40, 40);
            this.upLabel_.TabIndex = 21;
            this.upLabel_.TextAlign = ContentAlignment.MiddleCenter;
            this.upLabel_.MouseDown += new MouseEventHandler(this.upLabel__MouseDown);
            //
            // TextDisplayControl
            //
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.scrollPanel_);
            this.MinimumSize = new Size(184, 78);
            this.Name = "TextDisplayControl";
            this.Size = new Size(537, 210);
            this.Paint += new PaintEventHandler(this.TextDisplayControl_Paint);
            this.Enter += new EventHandler(this.TextDisplayControl_FocusChange);
            this.KeyDown += new KeyEventHandler(this.TextDisplayControl_KeyDown);
            this.Leave += new EventHandler(this.TextDisplayControl_FocusChange);
            this.scrollPanel_.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
