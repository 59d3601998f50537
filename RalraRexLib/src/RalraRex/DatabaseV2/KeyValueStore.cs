/*
 * Stores one string pair per row in the KeyValueStore table, named after the class. Load finds the
 * row by Key, and Save writes both fields with INSERT OR REPLACE.
 */
using RalraRex;
using RalraRex.Utilities;
using CyteRix.DatabaseV2;
using System.Data.SQLite;

namespace RalraRex.DatabaseV2
{
    public class KeyValueStore : StackBase
    {
        public string Key = "";
        public string Value = "";
        public KeyValueStore()
            : base()
        {
            SB_Where = "Key = @Key";
        }

        public void Populate(string Key, string Value)
        {
            this.Key = Key;
            this.Value = Value;
        }

        static TypeInfo _typeInfo;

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
