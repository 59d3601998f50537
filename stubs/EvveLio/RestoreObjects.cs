// Stand-in for the vendor client library's listing objects of stored files and folders (outside
// code, not served): only the members that the restore views use.
using System;

namespace EvveLio.Request.RequestObjects
{
    /// <summary>A stored file as the server lists it.</summary>
    public class FileDetail
    {
        public string filename;
        public long size;
        public DateTime modified;
    }

    /// <summary>A stored folder as the server lists it; the restore tree tags its nodes with it.</summary>
    public class FolderDetail
    {
    }
}
