using System;

namespace CyteRix.Models.FileBrowser
{
    /// <summary>
    /// A rule that may forbid ticking a file or folder in the backup selection.
    /// </summary>
    public interface IFileBrowserCheckRestriction : IDisposable
    {
        event EventHandler RestrictionSettingsChanged;
        bool isFileCheckAllowed(string filePath);
        bool isDirectoryAllowed(string dirPath);
    }
}
