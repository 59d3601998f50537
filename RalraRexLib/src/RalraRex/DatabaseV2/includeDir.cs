/*
 * Holds one directory path as a row of the includeDir table, named after the class; Load finds the
 * row by id.
 */
using RalraRex;
using RalraRex.Utilities;
using CyteRix.DatabaseV2;
using System.Data.SQLite;

namespace RalraRex.DatabaseV2
{
    public class includeDir : StackBase
    {
        public long id;
        public string dirPath = "";

        static TypeInfo _typeInfo;

        public includeDir()
            : base()
        {
            SB_Where = "id = @id";
        }

        /// <summary>
        /// Populate leaves id at 0, and Save writes id together with dirPath.
        /// </summary>
        public void Populate(string dirPath)
        {
            this.dirPath = dirPath;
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
