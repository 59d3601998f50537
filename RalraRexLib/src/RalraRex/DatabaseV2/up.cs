using RalraRex;
using RalraRex.Utilities;
using CyteRix.DatabaseV2;
using System.Data.SQLite;

namespace RalraRex.DatabaseV2
{
    /// <summary>
    /// A file waiting in the upload queue; several rows for one path are normal.
    /// </summary>
    public class up : StackBase
    {
        public long initiatedBy;
        public string resourceId = "";
        public long size = 0;
        public string filePath = "";

        static TypeInfo _typeInfo;

        public up()
            : base()
        {
            SB_Where = "filePath = @filePath";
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
