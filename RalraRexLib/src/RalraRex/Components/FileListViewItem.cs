/*
 * A list view row for a local file, showing its name, size in kilobytes, extension and last-write
 * time, and greying its text when marked disabled.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using RalraRex.Utilities;

namespace RalraRex.Components
{
    public class FileListViewItem : ListViewItem
    {
        private FileInfo _fileInfo;
        public FileInfo fileInfo
        {
            get { return _fileInfo; }
            set { _fileInfo = value; }
        }

        private bool _enabled = false;
        public bool enabled {
            get { return _enabled; }
            set
            {
                this._enabled = value;
                // The flag only changes the text colour here.
                this.ForeColor = _enabled ? SystemColors.ControlText : SystemColors.GrayText;
            }
        }

        /// <summary>
        /// With this overload, a bool second argument binds to enabled, because overload resolution
        /// prefers it over the one that needs a default filled in.
        /// </summary>
        public FileListViewItem(FileInfo fileInfo, bool enabled)
            : this(fileInfo, false, enabled) { }

        public FileListViewItem(System.IO.FileInfo fileInfo, bool Checked=false, bool enabled=true)
        {
            _fileInfo = fileInfo;
            //set list view text for each row to fileInfo.Name
            this.Text = fileInfo.Name;
            this.ImageKey = fileInfo.FullName;
            try
            {
                string[] columns = new string[] { Converters.convertBytesToKiloBytes(fileInfo.Length), fileInfo.Extension, fileInfo.LastWriteTime.ToString() };
                SubItems.AddRange(columns);
            }
            catch (Exception)
            {
                // If reading the file's details fails, for example because it was deleted, the row
                // keeps no subitems and is left unchecked, with _enabled false and its colour
                // untouched.
                return;
            }
            this.Checked = Checked;
            this.enabled = enabled;
        }
    }
}
