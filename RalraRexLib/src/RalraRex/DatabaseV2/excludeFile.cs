/*
 * Holds one file path as a row of the excludeFile table, named after the class; Load finds the row
 * by id.
 */
using RalraRex;
using RalraRex.Utilities;
using CyteRix.DatabaseV2;
using System.Data.SQLite;

namespace RalraRex.DatabaseV2
{
    public class excludeFile : StackBase
    {
        public long id;
        public string filePath = "";

        static TypeInfo _typeInfo;

        public excludeFile()
            : base()
        {
            SB_Where = "id = @id";
        }

        /// <summary>
        /// Populate leaves id at 0, and Save writes id together with filePath.
        /// </summary>
        public void Populate(string filePath)
        {
            this.filePath = filePath;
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
