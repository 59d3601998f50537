using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Security;
using System.Security.Permissions;
using CyteRix.NetworkAccess.ImpersonatedExecution;
using RalraRex.Win32;
using CyteRix;
using GetText;
using RalraRex.Models;
using RalraRex.Components;
using BlackFox.Win32;
using CyteRix.Models;

namespace RalraRex.Controls
{
    /// <summary>
    /// This implementation is better aimed at high performance state
    /// lookups where the provider has no database-backed storage mechanism.
    /// High performance state lookups will use memory to store the states
    /// for each file/dir
    /// </summary>
    public class RestoreFileListView : FlickerFreeListView
    {
        private ImageList _iconImageList;
        private ColumnHeader _nameColumnHeader;
        private ColumnHeader _sizeColumnHeader;
        private ColumnHeader _typeColumnHeader;
        private ColumnHeader _dateModifiedColumnHeader;
        /// <summary>
        /// Holds every added item; Items only shows them after refreshList copies this list in.
        /// </summary>
        private List<RestoreFileListViewItem> _listViewItemCollection;
        private FileBrowserStatePersistence _statePersistance;
        private FileListViewColumnSorter _listViewSorter;

        /// <summary>
        /// Must be set before Add, refreshList or any user check; all check states are read from
        /// and written to it.
        /// </summary>
        public FileBrowserStatePersistence statePersistance
        {
            get { return _statePersistance; }
            set { _statePersistance = value;}
        }
        public List<RestoreFileListViewItem> listViewItemCollection
        {
            get
            {
                return _listViewItemCollection;
            }
        }
        /// <summary>
        /// Disable check events once necessary
        /// </summary>
        private bool _fireCheckEvents = true;

        public RestoreFileListView()
            : base()
        {
            init();
            
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, false);
        }

        

        /// <summary>
        /// Add an item to the watched file list, making sure any thumbnail items
        /// are displayed properly
        /// </summary>
        public void Add(RestoreFileListViewItem fileListViewItem)
        {
            this.Enabled = false;
            string fileName = fileListViewItem.fullPath;
            
            //Try to add the item as an image
            string imageFile = fileName;
            ///For icons that do dynamic thumbnailing, we must
            ///store all of the icons under their own key, instead of by extension
            string extension = fileListViewItem.extension;
            // Icon key: the extension for most files, so all ".pdf" files share one icon; the full
            // path for .exe, .ico and files with no extension, whose icons can differ per file.
            if (extension != ".exe" &&
                extension != ".ico" &&
                String.IsNullOrEmpty(extension) == false)
            {
                imageFile = fileListViewItem.extension;
            }
            fileListViewItem.ImageKey = imageFile;
            //Add if icon does not exist
            if (this.SmallImageList.Images.ContainsKey(imageFile) == false)
            {
                // SmallImageList is _iconImageList from init, so each key is extracted at most
                // once. If extraction fails the item uses the "none" icon added in init.
                try
                {
                    Icon extractedIcon = Icons.IconFromExtension(imageFile, Icons.SystemIconSize.Small);
                    _iconImageList.Images.Add(imageFile, extractedIcon);
                }
                catch (Exception)
                {
                    fileListViewItem.ImageKey = "none";
                }
            }
            // State is keyed by full path, not by icon key. The item is only tracked here, not
            // added to Items.
            fileListViewItem.Checked = _statePersistance.getFileCheckState(fileName);
            
            //Also keep track of the item in the fileListView's item collection
            _listViewItemCollection.Add(fileListViewItem);
            this.Enabled = true;
        }
        protected override void OnItemChecked(ItemCheckedEventArgs e)
        {
            // Off during refreshList, so rebuilding the list does not write its check marks back
            // to the store.
            if (_fireCheckEvents == false)
                return;

            //Allow the sender to call any check restrictions necessary
            //when checking and unchecking this item
            //This should persist all check states
            if (e.Item is RestoreFileListViewItem)
            {
                // Only RestoreFileListViewItem entries are persisted; other items still raise
                // ItemChecked.
                RestoreFileListViewItem item = e.Item as RestoreFileListViewItem;
                _statePersistance.setFileCheckState(item.fullPath, e.Item.Checked);
            }
            base.OnItemChecked(e);
            _statePersistance.printDebugData();
        }

