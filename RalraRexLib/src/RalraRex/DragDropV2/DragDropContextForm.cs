/*
 * A modal dialog that hosts a DragDropPanel opened from a context menu. ShowDialog(args) hands the
 * given strings to the panel's asynchronous drop holder, then blocks in the modal loop. The
 * panel's completion events reveal the hidden Done button, moving onto the UI thread when needed.
 * Closing, disposing or pressing Done each cancel the panel's pending work.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using RalraRex.Controls.SkinV2;
using GetText;
using RalraRex.Panels;
using CyteRix.DragDropV2;

namespace RalraRex.DragDropV2
{
    public class DragDropContextForm : Form
    {
        private System.ComponentModel.IContainer components;

        private DragDropPanel dragDropPanel1;
        private RalraRex.Controls.SkinV2.Button doneButton;
        private TableLayoutPanel tableLayoutPanel1;

        /// <summary>
        /// A null or empty title falls back to the localized "Instant Backup" text.
        /// </summary>
        public DragDropContextForm(String windowTitle = null)
        {
            if (string.IsNullOrEmpty(windowTitle))
                windowTitle = "Instant Backup".L_();

            InitializeComponent();
            Disposed += DragDropContextForm_Disposed;
            // Set after InitializeComponent, because the designer code assigns false here.
            dragDropPanel1.fromContextMenu = true;
            dragDropPanel1.SingleHitDone += dragDropPanel1_SingleHitDone;
            // Both events share one handler, so either of them shows the Done button.
            dragDropPanel1.DragDropOperationComplete += dragDropPanel1_SingleHitDone;
            Text = windowTitle;
            Icon = DragDropResources.uploadArrow;
            ShowIcon = true;
            doneButton.icon = DragDropResources.tick;
            dragDropPanel1.titleLabel.text = "Instant Backup in Progress".L_();
            dragDropPanel1.setView(RalraRex.Panels.Views.DROPPED);
            doneButton.text = "Done".L_();

            //Resize update looks shaby resizing quickly. Don't ask why this happens.
            Layout += (s, e) =>
            {
                dragDropPanel1.PerformLayout();
                tableLayoutPanel1.PerformLayout();
            };
        }

        /// <summary>
        /// Any exception from cancelling is swallowed so that disposal still completes.
        /// </summary>
        private void DragDropContextForm_Disposed(Object sender, EventArgs e)
        {
            try
            {
                dragDropPanel1.cancelAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Cancellation errors are swallowed so that base.OnClosing always runs.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                dragDropPanel1.cancelAsync();
            }
            catch (Exception)
            {
            }
            base.OnClosing(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            StandardDrawingUtils.DrawStandardFormBackground(e.Graphics, ClientRectangle);
        }

        private void dragDropPanel1_SingleHitDone(Object sender, EventArgs e)
        {

            // The events may be raised off the UI thread, so the handler re-runs itself through
            // Invoke, and any exception from Invoke is ignored.
            if (InvokeRequired)
            {
                try
                {
                    Invoke((MethodInvoker)(() => dragDropPanel1_SingleHitDone(sender, e)));
                }
                catch (Exception)
                {
                }
                return;
            }

            doneButton.Visible = true;
            Invalidate(true);
        }

        /// <summary>
        /// Dispose also raises Disposed, so cancelAsync runs a second time through
        /// DragDropContextForm_Disposed.
        /// </summary>
        private void doneButton_Click(Object sender, EventArgs e)
        {
            dragDropPanel1.cancelAsync();
            Dispose();
        }

        /// <summary>
        /// The add call is not awaited, so queued work can proceed while base.ShowDialog blocks
        /// until the form closes.
        /// </summary>
        public DialogResult ShowDialog(String[] args)
        {
            dragDropPanel1.addToDropHolderAsync(args);
            return base.ShowDialog();
        }

        private void DragDropContextForm_Load(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// components is never assigned by InitializeComponent, so it stays null and only the base
        /// disposal runs.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
			if(disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// The layout is a one-column, two-row table, with the panel above a Done button that
        /// starts hidden.
        /// </summary>
        private void InitializeComponent()
        {
            RalraRex.Controls.SkinV2.ButtonStyle buttonStyle1 = new RalraRex.Controls.SkinV2.ButtonStyle();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.dragDropPanel1 = new RalraRex.Panels.DragDropPanel();
            this.doneButton = new RalraRex.Controls.SkinV2.Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.AutoSize = true;
            this.tableLayoutPanel1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tableLayoutPanel1.BackColor = System.Drawing.Color.Transparent;
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.dragDropPanel1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.doneButton, 0, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(10, 10);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.Size = new System.Drawing.Size(567, 279);
            this.tableLayoutPanel1.TabIndex = 2;
            // 
            // dragDropPanel1
            // 
            this.dragDropPanel1.AutoSize = true;
            this.dragDropPanel1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.dragDropPanel1.BackColor = System.Drawing.Color.Transparent;
            this.dragDropPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dragDropPanel1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(116)))), ((int)(((byte)(116)))), ((int)(((byte)(116)))));
            this.dragDropPanel1.fromContextMenu = false;
            this.dragDropPanel1.Location = new System.Drawing.Point(0, 0);
            this.dragDropPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.dragDropPanel1.MinimumSize = new System.Drawing.Size(560, 245);
            this.dragDropPanel1.Name = "dragDropPanel1";
            this.dragDropPanel1.Padding = new System.Windows.Forms.Padding(10, 0, 10, 10);
            this.dragDropPanel1.Size = new System.Drawing.Size(560, 245);
            this.dragDropPanel1.TabIndex = 0;
            // 
            // doneButton
            // 
            this.doneButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.doneButton.autoWidth = true;
            this.doneButton.BackColor = System.Drawing.Color.Transparent;
            this.doneButton.buttonStyle = buttonStyle1;
            this.doneButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.doneButton.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(79)))), ((int)(((byte)(103)))), ((int)(((byte)(121)))));
            this.doneButton.hoverIcon = null;
            this.doneButton.icon = null;
            this.doneButton.iconLeftPadding = 8;
            this.doneButton.leftAlignIcon = true;
            this.doneButton.Location = new System.Drawing.Point(504, 248);
            this.doneButton.Margin = new System.Windows.Forms.Padding(3, 3, 10, 3);
            this.doneButton.Name = "doneButton";
            this.doneButton.predifinedButtonStyle = RalraRex.Controls.SkinV2.ButtonStyleFactory.ButtonStyles.Blue;
            this.doneButton.radius = 3F;
            this.doneButton.showBackground = true;
            this.doneButton.showIconSeperator = false;
            this.doneButton.Size = new System.Drawing.Size(60, 29);
            this.doneButton.TabIndex = 1;
            this.doneButton.text = "Done";
            this.doneButton.textAlignment = System.Drawing.StringAlignment.Near;
            this.doneButton.Visible = false;
            this.doneButton.Click += new System.EventHandler(this.doneButton_Click);
            // 
            // DragDropContextForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(587, 299);
            this.Controls.Add(this.tableLayoutPanel1);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DragDropContextForm";
            this.Padding = new System.Windows.Forms.Padding(10);
            this.Text = "DragDropForm";
            this.Load += new System.EventHandler(this.DragDropContextForm_Load);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
