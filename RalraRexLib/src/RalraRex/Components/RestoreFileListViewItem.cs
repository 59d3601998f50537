/*
 * A list view row for a file in a restore listing, built from a FileDetail record. It shows the
 * name, size in kilobytes, extension and modified time, and keeps the record, full path and
 * extension for later use.
 */
using System;
using System.Windows.Forms;
using RalraRex.Utilities;
using EvveLio.Request.RequestObjects;

namespace RalraRex.Components
{
    public class RestoreFileListViewItem : ListViewItem
    {
        private FileDetail _rFile;
        public FileDetail rFile
        {
            get { return _rFile; }
            set { _rFile = value; }
        }

        private string _fullPath;
        public string fullPath
        {
            get { return _fullPath; }
            set { _fullPath = value; }
        }

        private string _extension;
        public string extension
        {
            get { return _extension; }
            set { _extension = value; }
        }

        public RestoreFileListViewItem(FileDetail rFile, string fullPath, bool Checked = false)
        {
            // A null record leaves an empty, unchecked row with no subitems and null fields.
            if (rFile == null) { return; }
            _rFile = rFile;
            _fullPath = fullPath;
            //set list view text for each row to the file name
            this.Text = rFile.filename;
            this.ImageKey = fullPath;
            // The extension runs from the last dot, dot included, so "report.tar.gz" gives ".gz".
            // With no dot, or only a leading one as in ".profile", idx is -1 or 0 and the whole
            // name is used.
            int idx = rFile.filename.LastIndexOf(".");
            string ext = rFile.filename;
            if (idx > 0)
            { ext = ext.Substring(idx, ext.Length - idx); }
            _extension = ext;
            string[] columns = new string[] { Converters.convertBytesToKiloBytes(rFile.size), ext, rFile.modified.ToString() };
            SubItems.AddRange(columns);
            this.Checked = Checked;
        }
    }
}
