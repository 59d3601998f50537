/*
 * Hosts a single DragDropPanel that fills a FastDrawPictureBox, and the container grows and
 * shrinks with the panel. fromContextMenu and cancelAsync pass straight through to the panel, so
 * they depend on InitializeComponent having created it in the constructor. Each layout of the
 * container also triggers a layout of the panel.
 */
using System.ComponentModel;
using System.Windows.Forms;
using RalraRex.Controls;
using RalraRex.Controls.SkinV2;

namespace RalraRex.Panels
{
	public class DragDropPanelContainer : FastDrawPictureBox
	{
		private IContainer components;

		public DragDropPanel dragDropPanel;

		public bool fromContextMenu
		{
			get
			{
				return this.dragDropPanel.fromContextMenu;
			}
			set
			{
				this.dragDropPanel.fromContextMenu = value;
			}
		}

		public DragDropPanelContainer() : this(null)
		{
		}

		public DragDropPanelContainer(ButtonStyle buttonStyle = null)
		{
			this.InitializeComponent();
			this.Layout += delegate (object s, LayoutEventArgs e)
			{
				this.dragDropPanel.PerformLayout();
			};
		}

		public void cancelAsync()
		{
			this.dragDropPanel.cancelAsync();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.dragDropPanel = new DragDropPanel();
			base.SuspendLayout();
			this.dragDropPanel.AutoSize = true;
			this.dragDropPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.dragDropPanel.BackColor = System.Drawing.Color.Transparent;
			this.dragDropPanel.Dock = DockStyle.Fill;
			this.dragDropPanel.ForeColor = System.Drawing.Color.FromArgb(116, 116, 116);
			this.dragDropPanel.fromContextMenu = false;
			this.dragDropPanel.Location = new System.Drawing.Point(0, 0);
			this.dragDropPanel.MinimumSize = new System.Drawing.Size(590, 249);
			this.dragDropPanel.Name = "dragDropPanel";
			this.dragDropPanel.Padding = new Padding(10, 0, 10, 10);
			this.dragDropPanel.Size = new System.Drawing.Size(590, 249);
			this.dragDropPanel.TabIndex = 0;
			base.AutoScaleMode = AutoScaleMode.None;
			this.AutoSize = true;
			this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			base.Controls.Add(this.dragDropPanel);
			base.Name = "DragDropPanelContainer";
			base.Size = new System.Drawing.Size(590, 249);
			base.ResumeLayout(false);
			base.PerformLayout();
		}
	}
}
