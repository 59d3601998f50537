/*
 * Draws a navigation button with a centered image and text sitting near the bottom edge, with no
 * background shape. Setting the text, image or font resizes the width to fit the wider of image
 * and text, then repaints. Mouse and key handlers set _hoverState and _downState and invalidate.
 * OnPaint reads them to draw a soft white radial glow behind the image while hovering and to shift
 * content one pixel while pressed. Releasing Space or Return also raises Click and MouseClick.
 */
namespace RalraRex.Controls.SkinV2
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.Windows.Forms;

    public class NavButton : FastDrawPictureBox
    {
        /// <summary>
        /// Set between MouseEnter and MouseLeave; OnPaint draws the glow only while it is true and
        /// an image is set.
        /// </summary>
        private bool _hoverState;
        /// <summary>
        /// True between mouse down and up, or between Space/Return key down and up; image and text
        /// then shift one pixel down and right.
        /// </summary>
        private bool _downState;
        private string _text;
        private Image _buttonImage;
        private System.ComponentModel.IContainer components;

        [Localizable(true)]  // use localizable for text properties you should translate!
        public string text
        {
            get
            {
                return this._text;
            }
            set
            {
                // An unchanged value skips the re-measure and the repaint.
                if (this._text == value)
                { return; }

                // Off the UI thread the assignment is queued with BeginInvoke and runs this setter
                // again on the control's thread, so _text may still be old right after the call.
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
                    // updateSize ends with Invalidate, so no separate repaint is needed here.
                    this.updateSize();
                }
            }
        }

        public Image buttonImage
        {
            get
            {
                return this._buttonImage;
            }
            set
            {
                this._buttonImage = value;
                this.updateSize();
            }
        }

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
            }
        }

        /// <summary>
        /// resize the button so that image and text fit
        /// </summary>
        public void updateSize()
        {
            // Unlike the auto width of Button, this always resizes and is public, so callers can
            // re-fit the control after other changes; the height is never changed.
            using (Graphics g = this.CreateGraphics())
            {
                SizeF textSize = g.MeasureString(_text, this.Font);
                // With no image the width stays 10 whatever the text measures, so the result is
                // 18; otherwise the wider of the image and the truncated text width is used: image
                // 48 and text 61.4 give 61 + 8 = 69.
                int width = 10;
                if (this._buttonImage != null)
                {
                    // width of text and image
                    // store biggest
                    width = this._buttonImage.Width > (int)textSize.Width ? this._buttonImage.Width : (int)textSize.Width;                    
                }
                // width must be big enough to show image/text
                this.Width = width + 8;
            }

            this.Invalidate();
        }

        public NavButton()
        {
            this.InitializeComponent();
            // The control paints itself entirely during WM_PAINT with double buffering to avoid
            // flicker on the frequent invalidations.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                // The glow and image are drawn only when an image is set; the text is drawn in
                // either case.
                if (this._buttonImage != null)
                {
                    if (_hoverState)
                    { 
                        using (var path = new GraphicsPath())
                        {
                            // The ellipse fills the client rectangle, white at alpha 180 in the
                            // center and fading to fully transparent at the edge.
                            path.AddEllipse(this.ClientRectangle);

                            using (var brush = new PathGradientBrush(path))
                            {
                                brush.CenterColor = Color.FromArgb(180, 255, 255, 255);
                                brush.SurroundColors = new Color[] { Color.FromArgb(0, 255, 255, 255) };

                                e.Graphics.FillPath(brush, path);    
                            }
                        }
                    }

                    // Integer division centers the image before conversion to float: a 180x64
                    // control with a 48x48 image gives 66, 8, or 67, 9 while pressed.
                    float xOffset = (this.Width - this._buttonImage.Width) / 2;
                    float yOffset = (this.Height - this._buttonImage.Height) / 2;

                    xOffset += _downState ? 1 : 0;
                    yOffset += _downState ? 1 : 0;

                    e.Graphics.DrawImage(this._buttonImage, xOffset, yOffset);
                }

                // Text antialiasing
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;

                using (SolidBrush b = new SolidBrush(Color.FromArgb(160, 255, 255, 255)))
                {
                    int pixelOffset = (_downState ? 1 : 0);
                    RectangleF r = new RectangleF(pixelOffset, pixelOffset, this.Width, this.Height);
                    // The box is raised 3 pixels; with Far line alignment the text sits on its
                    // bottom edge, centered horizontally.
                    r.Offset(0, -3);

                    using (StringFormat f = new StringFormat())
                    {
                        f.Alignment = StringAlignment.Center;
                        f.LineAlignment = StringAlignment.Far;

                        e.Graphics.DrawString(this._text, this.Font, b, r, f);

                        b.Color = ForeColor;
                        // The ForeColor pass is one pixel above the translucent white pass, so the
                        // white shows as a shadow below the text.
                        r.Offset(0, -1);

                        e.Graphics.DrawString(this._text, this.Font, b, r, f);
                    }
                }
            }
            catch (Exception)
            { 
                // Hold thine whitespace,
                // ugly start debugging error otherwise
            }            
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            _downState = true;
            base.OnMouseDown(e);
            this.Invalidate();

        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _downState = false;
            base.OnMouseUp(e);
            this.Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            // Here base runs before the flag changes, while OnMouseDown sets its flag first.
            base.OnMouseEnter(e);
            _hoverState = true;
            this.Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hoverState = false;
            this.Invalidate();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space and Return act like a mouse press while the key is held.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                _downState = true;
            }
            base.OnKeyDown(e);
            this.Invalidate();
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                _downState = false;
            }
            base.OnKeyUp(e);
            // On release of Space or Return, Click and MouseClick (left button, one click at
            // (1,1)) are raised so handlers of either event also run on keyboard activation.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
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
            // NavButton
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.Name = "NavButton";
            this.Size = new System.Drawing.Size(180, 64);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
