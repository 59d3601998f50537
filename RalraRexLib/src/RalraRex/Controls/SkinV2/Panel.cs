namespace RalraRex.Controls.SkinV2
{
    using System.Drawing;
    using System.Drawing.Extended;
    using System.Windows.Forms;

    /// <summary>A container whose background is a rounded rectangle in panelColor.</summary>
    public class Panel : UserControl
    {
        private Color _panelColor = Color.White;
        public Color panelColor
        {
            get { return _panelColor; }
            set { _panelColor = value; this.Invalidate(); }
        }

        public Panel()
        {
            this.SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            using (var ext = new ExtendedGraphics(e.Graphics))
            using (var brush = new SolidBrush(_panelColor))
            {
                ext.FillRoundRectangle(brush, 0, 0, this.Width - 1, this.Height - 1, 5);
            }
        }
    }
}
