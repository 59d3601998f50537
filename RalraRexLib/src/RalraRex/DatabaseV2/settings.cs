/*
 * Stores one setting as a key and value pair in the settings table, named after the class. Load
 * finds it by key, and Save writes it with INSERT OR REPLACE.
 */
using RalraRex;
using RalraRex.Utilities;
using CyteRix.DatabaseV2;
using System.Data.SQLite;

namespace RalraRex.DatabaseV2
{
    public class settings : StackBase
    {
        public string key = "";
        public string value = "";

        static TypeInfo _typeInfo;

        public settings()
            : base()
        {
            SB_Where = "key = @key";
        }

        public void Populate(string key, string value)
        {
            this.key = key;
            this.value = value;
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
