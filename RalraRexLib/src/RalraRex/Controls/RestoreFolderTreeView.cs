using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Security;
using System.Security.Permissions;
using System.Diagnostics;
using GetText;
using System.ComponentModel;
using EvveLio.Request.RequestObjects;
using RalraRex.Models;
using RalraRex.Utilities;
using CheckState = RalraRex.Models.CheckState;

namespace RalraRex.Controls
{
    /// <summary>
    /// Folder tree whose check marks mirror the shared state store. StateImageIndex carries the
    /// mark as a CheckState (0 CHECKED, 1 INTERMEDIATE, 2 UNCHECKED), and assignState keeps the
    /// native Checked flag in step with it.
    /// </summary>
    public class RestoreFolderTreeView : TreeView
    {
        private ImageList imageList;
        private ImageList stateImageList;
        private IContainer components;
        /// <summary>
        /// Skip site events from the checkbox emulator and BeforeCheck event calls
        /// </summary>
        private bool _skipCheckEvents = false;

        private Image _intermediateImage;
        private List<TreeNode> _intermediateNodes = new List<TreeNode>();

        private FileBrowserStatePersistence _statePersistance;
        /// <summary>
        /// Must be assigned before any folder is expanded or checked, since every state lookup and
        /// write goes through it.
        /// </summary>
        public FileBrowserStatePersistence statePersistance
        {
            get { return _statePersistance; }
            set { _statePersistance = value; }
        }

        public RestoreFolderTreeView()
        {
            InitializeComponent();
            
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, false);

