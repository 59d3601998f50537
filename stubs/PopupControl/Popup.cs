// Stand-in for the PopupControl library (outside code, not served): a ToolStripDropDown that
// hosts one control and drops down below the control it is shown for.
using System;
using System.Windows.Forms;

namespace PopupControl
{
    [Flags]
    public enum PopupAnimations
    {
        None = 0, LeftToRight = 1, RightToLeft = 2, TopToBottom = 4, BottomToTop = 8, Center = 16, Slide = 32, Blend = 64
    }

    public class Popup : ToolStripDropDown
    {
        private readonly ToolStripControlHost _host;

        public Popup(Control content)
        {
            AutoSize = false;
            Padding = Margin = Padding.Empty;
            _host = new ToolStripControlHost(content) { AutoSize = false, Padding = Padding.Empty, Margin = Padding.Empty };
            Items.Add(_host);
            Resize += (s, e) => _host.Size = Size;
        }

        /// <summary>Drop-down animations are not played; the popup simply shows.</summary>
        public PopupAnimations ShowingAnimation { get; set; }

        /// <summary>Whether Alt keeps the popup open.</summary>
        public bool AcceptAlt { get; set; }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (!AcceptAlt && (keyData & Keys.Alt) == Keys.Alt)
            {
                return false;
            }
            return base.ProcessDialogKey(keyData);
        }

        public void Show(Control control)
        {
            Show(control, 0, control.Height);
        }
    }
}
