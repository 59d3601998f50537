/*
 * Keeps one journal row per resource in the file_journal table, named after the class. The row
 * holds its location, content hash, size and three timestamps, all read and written through
 * StackBase's reflection over these public fields. Load looks the row up by resourceId alone.
 */
using RalraRex;
using RalraRex.Utilities;
using CyteRix.DatabaseV2;
using System.Data.SQLite;

namespace RalraRex.DatabaseV2
{
    public class file_journal : StackBase
    {
        public string resourceId;
        public string path = "";
        public string fileName = "";
        public string hash = "";
        public long size = 0;
        public long mtime = 0;
        public long ctime = 0;
        public long servertime = 0;

        static TypeInfo _typeInfo;

        public file_journal()
            : base()
        {
            SB_Where = "resourceId = @resourceId";
        }

        /// <summary>
        /// servertime is taken as an int and widened into the long field.
        /// </summary>
        public void populate(string resourceId, string path,  string fileName,   string hash, long size, long mtime, long ctime, int servertime)
        {
            this.resourceId = resourceId;
            this.path = path;
            this.fileName = fileName;
            this.hash = hash;
            this.size = size;
            this.mtime = mtime;
            this.ctime = ctime;
            this.servertime = servertime;
        }

        protected override TypeInfo getTypeInfo()
        {
            if (_typeInfo == null)
            {
                _typeInfo = initTypeInfo();
            }
            return _typeInfo;
        }
    }
}
