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
using CyteRix.Models.FileBrowser;
using RalraRex.RemoteData.FileManagement;

namespace RalraRex.Controls
{
    /// <summary>
    /// This implementation is better aimed at high performance state
    /// lookups where the provider has no database-backed storage mechanism.
    /// High performance state lookups will use memory to store the states
    /// for each file/dir
    /// </summary>
    public class FileListView : FlickerFreeListView
    {
        private ImageList _iconImageList;
        private ColumnHeader _nameColumnHeader;
        private ColumnHeader _sizeColumnHeader;
        private ColumnHeader _typeColumnHeader;
        private ColumnHeader _dateModifiedColumnHeader;
        private List<FileListViewItem> _listViewItemCollection;
        private FileBrowserStatePersistence _statePersistance;
        private FileListViewColumnSorter _listViewSorter;
        private IFilterConfiguration _fileFilterConfig;

        /// <summary>
        /// Each assignment subscribes to FilterConfigUpdated, so any later filter change rebuilds
        /// the list.
        /// </summary>
        public IFilterConfiguration fileFilterConfig
        {
            get { return _fileFilterConfig; }
            set
            {
                _fileFilterConfig = value;
                if (_fileFilterConfig != null)
                {
                    _fileFilterConfig.FilterConfigUpdated += new EventHandler(_fileFilterConfig_FilterConfigUpdated);
                }
            }
        }

        void _fileFilterConfig_FilterConfigUpdated(object sender, EventArgs e)
        {
            MethodInvoker aggregateUpdater = null;
            // When raised from another thread, the handler re-runs itself on the UI thread through
            // Invoke and returns. Any exception from Invoke, including one thrown by refreshList
            // there, is ignored and that update is dropped.
            if (this.InvokeRequired)
            {
                try
                {
                    if (aggregateUpdater == null)
                    {
                        aggregateUpdater = new MethodInvoker(
                            () =>
                            {
                                _fileFilterConfig_FilterConfigUpdated(sender, e);
                            });
                    }
                    this.Invoke(aggregateUpdater);

                }
                catch(Exception)
                {
                }
                return;
            }
            // On the UI thread the rebuild happens directly.
            refreshList();
        }

        public FileBrowserStatePersistence statePersistance
        {
            get { return _statePersistance; }
            set { _statePersistance = value;}
        }
        public List<FileListViewItem> listViewItemCollection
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

        public FileListView()
            : base()
        {
            init();
        }
        /// <summary>
        /// Streamlined function for adding more items to the list more
        /// efficiently
        /// </summary>
        /// <param name="fileListViewItems"></param>
        public void AddRange(IEnumerable<FileListViewItem> fileListViewItems)
        {
            // Each item goes through Add on its own, including its null check and icon lookup.
            foreach (FileListViewItem fileListViewItem in fileListViewItems)
                Add(fileListViewItem);
        }

        /// <summary>
        /// Add an item to the watched file list, making sure any thumbnail items
        /// are displayed properly
        /// </summary>
        public void Add(FileListViewItem fileListViewItem)
        {
            // Null items are ignored.
            if (fileListViewItem == null)
                return;

            this.Enabled = false;
            string fileName = fileListViewItem.fileInfo.FullName;
            
            
            #region Thumbnail Code

            //Try to add the item as an image
            string imageFile = fileName;
            ///For icons that do dynamic thumbnailing, we must
            ///store all of the icons under their own key, instead of by extension
            string extension = fileListViewItem.fileInfo.Extension;
            // Icon key: the extension for most files, so files of one type share an icon; the full
            // path for .exe, .ico and extensionless files.
            if (extension != ".exe" &&
                extension != ".ico" &&
                String.IsNullOrEmpty(extension) == false)
            {
                imageFile = fileListViewItem.fileInfo.Extension;
            }
            fileListViewItem.ImageKey = imageFile;
            
            //Add if icon does not exist
            if (this.SmallImageList.Images.ContainsKey(imageFile) == false)
            {
                // Each new key is filled once from IconFinder; exceptions from it are not caught
                // here.
                _iconImageList.Images.Add(imageFile, IconFinder.getDefaultFileIconImage(fileName, true));
            }
            #endregion
            //Retrieve file size property
            System.IO.FileAttributes fileAttributes = IEFunc.getFileAttributes(fileName);
            long fileSize = IEFunc.getFileSize(fileName);
            
            // State is keyed by full path. The item is only tracked here, not added to Items until
            // refreshList.
            fileListViewItem.Checked = _statePersistance.getFileCheckState(fileName);
            
            //Also keep track of the item in the fileListView's item collection
            _listViewItemCollection.Add(fileListViewItem);
            this.Enabled = true;
        }
        protected override void OnItemChecked(ItemCheckedEventArgs e)
        {
            if (_fireCheckEvents == false)
                return;

            //Allow the sender to call any check restrictions necessary
            //when checking and unchecking this item
            //This should persist all check states
            if (e.Item is FileListViewItem)
            {
                // If any restriction refuses the file, the mark is forced off with events
                // suppressed and the store records the file unticked; ItemChecked subscribers do
                // not see the change. This also applies when unchecking, where the item already
                // reads unchecked.
                FileListViewItem item = e.Item as FileListViewItem;
                //Also make sure the parent node is not in any kind
                //of state that prevents this form a check state
                foreach (IFileBrowserCheckRestriction restriction in _statePersistance.CheckRestrictions)
                {
                    if (restriction.isFileCheckAllowed(item.fileInfo.FullName) == false)
                    {
                        _fireCheckEvents = false;
                        e.Item.Checked = false;
                        _fireCheckEvents = true;
                        _statePersistance.setFileCheckState(item.fileInfo.FullName, false);
                        return;
                    }
                }

                // Only reached when every restriction allows the file.
                _statePersistance.setFileCheckState(item.fileInfo.FullName, e.Item.Checked);
                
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
            // Check marks are not re-read from the store here; items keep the values from Add or
            // later clicks. The flag keeps re-adding from persisting them.
            this._fireCheckEvents = false;
            this.Items.Clear();
            Application.DoEvents();
            // The cast holds because FileListViewItem derives from ListViewItem and reference-type
            // arrays are covariant.
            this.Items.AddRange((ListViewItem[])_listViewItemCollection.ToArray());
            this._fireCheckEvents = true;
        }
        protected override void WndProc(ref Message m)
        {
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
        /// Columns, icon list and sorter are built in code. The icon list starts empty and Add
        /// fills it by key.
        /// </summary>
        private void init()
        {
            _listViewItemCollection = new List<FileListViewItem>();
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
            // FileListView
            // 
            this.ResumeLayout(false);

        }

    }
}