            // Needs InitializeComponent to have run first; index 2 is the image keyed
            // "Intermediate", which WndProc draws by hand over queued nodes.
            _intermediateImage = stateImageList.Images[2];
        }
        protected override void OnBeforeExpand(TreeViewCancelEventArgs e)
        {
            // Suppresses the check handlers while child states are assigned, so loading stored
            // states does not write them back to the store.
            _skipCheckEvents = true;
            //Traverse to all child nodes and update states
            //Only update the child nodes for a folder
            if (e.Node.Tag is FolderDetail == true)
            {
                // Children are refreshed before the base call so they already show their stored
                // state when the node opens.
                foreach (TreeNode node in e.Node.Nodes)
                {
                    //Get existing check state value with null constraint check value
                    CheckState value = _statePersistance.getDirCheckState(getNodePath(node));
                    //Refresh child node's state
                    assignState(node, (int)value);
                }
            }
            base.OnBeforeExpand(e);

            _skipCheckEvents = false;
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RestoreFolderTreeView));
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.stateImageList = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            // 
            // imageList
            // 
            global::CyteRix.Properties.Resources.addBlankImages(this.imageList, 6);
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList.Images.SetKeyName(0, "folder");
            this.imageList.Images.SetKeyName(1, "disk");
            this.imageList.Images.SetKeyName(2, "computer");
            this.imageList.Images.SetKeyName(3, "homedisk");
            this.imageList.Images.SetKeyName(4, "userfolder");
            this.imageList.Images.SetKeyName(5, "disk_web");
            // 
            // stateImageList
            // 
            global::CyteRix.Properties.Resources.addStateImages(this.stateImageList);
            this.stateImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.stateImageList.Images.SetKeyName(0, "Unchecked");
            this.stateImageList.Images.SetKeyName(1, "Checked");
            this.stateImageList.Images.SetKeyName(2, "Intermediate");
            // 
            // RestoreFolderTreeView
            // 
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.CausesValidation = false;
            this.CheckBoxes = true;
            this.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DrawMode = System.Windows.Forms.TreeViewDrawMode.Normal;
            this.FullRowSelect = true;
            this.HideSelection = false;
            this.ImageKey = "folder";
            this.ImageList = this.imageList;
            this.ImeMode = System.Windows.Forms.ImeMode.Off;
            this.Indent = 19;
            this.LineColor = System.Drawing.Color.Black;
            this.Margin = new System.Windows.Forms.Padding(0);
            this.PathSeparator = System.IO.Path.DirectorySeparatorChar.ToString();
            this.SelectedImageIndex = 0;
            this.StateImageList = this.stateImageList;
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Process node events from check change requests
        /// </summary>
        protected override void OnBeforeCheck(TreeViewCancelEventArgs e)
        {
            // While states are being assigned in code, BeforeCheck is not raised at all.
            if (_skipCheckEvents == true)
                return;


            //If were forcing a change, dont bother canceling event
            bool stateImageChecked = e.Node.StateImageIndex == (int)CheckState.CHECKED;
            // assignState sets Checked to (state == 0), so for any node set in code these two
            // agree and BeforeCheck is not raised.
            bool nodeChecked = e.Node.Checked;
            if (stateImageChecked == nodeChecked)
                return;

            base.OnBeforeCheck(e);
        }

        /// <summary>
        /// Override the methods used for checking
        /// </summary>
        protected override void OnAfterCheck(TreeViewEventArgs e)
        {
            try
            {
                if (_skipCheckEvents == true)
                    return;
                // Blocks re-entry, so check changes made by refreshAllNodes below do not land back
                // here.
                _skipCheckEvents = true;

                // The root is recognised by its localised text. Checking it writes its state to
                // every direct child of the root, folder or not, before the folder rule below
                // runs.
                if (e.Node.Text == L._("Computer"))
                {
                    foreach (TreeNode subNode in Nodes[0].Nodes)
                    {
                        _statePersistance.setDirCheckState(getNodePath(subNode), e.Node.Checked);
                    }
                }
                if (e.Node.Tag is FolderDetail == true)
                {
                    _statePersistance.setDirCheckState(getNodePath(e.Node), e.Node.Checked);
                }
                
                // Subscribers are notified after the new state is stored; the whole tree is then
                // re-read from the store, not only this branch.
                base.OnAfterCheck(e);

                //Refresh node states for all nodes once a node is changed
                refreshAllNodes();
                _statePersistance.printDebugData();
                _skipCheckEvents = false;
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; the mark already shown on the node stays as it is.
                Logger.logException(ex, Logger.LogFile.RESTORE);
            }
        }
        /// <summary>
        /// Store key for a node: its full path with the root's label and separator removed. With
        /// root "Computer" on Windows, "Computer\C:\Users" becomes "C:\Users". An empty tree gives "".
        /// </summary>
        private string getNodePath(TreeNode node)
        {
            if (Nodes.Count == 0)
                return "";
            string pattern = Nodes[0].Text+PathSeparator;
            return node.FullPath.Replace(pattern, "");
        }
        public void refreshAllNodes()
        {
            // Empty tree: nothing to refresh.
            if (this.Nodes.Count > 0)
            {
                //traverse node tree top to bottom
                refreshNodeStates(Nodes[0]);

                //update root node state
                CheckState rootState = CheckState.UNCHECKED;
                // Root mark from its folder children: all checked gives CHECKED, all unchecked
                // gives UNCHECKED, any mix or any INTERMEDIATE child gives INTERMEDIATE. For
                // CHECKED, CHECKED, UNCHECKED the loop stops at the third child. With no folder
                // children the root stays UNCHECKED.
                bool valueSet = false;
                foreach (TreeNode subNode in Nodes[0].Nodes)
                {
                    if (subNode.Tag is FolderDetail == true)
                    {
                        CheckState childState = _statePersistance.getDirCheckState(getNodePath(subNode));
                        if (valueSet == false)
                        {
                            rootState = childState;
                            valueSet = true;
                        }
                        /*
                         *      UNCHECKED   CHECKED     INTERMEDIATE
                            UNCHECKED   UNCHECKED   INTERMEDIATE   INTERMEDIATE
                             CHECKED   INTERMEDIATE     CHECKED   INTERMEDIATE
                         *      INTERMEDIATE   INTERMEDIATE   INTERMEDIATE   INTERMEDIATE
                        */
                        if ((rootState == CheckState.CHECKED && childState != CheckState.CHECKED) ||
                            (rootState == CheckState.UNCHECKED && childState != CheckState.UNCHECKED))
                        {
                            //skip any more refreshes
                            rootState = CheckState.INTERMEDIATE;
                            break;
                        }

                    }

                }
                assignState(Nodes[0], (int)rootState);

            }
        }

        /// <summary>
        /// Depth-first over folder children only; non-folder nodes and their subtrees are skipped.
        /// </summary>
        private void refreshNodeStates(TreeNode treeNode)
        {
            foreach (TreeNode subNode in treeNode.Nodes)
            {
                if (subNode.Tag is FolderDetail == true)
                {
                    CheckState value = _statePersistance.getDirCheckState(getNodePath(subNode));

                    assignState(subNode, (int)value);
                    refreshNodeStates(subNode);
                }

            }
        }
        /// <summary>
        /// Programatically change a tree node's state
        /// </summary>
        private void assignState(TreeNode tn, int state)
        {
            // Sets the state image and the Checked flag together so OnBeforeCheck sees them as
            // matching. _skipCheckEvents is false on return, whatever it was on entry.
            _skipCheckEvents = true;
            //See if node state matches checkbox state
            bool isChecked = (state == (int)CheckState.CHECKED);

            //Avoid cancel events on double clicking
            //Tiny performance gains
            bool stateDiff = tn.StateImageIndex != state;
            // Writes are skipped when values already match, avoiding redundant redraws and check
            // events.
            if (stateDiff == true)
                tn.StateImageIndex = state;
            // When Checked is unchanged but the image index changed, only the checkbox square is
            // invalidated.
            if (tn.Checked != isChecked)
                tn.Checked = isChecked;
            //Visual refresh on state icon change
            else if (stateDiff == true)
                this.Invalidate(GetCheckRect(tn));

            _skipCheckEvents = false;
        }
        /// <summary>
        /// Checkbox square: 16x16, placed 16 px left of the node bounds, or 35 px when an ImageList
        /// is set so the node icon is skipped too. Node bounds at X=100 with an ImageList give
        /// X=65.
        /// </summary>
        private Rectangle GetCheckRect(TreeNode tn)
        {
            Rectangle outerNodeBounds = tn.Bounds;
            Point p = outerNodeBounds.Location;
            p.X -= (ImageList == null ? 16 : 35);
            Rectangle r = new Rectangle(p.X, p.Y, 16, 16);

            return r;
        }

        /// <summary>
        /// Set marker to draw intermediate state for this node
        /// </summary>
        protected override void OnDrawNode(DrawTreeNodeEventArgs e)
        {
            // Nodes drawn in this pass are queued so WndProc can paint the extra image over them
            // once the paint message is done.
            if (e.Node.StateImageIndex == (int)CheckState.INTERMEDIATE)
            {
                _intermediateNodes.Add(e.Node);
            }
            // Default drawing still does all the work despite OwnerDrawAll.
            e.DrawDefault = true;
            base.OnDrawNode(e);
        }
        /// <summary>
        /// Raised when any scrolling is completed so that we can redraw any intermediate states
        /// </summary>
        public event System.EventHandler Scrolled;
        /// <summary>
        /// Used to trap scrolling events done by the keyboard and mouse
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            //Prevent double clicking on state change events
            if (m.Msg == 0x203)
            {
                // 0x203 is WM_LBUTTONDBLCLK. A double click on a checkbox is swallowed before the
                // base control sees it, so the mark is not toggled again. LParam packs the client
                // x and y, which the Point(int) constructor splits.
                TreeViewHitTestInfo tvhti = this.HitTest(new Point((int)m.LParam));
                if (tvhti != null)
                {
                    if (tvhti.Location == TreeViewHitTestLocations.StateImage)
                    {
                        m.Result = IntPtr.Zero;
                        return;
                    }
                }
            }
            //If user right clicks the mouse, select the item under the cursor
            else if (m.Msg == 0x0204)
            {
                // 0x204 is WM_RBUTTONDOWN; the node under the cursor becomes selected before the
                // base handles the click.
                TreeViewHitTestInfo tvhti = this.HitTest(new Point((int)m.LParam));
                if (tvhti != null)
                {
                    SelectedNode = tvhti.Node;
                }

            }

            //Pass selection event to base handler
            base.WndProc(ref m);

            //Allow images to draw above the background since the treeview does not care about these states
            if (m.Msg == 0xF)
            {
                //--Draw the item in its client space
                Graphics g = this.CreateGraphics();
                // The Normal draw mode (Mono draws no check boxes when owner-drawn) raises no
                // OnDrawNode, so the visible part-ticked nodes are queued here.
                for (TreeNode node = TopNode; node != null && node.Bounds.Top < ClientSize.Height; node = node.NextVisibleNode)
                    if (node.StateImageIndex == (int)CheckState.INTERMEDIATE) _intermediateNodes.Add(node);
                // 0xF is WM_PAINT. The queue is drawn after the base has painted so the image sits
                // on top; clearing it means each paint draws only nodes queued in that pass.
                foreach (TreeNode node in _intermediateNodes)
                {
                    g.DrawImage(_intermediateImage, GetCheckRect(node).Location);
                }
                _intermediateNodes.Clear();
                g.Dispose();
            }

            //Fire after event ONLY when the user scrolls
            if (m.Msg == 0x115 || // WM_VSCROLL
                m.Msg == 0x114 || // WM_HSCROLL
                m.Msg == 0x20A) //  WM_MOUSEWHEEL
            {
                // Raised after the base has handled the scroll, so handlers see the new position.
                if (Scrolled != null)
                    Scrolled(this, new EventArgs());
            }
        }


    }
}
