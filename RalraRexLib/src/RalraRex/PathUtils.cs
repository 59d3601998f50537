using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using RalraRex.DatabaseV2;

namespace RalraRex
{
    /// <summary>
    /// The nearest folder of a path that file_journal knows, and the folders below it that lead
    /// to the path, from the top down.
    /// </summary>
    public class NearestParentResult
    {
        public string nearestParentPath;
        public string nearestParentResourceId;
        public string[] nearestParentChildFolders;
    }

    /// <summary>
    /// Converts between local paths and the server's paths of one device's backup, which are
    /// "{source:deviceId}\" followed by the local path with backslashes ("/home/a.txt" gives
    /// "{source:7}\home\a.txt", "C:\a.txt" gives "{source:7}\C:\a.txt").
    /// </summary>
    public class PathUtils
    {
        private string _root;

        public PathUtils(string deviceId)
        {
            _root = "{source:" + deviceId + "}";
        }

        public string convertToRemotePath(string fsPath)
        {
            return _root + "\\" + (Path.DirectorySeparatorChar == '\\' ? fsPath : fsPath.TrimStart('/').Replace('/', '\\'));
        }

        /// <summary>A path of another device or data set is returned as it is.</summary>
        public string convertToFileSystemPath(string remotePath)
        {
            if (!remotePath.StartsWith(_root + "\\"))
            {
                return remotePath;
            }
            string local = remotePath.Substring(_root.Length + 1);
            return Path.DirectorySeparatorChar == '\\' ? local : "/" + local.Replace('\\', '/');
        }

        /// <summary>The parent of a remote path, with a trailing backslash.</summary>
        public string getParentPath(string remotePath)
        {
            return remotePath.Substring(0, remotePath.TrimEnd('\\').LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// Walks up from the file's folder (or the folder itself) to the first folder that
        /// file_journal holds; the device's root when it holds none.
        /// </summary>
        public NearestParentResult nearestKnownFolder(string localPath, bool isFolder)
        {
            string remote = convertToRemotePath(localPath).TrimEnd('\\');
            string folder = isFolder ? remote : getParentPath(remote).TrimEnd('\\');
            List<string> children = new List<string>();
            using (DataController dc = StandardQueries.getControllerFromType(DB.file_cache))
            using (SQLiteCommand command = dc.GetEmptyCommand())
            {
                command.CommandText = "SELECT resourceId FROM file_journal WHERE path = @path AND fileName = @name AND hash = '' LIMIT 1";
                while (folder.Length > _root.Length)
                {
                    int cut = folder.LastIndexOf('\\');
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@path", folder.Substring(0, cut + 1));
                    command.Parameters.AddWithValue("@name", folder.Substring(cut + 1));
                    object resourceId = command.ExecuteScalar();
                    if (resourceId != null && resourceId != DBNull.Value)
                    {
                        return new NearestParentResult { nearestParentPath = folder, nearestParentResourceId = resourceId.ToString(), nearestParentChildFolders = children.ToArray() };
                    }
                    children.Insert(0, folder.Substring(cut + 1));
                    folder = folder.Substring(0, cut);
                }
            }
            return new NearestParentResult { nearestParentPath = _root, nearestParentResourceId = "", nearestParentChildFolders = children.ToArray() };
        }
    }
}
