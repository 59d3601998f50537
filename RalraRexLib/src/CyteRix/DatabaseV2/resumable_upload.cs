/*
 * Maps a row of the resumable_upload table, named after the class, to public fields that StackBase
 * saves and loads. Load finds one row by checksum and sighash together, so both must be set first.
 */
using RalraRex;
using CyteRix.DatabaseV2;
using System.Data.SQLite;

namespace CyteRix.DatabaseV2
{
    class resumable_upload : StackBase
    {
        public string filePath;
        public string checksum;
        public string sighash;
        public string url;
        public string bucket;
        public string uploadKey;
        public long urlExpires;

        static TypeInfo _typeInfo;

        public resumable_upload()
            : base()
        {
            SB_Where = "checksum = @checksum AND sighash = @sighash";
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
