/*
 * Holds one resource's metadata (id, name, size, parent, checksum and modification time) as a row
 * of the down table, named after the class. StackBase reflects over these public fields for Save
 * and Load, and failed_down reuses them in a table of its own. Load finds the row by resourceId
 * alone.
 */
using RalraRex;
using RalraRex.Utilities;
using CyteRix.DatabaseV2;
using System.Data.SQLite;
using System.Reflection;
using EvveLio.Request.RequestObjects;
using RalraRex.Sync;

namespace RalraRex.DatabaseV2
{
    public class down : StackBase
    {
        public string resourceId;
        public string name = "";
        public long size = 0;
        public string parentResourceId;
        public string checksum = "";
        public double mtime = 0;

        static TypeInfo _typeInfo;

        public down()
            : base()
        {
            SB_Where = "resourceId = @resourceId";
        }

        public void Populate(string resourceId, long size, string parentResourceId, string name, string checksum, double mtime)
        {
            this.resourceId = resourceId;
            this.size = size;
            this.parentResourceId = parentResourceId;
            this.name = name;
            this.checksum = checksum;
            this.mtime = mtime;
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
