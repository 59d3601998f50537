namespace RalraRex.Controls.SkinV2
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Text;
    using System.Windows.Forms;

    /// <summary>
    /// Label drawn by hand: its text with a one-pixel white shadow below right, or filled with a
    /// gradient from ForeColor to gradientColor, and, with autoSize, sized to fit its text.
    /// </summary>
    public class ShadowLabel : FastDrawPictureBox
    {
        private string _text = "";
        [Localizable(true)]
        public string text
        {
            get { return _text; }
            set
            {
                if (_text == value) return;
                _text = value ?? "";
                this.updateSize();
                this.Invalidate();
            }
        }

        private bool _antiAlias;
        public bool antiAlias
        {
            get { return _antiAlias; }
            set { _antiAlias = value; this.Invalidate(); }
        }

        private bool _autoSize;
        public bool autoSize
        {
            get { return _autoSize; }
            set { _autoSize = value; this.updateSize(); }
        }

        private bool _drawShadow = true;
        public bool drawShadow
        {
            get { return _drawShadow; }
            set { _drawShadow = value; this.Invalidate(); }
        }

        private bool _useGradient;
        public bool useGradient
        {
            get { return _useGradient; }
            set { _useGradient = value; this.Invalidate(); }
        }

        private Color _gradientColor = SystemColors.ControlText;
        public Color gradientColor
        {
            get { return _gradientColor; }
            set { _gradientColor = value; this.Invalidate(); }
        }

        private ContentAlignment _textAlignment = ContentAlignment.TopLeft;
        public ContentAlignment textAlignment
        {
            get { return _textAlignment; }
            set { _textAlignment = value; this.Invalidate(); }
        }

        public override Font Font
        {
            get { return base.Font; }
            set { base.Font = value; this.updateSize(); }
        }

        /// <summary>
        /// With autoSize the label takes its text's size plus one pixel for the shadow, never less
        /// than MinimumSize.
        /// </summary>
        private void updateSize()
        {
            if (!_autoSize) return;
            Size textSize;
            using (Bitmap bitmap = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                textSize = Size.Ceiling(g.MeasureString(_text.Length == 0 ? " " : _text, this.Font));
            }
            this.Size = new Size(
                System.Math.Max(textSize.Width + 1, this.MinimumSize.Width),
                System.Math.Max(textSize.Height + 1, this.MinimumSize.Height));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.TextRenderingHint = _antiAlias ? TextRenderingHint.AntiAlias : TextRenderingHint.SystemDefault;
            RectangleF area = new RectangleF(0, 0, this.Width - 1, this.Height - 1);
            using (StringFormat format = new StringFormat())
            {
                const ContentAlignment left = ContentAlignment.TopLeft | ContentAlignment.MiddleLeft | ContentAlignment.BottomLeft;
                const ContentAlignment center = ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter;
                format.Alignment = (_textAlignment & left) != 0 ? StringAlignment.Near
                    : (_textAlignment & center) != 0 ? StringAlignment.Center : StringAlignment.Far;
                format.LineAlignment = _textAlignment <= ContentAlignment.TopRight ? StringAlignment.Near
                    : _textAlignment <= ContentAlignment.MiddleRight ? StringAlignment.Center : StringAlignment.Far;
                if (_drawShadow)
                {
                    RectangleF shadowArea = area;
                    shadowArea.Offset(1, 1);
                    using (SolidBrush shadow = new SolidBrush(Color.FromArgb(160, Color.White)))
                        e.Graphics.DrawString(_text, this.Font, shadow, shadowArea, format);
                }
                using (Brush brush = _useGradient
                    ? (Brush)new LinearGradientBrush(new Point(0, 0), new Point(0, System.Math.Max(1, this.Height)), this.ForeColor, _gradientColor)
                    : new SolidBrush(this.ForeColor))
                {
                    e.Graphics.DrawString(_text, this.Font, brush, area, format);
                }
            }
        }
    }
}
