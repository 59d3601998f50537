using System;
using System.Collections.Generic;

namespace RalraRex.RemoteData.FileManagement
{
    /// <summary>
    /// The rules FileFilter applies: upper-case keys, extensions without their dot.
    /// </summary>
    public interface IFilterConfiguration
    {
        long MaxFileSize { get; set; }
        event EventHandler FilterConfigUpdated;
        Dictionary<String, bool> invalidFileExtensions { get; }
        Dictionary<String, bool> invalidFilePrefixes { get; }
        Dictionary<String, bool> disallowedFolders { get; }
        Dictionary<String, String> invalidFileHashes { get; }
    }
}
