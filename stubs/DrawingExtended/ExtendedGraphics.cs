// Stand-in for System.Drawing.Extended (outside code, not served): fills and draws rectangles
// with rounded corners on a Graphics.
using System;
using System.Drawing.Drawing2D;

namespace System.Drawing.Extended
{
    public class ExtendedGraphics : IDisposable
    {
        private readonly Graphics _graphics;

        public ExtendedGraphics(Graphics graphics)
        {
            _graphics = graphics;
        }

        public void FillRoundRectangle(Brush brush, float x, float y, float width, float height, float radius)
        {
            using (GraphicsPath path = roundRectangle(x, y, width, height, radius))
            {
                _graphics.FillPath(brush, path);
            }
        }

        public void DrawRoundRectangle(Pen pen, float x, float y, float width, float height, float radius)
        {
            using (GraphicsPath path = roundRectangle(x, y, width, height, radius))
            {
                _graphics.DrawPath(pen, path);
            }
        }

        private static GraphicsPath roundRectangle(float x, float y, float width, float height, float radius)
        {
            float d = Math.Max(0.1f, Math.Min(radius * 2, Math.Min(width, height)));
            GraphicsPath path = new GraphicsPath();
            path.AddArc(x, y, d, d, 180, 90);
            path.AddArc(x + width - d, y, d, d, 270, 90);
            path.AddArc(x + width - d, y + height - d, d, d, 0, 90);
            path.AddArc(x, y + height - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }

        public void Dispose()
        {
        }
    }
}
