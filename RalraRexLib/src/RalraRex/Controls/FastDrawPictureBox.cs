/*
 * Transparent user control whose own painting is suppressed, so only its background is drawn
 * unless a subclass overrides OnPaint.
 */
using System.Windows.Forms;
using System.Drawing;

namespace RalraRex.Controls
{
    public class FastDrawPictureBox : UserControl
    {
        private System.ComponentModel.IContainer components = null;

        public FastDrawPictureBox()
        {
            InitializeComponent();
            this.BackColor = Color.Transparent;
            // These styles route all drawing through one buffered paint pass to cut flicker.
            // BackColor is set again here after InitializeComponent.
            this.SetStyle(ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);

        }

        /// <summary>
        /// Because base.OnPaint is not called, handlers attached to the Paint event are never
        /// raised either.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            //This override of OnPaint is here so that the default control painting is skipped.
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.Transparent;
            this.Name = "FastDrawBox";
            this.Size = new Size(150, 114);
            this.ResumeLayout(false);
        }
    }
}
