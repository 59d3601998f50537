/*
 * ListView subclass that enables double buffering on construction, reducing redraw flicker.
 */
using System.Windows.Forms;

namespace RalraRex.Controls
{
    public class FlickerFreeListView : ListView
    {
        public FlickerFreeListView()
        {
            this.DoubleBuffered = true;
        }
    }
}
