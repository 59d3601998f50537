/*
 * Draws a skinned push button: a vertical gradient shape with a border and a one-pixel bottom
 * shadow, an optional icon on the left or right, and text with a one-pixel shadow. Colors come
 * from a ButtonStyle, either assigned directly or picked from ButtonStyleFactory through the
 * predifinedButtonStyle enum. Mouse and key handlers only flip the hoverState and mouseDown flags
 * and call Invalidate. OnPaint reads those flags to swap the gradient, choose the hover icon and
 * text color, and shift content one pixel while pressed. Setters that change content call
 * updateSize, which resizes the width only while autoWidth is on.
 */
namespace RalraRex.Controls.SkinV2
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Design;
    using System.Drawing.Drawing2D;
    using System.Drawing.Extended;
    using System.Drawing.Imaging;
    using System.Windows.Forms;

    public class Button : FastDrawPictureBox
    {
        /// <summary>
        /// Kept only so the getter can return it; painting reads buttonStyle, so assigning
        /// buttonStyle directly leaves this value unchanged.
        /// </summary>
        private ButtonStyleFactory.ButtonStyles _predefinedButtonStyle;
        public ButtonStyleFactory.ButtonStyles predifinedButtonStyle
        {
            get
            {
                return _predefinedButtonStyle;
            }
            set
            {
                _predefinedButtonStyle = value;
                // The factory builds a new ButtonStyle on each call, so later edits to this
                // style's fields affect this button only; the buttonStyle setter also repaints.
                this.buttonStyle = ButtonStyleFactory.getButtonStyle(value);
            }
        }

        /// <summary>
        /// Starts as the Blue style, which holds the same colors as a parameterless ButtonStyle.
        /// </summary>
        private ButtonStyle _buttonStyle = ButtonStyleFactory.getButtonStyle(ButtonStyleFactory.ButtonStyles.Blue);
        public ButtonStyle buttonStyle
        {
            get
            {
                // If null was assigned, a fresh Blue style replaces it on the next read, so code
                // that reads through this getter never gets null.
                if (_buttonStyle == null)
                {
                    _buttonStyle = ButtonStyleFactory.getButtonStyle(ButtonStyleFactory.ButtonStyles.Blue);
                }
                return _buttonStyle;
            }
            set
            {
                _buttonStyle = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Set by OnMouseEnter and cleared by OnMouseLeave; OnPaint uses it to reverse the
        /// gradient, prefer hoverIcon and use HOVER_TEXT.
        /// </summary>
        private bool hoverState = false;
        /// <summary>
        /// True between mouse down and up, or between Return/Space key down and up; OnPaint then
        /// moves icon and text by one pixel.
        /// </summary>
        private bool mouseDown = false;

        private System.ComponentModel.IContainer components;

        // rounded controls

        private float _radius = 3.0f;
        /// <summary>
        /// Corner radius for the rounded fill, the border and the disabled overlay; the bottom
        /// shadow line is also shortened by this amount at each end.
        /// </summary>
        public float radius
        {
            get
            {
                return _radius;
            }
            set
            {
                this._radius = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Shared by both text passes in OnPaint; textAlignment reads and writes its horizontal
        /// alignment in place.
        /// </summary>
        private StringFormat _stringFormat;

        // icon
        private Bitmap _icon;
        public Bitmap icon
        {
            get
            {
                return _icon;
            }
            set
            {
                this._icon = value;
                // updateSize returns at once unless autoWidth is on; when it runs, this icon's
                // width counts toward the button width.
                this.updateSize();
                this.Invalidate();
            }
        }

        // hover icon
        private Bitmap _hoverIcon;
        public Bitmap hoverIcon
        {
            get
            {
                return _hoverIcon;
            }
            set
            {
                this._hoverIcon = value;
                // updateSize measures only the normal icon, so a wider hover icon does not widen
                // the button.
                this.updateSize();
                this.Invalidate();
            }
        }

        // text to display
        private string _text;
        [Localizable(true)]  // use localizable for text properties you should translate!
        public string text
        {
            get
            {
                return _text;
            }
            set
            {
                // An unchanged value skips the re-measure and the repaint; the comparison runs on
                // the calling thread.
                if (this._text == value)
                { return; }

                // Off the UI thread the assignment is queued with BeginInvoke and runs this setter
                // again on the control's thread; the call returns before _text changes, so an
                // immediate read may still return the old text.
                if (InvokeRequired)
                {
                    MethodInvoker SetTextDelegate = delegate 
                    {
                        text = value;
                    };
                    this.BeginInvoke(SetTextDelegate);
                }
                else
                {
                    this._text = value;
                    this.updateSize();
                    this.Invalidate(); // if already visible update text for custom text drawing
                }
            }
        }

        /// <summary>
        /// Gap between the icon and the shape edge; it is counted twice in the auto width, the text
        /// offset and the separator position.
        /// </summary>
        private int _iconLeftPadding = 8;
        public int iconLeftPadding
        {
            get { return _iconLeftPadding; }
            set
            {
                this._iconLeftPadding = value;
                this.updateSize();
                this.Invalidate();
            }
        }

        /// <summary>
        /// Overridden so a font change re-measures the text for autoWidth and repaints.
        /// </summary>
        public override Font Font
        {
            get
            {
                return base.Font;
            }
            set
            {
                base.Font = value;
                this.updateSize();
                this.Invalidate();
            }
        }

        private bool _showBackground = true;
        /// <summary>
        /// When false, the gradient, border, bottom shadow and the gray disabled layer are all
        /// skipped; the icon and text are still drawn.
        /// </summary>
        public bool showBackground
        {
            get
            {
                return _showBackground;
            }
            set
            {
                _showBackground = value;
                this.Invalidate();
            }
        }

        bool _showIconSeparator = false;
        /// <summary>
        /// The separator is drawn only when a normal icon is set; a hoverIcon alone does not
        /// produce one.
        /// </summary>
        public bool showIconSeperator
        {
            get
            {
                return _showIconSeparator;
            }
            set
            {
                _showIconSeparator = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Works on the shared _stringFormat, which the constructor creates; vertical alignment
        /// stays centered.
        /// </summary>
        public StringAlignment textAlignment
        {
            get
            {
                return this._stringFormat.Alignment;
            }
            set
            {
                this._stringFormat.Alignment = value;
                this.Invalidate();
            }
        }

        bool _leftAlignIcon = true;
        /// <summary>
        /// Picks the icon side; there is no updateSize call because the auto width formula does not
        /// depend on the side.
        /// </summary>
        public bool leftAlignIcon
        {
            get
            {
                return _leftAlignIcon;
            }
            set
            {
                this._leftAlignIcon = value;
                this.Invalidate();
            }
        }

        private bool _autoWidth = false;
        /// <summary>
        /// Turning this on resizes at once; turning it off keeps the current width, and later
        /// content changes no longer resize.
        /// </summary>
        public bool autoWidth
        {
            get { return _autoWidth; }
            set
            {
                _autoWidth = value;
                this.updateSize();
            }
        }

        public Button()
        {
            // textAlignment dereferences this object, so it is created here; NoWrap keeps the text
            // on one line, as updateSize measures it.
            _stringFormat = new StringFormat(StringFormatFlags.NoWrap);
            _stringFormat.Alignment = StringAlignment.Center;
            _stringFormat.LineAlignment = StringAlignment.Center;

            this.InitializeComponent();
            // The control paints itself entirely during WM_PAINT with double buffering, which
            // avoids flicker from the many Invalidate calls in the state handlers.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
        }

        /// <summary>
        /// update size of button so that text would display
        /// </summary>
        private void updateSize()
        {
            // Nothing is measured unless autoWidth is on, so fixed-width buttons keep the size the
            // designer or caller gave them.
            if (!this._autoWidth)
                return;
            var oldWidth = this.Width;

            SizeF textSize;
            int textWidth, iconWidth;
            using (Graphics g = this.CreateGraphics())
            {
                textSize = g.MeasureString(_text, this.Font);
                textWidth = (int)textSize.Width;
                iconWidth = _icon == null ? 0 : _icon.Width;
            }
            // The text width is truncated, and the icon, both paddings and 10 pixels are added;
            // text measuring 60.7 with a 16-pixel icon and padding 8 gives 60 + 16 + 16 + 10 =
            // 102.
            Width = textWidth + iconWidth + _iconLeftPadding * 2 + 10;

            //Adjust location if anchored on the right.
            if ((Anchor & AnchorStyles.Right) != 0)
            {
                // Keeps the right edge in place for right-anchored buttons: growing from 80 to 102
                // moves Left 22 pixels to the left, and shrinking moves it right.
                var diff = Width - oldWidth;
                Left = Left - diff;
            }
        }

        protected override void OnMouseEnter(System.EventArgs e)
        {
            // The repaint reverses the gradient and switches to the hover icon and HOVER_TEXT.
            hoverState = true;
            base.OnMouseEnter(e);
            this.Invalidate();
        }

        protected override void OnMouseLeave(System.EventArgs e)
        {
            hoverState = false;
            base.OnMouseLeave(e);
            this.Invalidate();
        }

        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
        {
            // The pressed flag moves icon and text one pixel down and right on the repaint.
            mouseDown = true;
            base.OnMouseDown(e);
            this.Invalidate();
        }

        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            mouseDown = false;
            base.OnMouseUp(e);
            this.Invalidate();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Return and Space act like a mouse press, so the pressed shift shows while the key is
            // held.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                mouseDown = true;
            }

            base.OnKeyDown(e);
            this.Invalidate();
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                // The pressed flag is cleared before base.OnKeyUp and before the click events, so
                // any repaint during them shows the released state.
                mouseDown = false;
            }

            base.OnKeyUp(e);

            // Releasing Return or Space raises Click and also MouseClick with the left button, one
            // click at (1,1), so handlers of either event also run on keyboard activation.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                this.OnClick(new EventArgs());
                this.OnMouseClick(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, 1, 1, 0));
            }

            this.Invalidate();
        }
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            this.Invalidate();
        }
        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            this.Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            try
            {
                // Height - 2 leaves the last row for the shadow line at Height - 1, and Width - 1
                // keeps the right border stroke inside the control; a 180x50 button draws its
                // shape in 179x48.
                int height = this.Height - 2;
                int width = this.Width - 1;

                // ExtendedGraphics wraps the paint Graphics for the rounded fill and border calls
                // and is disposed when painting ends.
                using (var ext = new ExtendedGraphics(e.Graphics))
                {
                    // The gradient runs from y 0 to height; while hovering its two colors swap, so
                    // the shape looks inverted under the mouse.
                    if (_showBackground)
                    {
                        // control shape
                        using (LinearGradientBrush brightGradient = new LinearGradientBrush(new Point(0, 0), new Point(0, height), hoverState ? buttonStyle.BOTTOM_GRADIENT : buttonStyle.TOP_GRADIENT, hoverState ? buttonStyle.TOP_GRADIENT : buttonStyle.BOTTOM_GRADIENT))
                            ext.FillRoundRectangle(brightGradient, 0, 0, width, height, this._radius);

                        // add border and dropshadow
                        using (var pen = new Pen(buttonStyle.BORDER))
                        {
                            // border
                            ext.DrawRoundRectangle(pen, 0, 0, width, height, this._radius);

                            // drop shadow
                            pen.Color = buttonStyle.DROP_SHADOW;
                            // Shadow on the row below the shape, shortened by the radius at both
                            // ends: width 179 and radius 3 give a line from x 3 to 176 at y 49.
                            e.Graphics.DrawLine(pen, _radius, this.Height - 1, width - _radius, this.Height - 1);
                        }
                    }

                    // The icon and text offset is required to smooth the dimming when pressed on button.
                    float mouseOffset = mouseDown ? 1 : 0;
                    // Starts one pixel down, plus one more while pressed; the icon branch below
                    // adds the vertical centering.
                    float yOffset = mouseOffset + 1;

                    //draw icon
                    if (icon != null && !hoverState || _hoverIcon == null && icon != null)
                    {
                        // && binds before ||, so the normal icon is drawn when not hovering, or
                        // when no hoverIcon exists. Centering uses integer division: height 48 and
                        // a 16-pixel icon give 1 + 16 = 17, or 18 while pressed.
                        yOffset = yOffset + (height - _icon.Height) / 2;
                        if (_leftAlignIcon)
                        {
                            e.Graphics.DrawImage(this.icon, this._iconLeftPadding + mouseOffset, yOffset);
                        }
                        else
                        {
                            // On the right, the icon ends iconLeftPadding from the shape's right
                            // edge: width 179, padding 8 and a 16-pixel icon give x 155.
                            e.Graphics.DrawImage(this.icon, width - this._iconLeftPadding - this.icon.Width + mouseOffset, yOffset);
                        }
                    }
                    else if (hoverState && hoverIcon != null)
                    {
                        // Reached only while hovering with a hoverIcon set, even when there is no
                        // normal icon; placed like the normal icon but using its own size.
                        yOffset = yOffset + (height - _hoverIcon.Height) / 2;
                        if (_leftAlignIcon)
                        {
                            e.Graphics.DrawImage(this._hoverIcon, this._iconLeftPadding + mouseOffset, yOffset);
                        }
                        else
                        {
                            e.Graphics.DrawImage(this._hoverIcon, width - this._iconLeftPadding - this._hoverIcon.Width + mouseOffset, yOffset);
                        }
                    }

                    //draw icon seperator
                    if (_showIconSeparator && this._icon != null)
                    {
                        using (Pen pen = new Pen(this._buttonStyle.BORDER))
                        {
                            int iconOffset = 0;
                            if (this._leftAlignIcon)
                            {
                                // Left icon: a 16-pixel icon with padding 8 puts the line at 16 +
                                // 14 - 1 = 29.
                                iconOffset = this._icon.Width + ((this._iconLeftPadding - 1) * 2) - 1;
                            }
                            else
                            {
                                // Right icon: width 179 gives 179 - 18 - 16 - 1 = 144; both cases
                                // use the normal icon's width even while the hover icon is shown.
                                iconOffset = width - ((this._iconLeftPadding + 1) * 2) - this.icon.Width - 1;
                            }

                            e.Graphics.DrawLine(pen, iconOffset, 0, iconOffset, height);

                            // A translucent white line one pixel to the right is drawn beside the
                            // border-colored line.
                            pen.Color = Color.FromArgb(100, 255, 255, 255);
                            e.Graphics.DrawLine(pen, iconOffset + 1, 0, iconOffset + 1, height);
                        }
                    }

                    //draw text
                    float xOffset = 0;
                    // A left icon starts the text after both paddings and the icon (8 and 16 give
                    // 32), a right icon starts it at 1, and with no icon it starts at 0.
                    if (_icon != null)
                    {
                        if (_leftAlignIcon)
                        {
                            xOffset = (_iconLeftPadding << 1) + _icon.Width;
                        }
                        else
                        {
                            xOffset = 1;
                        }
                    }
                    xOffset = xOffset + mouseOffset;
                    float textWidth = 0;

                    if (_leftAlignIcon)
                    {
                        // Adding mouseOffset back cancels the press shift in the width, so the
                        // text box only moves and keeps its size: 179 - 32 = 147 either way.
                        textWidth = width - xOffset + mouseOffset;
                    }
                    else
                    {
                        // Right icon: the space left of the icon, such as 179 - 16 - 16 = 147;
                        // with no icon both paddings are still reserved, giving 163.
                        textWidth = width - (_iconLeftPadding << 1) - (this._icon != null ? this._icon.Width : 0);
                    }

                    // The box spans the full control height so the centered line alignment centers
                    // the text vertically; r2 is the same box moved one pixel right and down for
                    // the shadow.
                    RectangleF r = new RectangleF(xOffset, mouseOffset, textWidth, this.Height);
                    RectangleF r2 = new RectangleF(xOffset + 1, mouseOffset + 1, textWidth, this.Height);

                    // These quality settings are applied after the background and icon, so they
                    // affect only the text and the disabled layer.
                    e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
                    e.Graphics.SmoothingMode = SmoothingMode.HighQuality;

                    using (SolidBrush b = new SolidBrush(buttonStyle.TEXT_DROP_SHADOW))
                    {
                        // The shadow is drawn first, then the main text over it in HOVER_TEXT
                        // while hovering, or ForeColor otherwise.
                        e.Graphics.DrawString(_text, this.Font, b, r2, _stringFormat);
                        b.Color = hoverState ? buttonStyle.HOVER_TEXT : this.ForeColor;

                        e.Graphics.DrawString(_text, this.Font, b, r, _stringFormat);

                        // A disabled button gets a translucent gray rounded layer over shape, icon
                        // and text; without a background no layer is drawn.
                        if (!Enabled && _showBackground)
                        {
                            b.Color = Color.FromArgb(80, 160, 160, 160);
                            ext.FillRoundRectangle(b, 0, 0, width, height, this._radius);
                        }
                    }
                }

            }
            catch (Exception)
            {
                // Hold thine whitespace,
                // ugly start debugging error otherwise
            }
        }

        #region Designer 'boiler-plate' code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container when one exists, then lets the base class release
            // the control.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            //
            // Button
            //
            this.Name = "Button";
            this.Size = new System.Drawing.Size(180, 50);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
