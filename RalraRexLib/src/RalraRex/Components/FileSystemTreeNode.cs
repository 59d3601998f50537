/*
 * Folder models one directory in a folder-selection tree. populate lists its subdirectories
 * through IEFunc, drops any the user's backup filter rejects, and stores the rest as new Folders.
 * genreteTreeView then adds one TreeNode per stored subfolder under a given node, so populate must
 * run first or nothing is added. A child that has subdirectories of its own gets a placeholder
 * node, which makes it expandable before its contents are loaded.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using CyteRix.NetworkAccess.ImpersonatedExecution;
using RalraRex.RemoteData.FileManagement;

namespace RalraRex.Components
{
    class FileSystemTreeNode : TreeNode
    {
        public Folder folder { get; set; }

        public FileSystemTreeNode(String text, Folder folder)
            : base(text)
        {
            this.folder = folder;
        }
    }

    public class Folder
    {
        private string _path;
        public string path
        {
            get { return _path; }
            set { _path = value; }
        }


        private List<Folder> _subFolders;
        public List<Folder> subFolders
        {
            get { return _subFolders; }
            set { _subFolders = value; }
        }

        private List<String> _files;
        public List<string> files
        {
            get { return _files; }
            set { _files = value; }
        }

        private RalraRex.RemoteData.FileManagement.BackupFilterConfiguration _backupFilterConfig;


        public Folder(string path)
        {
            _path = path;
            _files = new List<string>();
            _subFolders = new List<Folder>();
            // LoadUserSettings runs once for every Folder created, including each child made by
            // populate.
            _backupFilterConfig = new RalraRex.RemoteData.FileManagement.BackupFilterConfiguration();
            _backupFilterConfig.LoadUserSettings();
        }

        /// <summary>
        /// Replaces the subfolder list rather than adding to it, so repeated calls don't duplicate
        /// entries. The new children stay unpopulated until populate is called on them.
        /// </summary>
        public void populate()
        {
            try
            {
                subFolders = new List<Folder>();
            }
            catch (Exception) { }


            string[] folders = new string[] { };

            try
            {
                // If listing fails, folders stays empty and the folder ends up with no children
                // instead of throwing.
                folders = IEFunc.getDirectories(path);
            }
            catch (Exception) { }


            foreach (string f in folders)
            {
                try
                {
                    // A failure in the filter or the constructor skips only that one directory.
                    if (!FileFilter.folderIsAllowed(f, _backupFilterConfig))
                    { continue; }
                    Folder folder = new Folder(f);
                    subFolders.Add(folder);
                }
                catch (Exception)
                { }
            }
        }

        public void genreteTreeView(TreeNode node)
        {
            foreach (Folder folder in subFolders)
            {
                // Takes the text after the last separator; for example, "C:\Users\Docs" gives
                // "Docs". Names starting with $ are left out of the tree but stay in subFolders.
                string folderName = folder.path.Substring(folder.path.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1, folder.path.Length - folder.path.LastIndexOf(System.IO.Path.DirectorySeparatorChar) - 1);
                if (folderName.StartsWith("$")) { continue; }

                TreeNode childnode = node.Nodes.Add(folderName);
                childnode.Tag = folder;
                childnode.ImageKey = childnode.SelectedImageKey = "folder";

                // The child copies the parent's Checked value only when the parent's
                // StateImageIndex is below 2; otherwise it stays unchecked.
                if (node.StateImageIndex < 2) childnode.Checked = node.Checked;
                try
                {
                    if (IEFunc.getDirectories(folder.path).Length > 0)
                    {
                        // This placeholder shows an expand glyph without listing the folder's
                        // contents; a failed listing adds no placeholder.
                        childnode.Nodes.Add("temp");
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
