/*
 * Label that resizes its own height to fit its word-wrapped text whenever the text or the
 * control's size changes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace CyteRix.Controls
{
    public class AutoHeightLabel : Label
    {
        public AutoHeightLabel()
            : base()
        {
            TextChanged += new EventHandler(AutoHeightLabel_TextChanged);
            SizeChanged += new EventHandler(AutoHeightLabel_SizeChanged);
        }

        void AutoHeightLabel_SizeChanged(object sender, EventArgs e)
        {
            adjustText();
        }

        void AutoHeightLabel_TextChanged(object sender, EventArgs e)
        {
            adjustText();
        }

        private void adjustText()
        {
            // Setting Height raises SizeChanged and re-runs this method, which stops once the
            // measured height equals the current one, since an unchanged Height raises no event.
            Height = TextRenderer.MeasureText(Text, Font, Size, TextFormatFlags.WordBreak).Height;
        }

    }
}
