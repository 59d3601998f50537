namespace RalraRex.Controls.SkinV2
{
    using System.ComponentModel;
    using System.Windows.Forms;

    /// <summary>A double-buffered table layout; DrawLines shows its cell borders.</summary>
    public class FastTableLayoutPanel : TableLayoutPanel
    {
        public FastTableLayoutPanel()
        {
            this.DoubleBuffered = true;
        }

        public FastTableLayoutPanel(IContainer container)
            : this()
        {
            container.Add(this);
        }

        public bool DrawLines
        {
            get { return this.CellBorderStyle != TableLayoutPanelCellBorderStyle.None; }
            set { this.CellBorderStyle = value ? TableLayoutPanelCellBorderStyle.Single : TableLayoutPanelCellBorderStyle.None; }
        }
    }
}