        /// <summary>
        /// Remove all items from the watched file watch queue
        /// </summary>
        public void clearList()
        {
            _listViewItemCollection.Clear();
            this.Items.Clear();
        }
        /// <summary>
        /// When newly added items appear in the remote root folder, update their state on the interface.
        /// 
        /// Only when a parent match occurs for that node.
        /// </summary>
        public void refreshList()
        {   
            // Keeps check events raised while clearing and re-adding rows out of the store.
            this._fireCheckEvents = false;
            this.Items.Clear();
            // Pending messages, including the repaint of the now empty list, run here before the
            // items are re-added.
            Application.DoEvents();
            // The array holds the same item objects, so the check states set below are what gets
            // added.
            RestoreFileListViewItem[] collection = _listViewItemCollection.ToArray<RestoreFileListViewItem>();
            foreach (RestoreFileListViewItem item in _listViewItemCollection)
            { 
                item.Checked =_statePersistance.getFileCheckState(item.fullPath);
            }

            this.Items.AddRange(collection);
            this._fireCheckEvents = true;
        }
        protected override void WndProc(ref Message m)
        {
            // WM_PAINT is routed through handlePaint so subclasses can wrap painting; other
            // messages go straight to the base.
            switch (m.Msg)
            {
                case 0x0F: // WM_PAINT
                    {
                        handlePaint(ref m);
                    }
                    return;
            }
            base.WndProc(ref m);
        }
        protected virtual void handlePaint(ref Message m)
        {
            using (Graphics g = this.CreateGraphics())
                base.WndProc(ref m);
        }
        protected override void OnColumnClick(ColumnClickEventArgs e)
        {
            // Clicking the sorted column flips its direction; a new column starts ascending. Sort
            // applies this through the ListViewItemSorter set in init.
            base.OnColumnClick(e);
            // Determine if clicked column is already the column that is 
            // being sorted.
            if (e.Column == _listViewSorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (_listViewSorter.Order == SortOrder.Ascending)
                {
                    _listViewSorter.Order = SortOrder.Descending;
                }
                else
                {
                    _listViewSorter.Order = SortOrder.Ascending;
                }
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                _listViewSorter.SortColumn = e.Column;
                _listViewSorter.Order = SortOrder.Ascending;
            }

            // Perform the sort with these new sort options.
            this.Sort();
        }

        /// <summary>
        /// Columns, icon list and sorter are built in code. The "none" icon is the fallback key Add
        /// uses when icon extraction fails.
        /// </summary>
        private void init()
        {
            _listViewItemCollection = new List<RestoreFileListViewItem>();
            _iconImageList = new ImageList();
            _nameColumnHeader = new ColumnHeader();
            _nameColumnHeader.Text = L._("Name");
            _nameColumnHeader.Width = 253;
            _sizeColumnHeader = new ColumnHeader();
            _sizeColumnHeader.Text =  L._("Size");
            _sizeColumnHeader.Width = 77;
            _typeColumnHeader = new ColumnHeader();
            _typeColumnHeader.Text = L._("Type");
            _typeColumnHeader.Width = 72;
            _dateModifiedColumnHeader = new ColumnHeader();
            _dateModifiedColumnHeader.Text = L._("Date Modified");
            _dateModifiedColumnHeader.Width = 166;
            _iconImageList.ImageSize = new Size(16,16);
            _iconImageList.ColorDepth = ColorDepth.Depth32Bit;
            _iconImageList.Images.Add("none", CyteRix.Properties.Resources.fileicon);
            this.SmallImageList = _iconImageList;
            this.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.BorderStyle = BorderStyle.FixedSingle;
            this.CheckBoxes = true;
            this.Columns.AddRange(new ColumnHeader[] { _nameColumnHeader, _sizeColumnHeader, _typeColumnHeader, _dateModifiedColumnHeader });
            this.FullRowSelect = true;
            this.LabelWrap = false;
            this.Location = new Point(0, 0);
            this.Margin = new Padding(0, 3, 3, 3);
            this.MultiSelect = false;
            this.Name = "fileList";
            this.ShowGroups = false;
            this.TabIndex = 0;
            this.UseCompatibleStateImageBehavior = false;
            this.View = View.Details;
            _listViewSorter = new FileListViewColumnSorter();
            this.ListViewItemSorter = _listViewSorter;
        }




        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // RestoreFileListView
            // 
            
            this.ResumeLayout(false);

        }

    }
}
