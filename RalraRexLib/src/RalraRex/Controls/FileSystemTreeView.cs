/*
 * Shows a checkable tree of the user profile, local drives and configured network shares, and
 * keeps each folder's tick state in a FileBrowserStatePersistence keyed by folder path.
 * populateAsync builds the tree on a background thread and hands each change to the UI thread with
 * Invoke. When network paths are allowed, a second thread adds the shares and then hides the
 * loading bar. Checking a node writes its state to the persistence object and then re-reads every
 * loaded node from it, so node states always come from persistence. The third, part-ticked state
 * has no native tick box, so its glyph is painted over the check area after each WM_PAINT.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using GetText;
using RalraRex.Models;
using RalraRex.Utilities;
using RalraRex.Components;
using RalraRex.Win32;
using CyteRix.GlobalSettings;
using EvveLio.DataTransfer;

namespace RalraRex.Controls
{
    /// <summary>
    /// A node's StateImageIndex holds its tick state in stateImageList order; a CheckState value
    /// cast to int is used directly as that index, and slot 3 is the empty glyph.
    /// </summary>
    public class FileSystemTreeView : TreeView
    {
        private System.Windows.Forms.ImageList imageList;
        private System.Windows.Forms.ImageList stateImageList;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Set while code changes Checked itself, so OnBeforeCheck and OnAfterCheck ignore the
        /// resulting events instead of writing them back to persistence; assignState sets and
        /// clears it around each change.
        /// </summary>
        private Boolean _skipCheckEvents = false;
        /// <summary>
        /// Glyph painted over part-ticked nodes, taken from state image slot 2 in the constructor.
        /// </summary>
        private Image _intermediateImage;
        public ContextMenuStrip removeNetworkNodeContextMenu;
        private ToolStripMenuItem removeNetworkPathToolStripMenuItem;
        public ContextMenuStrip addNetworkNodeContectMenu;
        private ToolStripMenuItem addNetworkPathToolStripPathMenuItem;
        private RalraRex.Controls.SkinV2.ProgressBar progressBar;
        private Label label1;

        /// <summary>
        /// Part-ticked nodes waiting to be overdrawn; OnDrawNode and the WM_PAINT scan fill it, and
        /// WndProc draws and empties it.
        /// </summary>
        private List<TreeNode> _intermediateNodes = new List<TreeNode>();

        FileBrowserStatePersistence _statePersistance;
        /// <summary>
        /// Must be assigned before populateAsync, because populate reads check states from it
        /// outside any try; the control also disposes it in Dispose.
        /// </summary>
        public FileBrowserStatePersistence statePersistance
        {
            get
            {
                return _statePersistance;
            }
            set
            {
                _statePersistance = value;
            }
        }

        /// <summary>
        /// Replaced from settings at the start of populate; when false, no share thread starts and
        /// both network menu handlers do nothing.
        /// </summary>
        private Boolean allowNetworkPaths = true;

        /// <summary>
        /// Centers the loading bar and label using the size at construction; with Anchor None they
        /// stay centered as the control is resized.
        /// </summary>
        public FileSystemTreeView()
        {
            InitializeComponent();
            progressBar.Left = this.Width / 2 - progressBar.Width / 2;
            progressBar.Top = this.Height / 2 - progressBar.Height / 2;
            this.Controls.Add(progressBar);
            label1.Left = this.Width / 2 - label1.Width / 2;
            label1.Top = progressBar.Top + progressBar.Height + 4;
            this.Controls.Add(label1);
            _intermediateImage = stateImageList.Images[2];
        }

        /// <summary>
        /// Children are rebuilt from disk on every expand, so new folders appear, and each new
        /// child then takes its state from persistence; check events are suppressed because
        /// assigning states sets Checked.
        /// </summary>
        protected override void OnBeforeExpand(TreeViewCancelEventArgs e)
        {
            _skipCheckEvents = true;

            if (e.Node.Tag is Folder)
            {
                e.Node.Nodes.Clear();
                Folder parentFolder = (Folder)e.Node.Tag;
                parentFolder.populate();
                parentFolder.genreteTreeView(e.Node);
                // Every child is cast to Folder, so genreteTreeView must tag each child it creates
                // with one.
                foreach (TreeNode node in e.Node.Nodes)
                {
                    Folder folder = (Folder)node.Tag;
                    int state = (int)_statePersistance.getDirCheckState(folder.path);
                    assignState(node, state);
                }
            }
            base.OnBeforeExpand(e);
            _skipCheckEvents = false;
        }

        /// <summary>
        /// Returns at once; the tree appears when the populate thread hands it to the UI thread.
        /// Any failure to start the thread is swallowed.
        /// </summary>
        public void populateAsync()
        {
            try
            {
                new Thread(new ThreadStart(this.populate)) { IsBackground = true, Name = "populateThread", Priority = ThreadPriority.BelowNormal }.Start();
                progressBar.value = 1;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs on the populate thread. The Computer subtree is built on nodes not yet attached to
        /// the control and is then added in one Invoke as a clone, so the disk scanning never runs
        /// on the UI thread.
        /// </summary>
        private void populate()
        {
            try
            {
                // If settings can't be read, the default of true stays.
                allowNetworkPaths = CyteRix.GlobalSettings.Settings.cachedSettings.AllowNetworkDrives;
            }
            catch (Exception) { }
            // Cleared on the UI thread so that a repeated populateAsync starts from an empty
            // control.
            this.Invoke(new MethodInvoker(delegate() { this.Nodes.Clear(); }));
            TreeNode rootNode = new TreeNode(L._("Computer"));
            rootNode.Expand();
            rootNode.ImageKey = rootNode.SelectedImageKey = "computer";
            // Index 3 is the empty state image, so the root shows no tick box.
            rootNode.StateImageIndex = 3;
            // Falls back to the login name when no display name is found.
            String userName = (RalraRex.Win32.UserDetails.getUsersName());
            if (String.IsNullOrEmpty(userName))
            {
                userName = Environment.UserName;
            }
            TreeNode userNode = new TreeNode(userName);
            userNode.ImageKey = userNode.SelectedImageKey = "userfolder";
            Folder userDirectoryFolder = new Folder(Environment.ExpandEnvironmentVariables("%USERPROFILE%"));
            userNode.Tag = userDirectoryFolder;
            userDirectoryFolder.populate();
            userDirectoryFolder.genreteTreeView(userNode);
            int state = (int)_statePersistance.getDirCheckState(userDirectoryFolder.path);
            assignState(userNode, state);
            rootNode.Nodes.Add(userNode);
            // A drive that throws while being read is left out, and the remaining drives still
            // load.
            foreach (DriveInfo driveInfo in FileManager.getLocalDrives())
            {
                try
                {
                    Folder localDirectoryFolder = new Folder(driveInfo.RootDirectory.FullName);
                    localDirectoryFolder.populate();
                    String volumeLabel = driveInfo.VolumeLabel;
                    if (String.IsNullOrEmpty(volumeLabel))
                    {
                        volumeLabel = L._("Local Disk");
                    }
                    // Volume label plus the root without its backslash: a root of C:\ labeled Data
                    // gives "Data (C:)"; an unlabeled drive uses the localized "Local Disk".
                    TreeNode localdiskNode = new TreeNode(volumeLabel + " (" + driveInfo.RootDirectory.FullName.Replace(@"\", "") + ")");
                    localdiskNode.Tag = localDirectoryFolder;
                    state = (int)_statePersistance.getDirCheckState(localDirectoryFolder.path);
                    assignState(localdiskNode, state);
                    localdiskNode.ImageKey = localdiskNode.SelectedImageKey = "disk";
                    try
                    {
                        // Drives that RemovableDeviceInfo accepts get pen_drive up to
                        // MaxPenDriveSize and usb_disk above it; if it throws, the plain disk icon
                        // stays.
                        RemovableDeviceInfo devInfo = RemovableDeviceInfo.fromDriveInfo(driveInfo);
                        if (devInfo.Capacity <= CyteRix.GlobalSettings.Settings.cachedSettings.MaxPenDriveSize)
                        {
                            localdiskNode.ImageKey = localdiskNode.SelectedImageKey = "pen_drive";
                        }
                        else
                        {
                            localdiskNode.ImageKey = localdiskNode.SelectedImageKey = "usb_disk";
                        }
                    }
                    catch (Exception) { }

                    // Compares only the first letter: with %homedrive% set to C: and a path
                    // starting with C, the node gets the home disk icon, overriding any removable
                    // icon.
                    if (Environment.ExpandEnvironmentVariables("%homedrive%").StartsWith(localDirectoryFolder.path.Substring(0, 1)))
                    {
                        localdiskNode.ImageKey = localdiskNode.SelectedImageKey = "homeDisk";
                    }
                    localDirectoryFolder.genreteTreeView(localdiskNode);
                    rootNode.Nodes.Add(localdiskNode);
                }
                catch (Exception) { }
            }
            try
            {
                // The detached tree is cloned into the control on the UI thread; later changes go
                // to the clone in this.Nodes, not to rootNode.
                this.Invoke(new MethodInvoker(delegate()
                {
                    this.Nodes.Add((TreeNode)rootNode.Clone());
                }));
            }
            catch (Exception) { }
            // With network paths on, the share thread calls finishProgress when it ends; otherwise
            // it is called here.
            if (allowNetworkPaths)
            {
                populateNetworkDrivesAsync();
                try
                {
                    // The redirected-folder check shows modal dialogs, so it runs on the UI
                    // thread; Invoke blocks this thread until the user is done, while the share
                    // thread keeps loading.
                    this.Invoke(new MethodInvoker(delegate()
                    {
                        autoCheckRedirectedFolders();
                    }));
                }
                catch (Exception) { }
            }
            else
            {
                finishProgress();
            }

            try
            {
                this.Invoke(new MethodInvoker(delegate()
                {
                    this.Nodes[0].Expand();
                }));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Called from worker threads: the bar speeds up to finish, the thread sleeps 500 ms so the
        /// fill can be seen, and then the bar and label are hidden.
        /// </summary>
        private void finishProgress()
        {
            try
            {
                this.Invoke(new MethodInvoker(delegate()
                {
                    progressBar.ProgressAnimationSpeed = 2f;
                }));
                Thread.Sleep(500);
                this.Invoke(new MethodInvoker(delegate()
                {
                    progressBar.Visible = false;
                    label1.Visible = false;
                }));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The imageList keys name the node icons that populate assigns. The stateImageList order
        /// must match the CheckState values because assignState uses them as indices, and slot 3 is
        /// the empty glyph for the root. CheckBoxes together with a StateImageList lets the state
        /// images stand in for the native tick boxes.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FileSystemTreeView));
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.stateImageList = new System.Windows.Forms.ImageList(this.components);
            this.removeNetworkNodeContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.removeNetworkPathToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.addNetworkNodeContectMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.addNetworkPathToolStripPathMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar = new RalraRex.Controls.SkinV2.ProgressBar();
            this.removeNetworkNodeContextMenu.SuspendLayout();
            this.addNetworkNodeContectMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageList
            // 
            global::CyteRix.Properties.Resources.addBlankImages(this.imageList, 8);
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList.Images.SetKeyName(0, "folder");
            this.imageList.Images.SetKeyName(1, "disk");
            this.imageList.Images.SetKeyName(2, "computer");
            this.imageList.Images.SetKeyName(3, "homedisk");
            this.imageList.Images.SetKeyName(4, "userfolder");
            this.imageList.Images.SetKeyName(5, "network_drive");
            this.imageList.Images.SetKeyName(6, "pen_drive");
            this.imageList.Images.SetKeyName(7, "usb_disk");
            // 
            // stateImageList
            // 
            global::CyteRix.Properties.Resources.addStateImages(this.stateImageList);
            this.stateImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.stateImageList.Images.SetKeyName(0, "Unchecked");
            this.stateImageList.Images.SetKeyName(1, "Checked");
            this.stateImageList.Images.SetKeyName(2, "Intermediate");
            this.stateImageList.Images.SetKeyName(3, "EmptyImage");
            // 
            // removeNetworkNodeContextMenu
            // 
            this.removeNetworkNodeContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.removeNetworkPathToolStripMenuItem});
            this.removeNetworkNodeContextMenu.Name = "removeNetworkNodeContextMenu";
            this.removeNetworkNodeContextMenu.Size = new System.Drawing.Size(193, 26);
            // 
            // removeNetworkPathToolStripMenuItem
            // 
            this.removeNetworkPathToolStripMenuItem.Image = global::CyteRix.Properties.Resources.cross;
            this.removeNetworkPathToolStripMenuItem.Name = "removeNetworkPathToolStripMenuItem";
            this.removeNetworkPathToolStripMenuItem.Size = new System.Drawing.Size(192, 22);
            this.removeNetworkPathToolStripMenuItem.Text = "Remove Network Path";
            this.removeNetworkPathToolStripMenuItem.Click += new System.EventHandler(this.removeNetworkPathToolStripMenuItem_Click);
            // 
            // addNetworkNodeContectMenu
            // 
            this.addNetworkNodeContectMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.addNetworkPathToolStripPathMenuItem});
            this.addNetworkNodeContectMenu.Name = "removeNetworkNodeContextMenu";
            this.addNetworkNodeContectMenu.Size = new System.Drawing.Size(172, 26);
            // 
            // addNetworkPathToolStripPathMenuItem
            // 
            this.addNetworkPathToolStripPathMenuItem.Image = global::CyteRix.Properties.Resources.network_drive;
            this.addNetworkPathToolStripPathMenuItem.Name = "addNetworkPathToolStripPathMenuItem";
            this.addNetworkPathToolStripPathMenuItem.Size = new System.Drawing.Size(171, 22);
            this.addNetworkPathToolStripPathMenuItem.Text = L._("Add Network Path");
            this.addNetworkPathToolStripPathMenuItem.Click += new System.EventHandler(this.addNetworkPathToolStripPathMenuItem_Click);
            // 
            // label1
            // 
            this.label1.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(150, 60);
            this.label1.TabIndex = 0;
            this.label1.Text = L._("Loading...");
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // progressBar
            // 
            this.progressBar.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.progressBar.AnimatePattern = true;
            this.progressBar.AnimateProgress = true;
            this.progressBar.BackColor = System.Drawing.Color.Transparent;
            this.progressBar.colorThemeType = RalraRex.Controls.SkinV2.ProgressBar.ColorThemeType.BLUE;
            this.progressBar.Location = new System.Drawing.Point(0, 0);
            this.progressBar.Margin = new System.Windows.Forms.Padding(20, 3, 0, 3);
            this.progressBar.Name = "progressBar";
            this.progressBar.PatternAnimationSpeed = 0.4F;
            this.progressBar.ProgressAnimationSpeed = 0.01F;
            this.progressBar.Size = new System.Drawing.Size(150, 20);
            this.progressBar.subBarValue = 0F;
            this.progressBar.TabIndex = 0;
            this.progressBar.value = 0F;
            // 
            // FileSystemTreeView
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
            this.SelectedImageIndex = 0;
            this.StateImageList = this.stateImageList;
            this.removeNetworkNodeContextMenu.ResumeLayout(false);
            this.addNetworkNodeContectMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// The root can never be toggled. During programmatic changes, and when the tick image
        /// already agrees with Checked, base is not called, so BeforeCheck handlers are not raised,
        /// yet the toggle still goes ahead because Cancel stays false.
        /// </summary>
        protected override void OnBeforeCheck(TreeViewCancelEventArgs e)
        {
            try
            {
                if (this.Nodes[0].Equals(e.Node))
                {
                    e.Cancel = true;
                    base.OnBeforeCheck(e);
                    return;
                }
            }
            catch (Exception) { }

            if (_skipCheckEvents)
                return;

            // A part-ticked node (index 2) with Checked false gives false on both sides, so it
            // also returns early.
            if ((e.Node.StateImageIndex == (int)Models.CheckState.CHECKED) == (e.Node.Checked))
                return;

            base.OnBeforeCheck(e);

        }

        /// <summary>
        /// A user toggle is written to persistence by folder path, and then every loaded node is
        /// redrawn from persistence, so any change that persistence makes to parents or children
        /// becomes visible.
        /// </summary>
        protected override void OnAfterCheck(TreeViewEventArgs e)
        {
            try
            {
                if (_skipCheckEvents) return;

                _skipCheckEvents = true;
                // The root is found by its localized text, and its Checked value is copied to each
                // child whose Tag is a Folder; a failing child is skipped.
                if (e.Node.Text == L._("Computer"))
                {
                    foreach (TreeNode node in e.Node.Nodes)
                    {
                        try
                        {
                            Folder folder = (Folder)node.Tag;
                            _statePersistance.setDirCheckState(folder.path, e.Node.Checked);
                        }
                        catch (Exception) { }
                    }
                }
                if (e.Node.Tag is Folder)
                {
                    Folder folder = (Folder)e.Node.Tag;
                    _statePersistance.setDirCheckState(folder.path, e.Node.Checked);
                }
                base.OnAfterCheck(e);

                refreshAllNodes();
                _statePersistance.printDebugData();

                _skipCheckEvents = false;
            }
            catch (Exception) { }

        }

        /// <summary>
        /// Reloads every loaded node's state, then folds the root's Folder children into one state:
        /// the first child sets it, and any later child that differs from a CHECKED or UNCHECKED
        /// start makes it INTERMEDIATE. Example: CHECKED, CHECKED, UNCHECKED gives INTERMEDIATE at
        /// the third child; with no Folder children the result stays UNCHECKED. assignState gives
        /// the root the empty glyph whatever state is passed.
        /// </summary>
        public void refreshAllNodes()
        {
            if (this.Nodes.Count <= 0) return;
            refreshNodeStates(this.Nodes[0]);
            Models.CheckState state = Models.CheckState.UNCHECKED;
            Boolean flagFirst = false;
            foreach (TreeNode node in this.Nodes[0].Nodes)
            {
                if (node.Tag is Folder)
                {
                    Folder folder = (Folder)node.Tag;
                    Models.CheckState childState = _statePersistance.getDirCheckState(folder.path);
                    if (!flagFirst)
                    {
                        state = childState;
                        flagFirst = true;
                    }
                    if ((state == Models.CheckState.CHECKED && childState != Models.CheckState.CHECKED) ||
                        (state == Models.CheckState.UNCHECKED && childState != Models.CheckState.UNCHECKED))
                    {
                        state = Models.CheckState.INTERMEDIATE;
                        break;
                    }
                }
            }
            assignState(this.Nodes[0], (int)state);
        }

        /// <summary>
        /// Depth-first over Folder-tagged nodes; only nodes already created by an expand are
        /// visited, and non-Folder nodes are skipped together with their subtrees.
        /// </summary>
        private void refreshNodeStates(TreeNode treeNode)
        {
            foreach (TreeNode node in treeNode.Nodes)
            {
                if (node.Tag is Folder)
                {
                    Folder folder = (Folder)node.Tag;
                    _statePersistance.getDirCheckState(folder.path);
                    assignState(node, (int)_statePersistance.getDirCheckState(folder.path));
                    refreshNodeStates(node);
                }
            }

        }

        /// <summary>
        /// The root always gets the empty glyph and keeps its Checked value. For any other node
        /// only CHECKED sets Checked true, so a part-ticked node stays unchecked beneath its
        /// overlay.
        /// </summary>
        private void assignState(TreeNode tn, int state)
        {
            _skipCheckEvents = true;
            try
            {
                if (tn.Equals(this.Nodes[0]))
                {
                    tn.StateImageIndex = 3;
                    _skipCheckEvents = false;
                    return;
                }
            }
            catch (Exception) { }

            try
            {
                bool isChecked = (state == (int)Models.CheckState.CHECKED);
                bool repaint = !(tn.StateImageIndex == state);
                if (repaint)
                    tn.StateImageIndex = state;
                // Example: going from UNCHECKED to INTERMEDIATE leaves Checked false, so only the
                // image changed and just its check square is invalidated; a change of Checked
                // makes the control repaint the node itself.
                if (tn.Checked != isChecked)
                    tn.Checked = isChecked;
                else if (repaint)
                    this.Invalidate(GetCheckRect(tn));
            }
            catch (Exception) { }
            finally
            {
                _skipCheckEvents = false;
            }
        }

        /// <summary>
        /// A 16x16 square left of the node's bounds, 35 px back when node icons are shown and 16 px
        /// without them; a node at X=60 gives a box at X=25.
        /// </summary>
        private Rectangle GetCheckRect(TreeNode tn)
        {
            Rectangle bounds = tn.Bounds;
            Point locat = bounds.Location;
            locat.X -= (this.ImageList == null ? 16 : 35);
            return new Rectangle(locat.X, locat.Y, 16, 16);
        }


        /// <summary>
        /// Queues part-ticked nodes for the WM_PAINT overlay and leaves the node's own drawing to
        /// the default.
        /// </summary>
        protected override void OnDrawNode(DrawTreeNodeEventArgs e)
        {
            if (e.Node.StateImageIndex == (int)Models.CheckState.INTERMEDIATE)
            {
                _intermediateNodes.Add(e.Node);
            }
            e.DrawDefault = true;
            base.OnDrawNode(e);
        }

        /// <summary>
        /// A left double click on a tick glyph is swallowed, so it does nothing. A right button
        /// press selects the node under the cursor, so the context menus act on it. After WM_PAINT,
        /// the part-ticked glyph is drawn over the queued nodes.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            try
            {
                if (m.Msg == 0x0203)
                {
                    try
                    {
                        // WM_LBUTTONDBLCLK; LParam packs client x in the low word and y in the
                        // high word, which Point(int) unpacks.
                        TreeViewHitTestInfo hitTestInfo = this.HitTest(new Point((int)m.LParam));
                        if (hitTestInfo != null && hitTestInfo.Location == TreeViewHitTestLocations.StateImage)
                        {

                            m.Result = IntPtr.Zero;
                            return;
                        }
                    }
                    catch (Exception) { }
                }
                else if (m.Msg == 0x0204)
                {
                    try
                    {
                        // WM_RBUTTONDOWN; the remove menu handler reads SelectedNode, so
                        // SelectedNode must point at the clicked node.
                        TreeViewHitTestInfo hitTestInfo = this.HitTest(new Point((int)m.LParam));
                        if (hitTestInfo != null)
                        {
                            SelectedNode = hitTestInfo.Node;
                        }
                    }
                    catch (Exception) { }
                }
                base.WndProc(ref m);
                // WM_PAINT, handled after base so the native paint does not cover the overlay; the
                // queue is emptied each time so it doesn't grow across paints.
                if (m.Msg == 0xF)
                {
                    try
                    {
                        Graphics g = this.CreateGraphics();
                        // The Normal draw mode (Mono draws no check boxes when owner-drawn) raises
                        // no OnDrawNode, so the visible part-ticked nodes are queued here.
                        for (TreeNode node = TopNode; node != null && node.Bounds.Top < ClientSize.Height; node = node.NextVisibleNode)
                            if (node.StateImageIndex == (int)Models.CheckState.INTERMEDIATE) _intermediateNodes.Add(node);
                        foreach (TreeNode node in _intermediateNodes)
                        {
                            g.DrawImage(_intermediateImage, GetCheckRect(node).Location);
                        }
                        _intermediateNodes.Clear();
                        g.Dispose();
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        #region Network Drives Dealing

        private void populateNetworkDrivesAsync()
        {
            try
            {
                new Thread(new ThreadStart(populateNetworkDrives)) { IsBackground = true, Name = "populateNetworkDrivesThread" }.Start();
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Runs on its own thread after the local tree is in place; if refreshing impersonation
        /// throws, no shares load and the root gets no add-network menu.
        /// </summary>
        private void populateNetworkDrives()
        {
            try
            {
                this.Invoke(new MethodInvoker(delegate()
                {
                    label1.Text = L._("Loading network shares...");
                }));
                CyteRix.NetworkAccess.IE.refreshImperonations();
            }
            catch
            {
                return;
            }
            try
            {
                foreach (CyteRix.Models.NetworkShareCredential networkCred in Settings.networkShareACL)
                {
                    addNetworkPathToTreeView(networkCred);
                }
            }
            catch (Exception) { }
            try
            {
                this.Invoke(new MethodInvoker(delegate()
                {
                    // The add-network menu is attached to the root only after the shares have
                    // loaded.
                    this.Nodes[0].ContextMenuStrip = this.addNetworkNodeContectMenu;
                }));
            }
            catch (Exception) { }
            finishProgress();
        }

        /// <summary>
        /// Called both from the share thread and from the UI thread after the add dialog. The node
        /// and its first level are built off the control, any existing node with the same path text
        /// is removed, and a clone is then added under the root on the UI thread; any exception
        /// drops the node silently.
        /// </summary>
        private void addNetworkPathToTreeView(CyteRix.Models.NetworkShareCredential networkCred)
        {
            try
            {
                Folder networkFolder = new Folder(networkCred.sharePath);
                networkFolder.populate();
                TreeNode netTN = new TreeNode(networkFolder.path);
                netTN.ImageKey = "network_drive";
                netTN.SelectedImageKey = "network_drive";
                netTN.Tag = networkFolder;
                // Share nodes carry the remove menu; the right-click selection in WndProc decides
                // which node it acts on.
                netTN.ContextMenuStrip = removeNetworkNodeContextMenu;
                networkFolder.genreteTreeView(netTN);
                this.assignState(netTN, (int)this._statePersistance.getDirCheckState(networkFolder.path));

                removeNetworkNodes(networkFolder.path);

                this.Invoke(new MethodInvoker(delegate()
                {
                    this.Nodes[0].Nodes.Add((TreeNode)netTN.Clone());
                }));
            }
            catch(Exception){}
        }

        /// <summary>
        /// Blocks in a modal dialog. On OK the credential joins the share list, the list is saved
        /// to settings protected with the computer identity, and the share is shown in the tree.
        /// The optional arguments prefill the dialog, as autoCheckRedirectedFolders does with a
        /// path.
        /// </summary>
        public void showAddNetworkPathDialog(String sharePath = "",String username="",String domain="")
        {
            using (CyteRix.NetworkAccess.AddSharePathDialog sharePathDialog = new CyteRix.NetworkAccess.AddSharePathDialog(sharePath,username,domain))
            {
                sharePathDialog.ShowDialog();
                if (sharePathDialog.DialogResult == DialogResult.OK)
                {
                    CyteRix.Models.NetworkShareCredential networkShareCredential = sharePathDialog.NetworkShareCredential;
                    Settings.networkShareACL.Add(networkShareCredential);

                    //Sync the network shares to the settings too.
                    Settings.SetValue(Settings.SettingKey.NAL, Settings.networkShareACL.protect(Settings.cachedSettings.ComputerIdentity));
                    //refresh the impersonation data.
                    CyteRix.NetworkAccess.IE.refreshImperonations();
                    //Remove older entries if any.
                    removeNetworkNodes(networkShareCredential.sharePath);
                    //Add it to tree node
                    addNetworkPathToTreeView(networkShareCredential);
                }
            }
        }

        /// <summary>
        /// With an empty argument, every UNC node (text starting with two backslashes) under the
        /// root matches; otherwise a node matches only when its text equals the path, ignoring
        /// case. Each match is removed from the share list by its text and from the tree on the UI
        /// thread, and the list is saved back to settings even when nothing matched.
        /// </summary>
        private void removeNetworkNodes(string networkPathToRemove="")
        {
            List<int> removeIndexes = new List<int>();
            for (int i = 0; i < this.Nodes[0].Nodes.Count; i++)
            {
                String nText = "";
                try
                {
                    this.Invoke(new MethodInvoker(delegate()
                    {
                        nText = this.Nodes[0].Nodes[i].Text;
                    }));
                }
                catch (Exception) { }
                if (this.Nodes[0].Nodes[i].Text.StartsWith(@"\\"))
                {
                    if (String.IsNullOrEmpty(networkPathToRemove))
                    {
                        removeIndexes.Add(i);
                    }
                    else
                    {
                        if (this.Nodes[0].Nodes[i].Text.ToLower() == networkPathToRemove.ToLower())
                        {
                            removeIndexes.Add(i);
                        }
                    }
                }
            }
            foreach (int removeIndex in removeIndexes)
            {
                try
                {
                    Settings.networkShareACL.Remove(this.Nodes[0].Nodes[removeIndex].Text);
                    this.Invoke(new MethodInvoker(delegate()
                    {
                        this.Nodes[0].Nodes[removeIndex].Remove();
                    }));
                }
                catch (Exception) { }
            }
            Settings.SetValue(Settings.SettingKey.NAL, Settings.networkShareACL.protect(Settings.cachedSettings.ComputerIdentity));
        }

        /// <summary>
        /// Runs on the UI thread from populate. Of Desktop, Documents, Music and Pictures, each
        /// folder redirected to a server whose parent folder the share list does not already cover
        /// is offered, and on Yes the add dialog opens once for each distinct parent. Example:
        /// Desktop and Documents redirected into the same parent give one dialog.
        /// </summary>
        private void autoCheckRedirectedFolders()
        {
            if (CyteRix.GlobalSettings.Settings.cachedSettings.SuppressShowAutoDetectedRedirectPrompt) return;

            Dictionary<String, string> userRedirectedPath = new Dictionary<String, string>();
            userRedirectedPath[L._("Desktop")] = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            userRedirectedPath[L._("MyDocuments")] = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            userRedirectedPath[L._("MyMusic")] = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            userRedirectedPath[L._("MyPictures")] = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

            //Just get the parent directory
            Dictionary<String, String> hardPaths = new Dictionary<string, string>();
            foreach (String redirectedItemName in userRedirectedPath.Keys)
            {
                String redirectedPath = userRedirectedPath[redirectedItemName];
                if (SystemInfo.folderIsRedirectedToServer(redirectedPath))
                {
                    if (!Settings.networkShareACL.ContainsOrSubContains(CyteRix.NetworkAccess.ImpersonatedExecution.IEFunc.getParentDirectory(redirectedPath).FullName))
                    {
                        hardPaths.Add(redirectedItemName, CyteRix.NetworkAccess.ImpersonatedExecution.IEFunc.getParentDirectory(redirectedPath).FullName);
                    }
                }
            }

            //If any redirected folder
            if (hardPaths.Count > 0 && !CyteRix.GlobalSettings.Settings.cachedSettings.SuppressShowAutoDetectedRedirectPrompt)
            {
                using (CyteRix.NetworkAccess.FoundRedirectedFolderDialog foundRedFoldDialog = new CyteRix.NetworkAccess.FoundRedirectedFolderDialog(hardPaths))
                {
                    if (foundRedFoldDialog.ShowDialog() == DialogResult.Yes)
                    {
                        List<String> paths = new List<String>();

                        foreach (String path in hardPaths.Values)
                        {
                            if (!paths.Contains(path))
                                paths.Add(path);
                        }

                        foreach (String path in paths)
                        {
                            showAddNetworkPathDialog(path);
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Only reachable from the root's menu, which is attached after the shares load.
        /// </summary>
        private void addNetworkPathToolStripPathMenuItem_Click(object sender, EventArgs e)
        {

            if (allowNetworkPaths)
            {
                showAddNetworkPathDialog();
            }
        }

        /// <summary>
        /// Acts on the node selected by the last right click; non-UNC nodes are ignored, and an
        /// exception from a missing selection is swallowed.
        /// </summary>
        private void removeNetworkPathToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (allowNetworkPaths)
            {
                try
                {
                    if (this.SelectedNode.Text.StartsWith(@"\\"))
                    {
                        TreeNode treeNode = this.SelectedNode;
                        String nodePath = treeNode.Text;
                        removeNetworkNodes(nodePath);
                    }
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// The control owns the persistence object and disposes it here, so callers must not use it
        /// after the control is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _statePersistance.Dispose();
        }
    }
}
