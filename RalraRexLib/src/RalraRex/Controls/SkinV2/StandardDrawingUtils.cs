namespace RalraRex.Controls.SkinV2
{
    using System.Drawing;
    using System.Drawing.Drawing2D;

    /// <summary>The common look of the program's windows.</summary>
    public static class StandardDrawingUtils
    {
        /// <summary>Fills the area with the standard light gradient, white at the top.</summary>
        public static void DrawStandardFormBackground(Graphics graphics, Rectangle area)
        {
            if (area.Width <= 0 || area.Height <= 0) return;
            using (var brush = new LinearGradientBrush(area, Color.White, Color.FromArgb(226, 232, 238), LinearGradientMode.Vertical))
            {
                graphics.FillRectangle(brush, area);
            }
        }
    }
}
