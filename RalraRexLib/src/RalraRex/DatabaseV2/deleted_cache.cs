/*
 * Records a resource id with a server time in the deleted_cache table, named after the class.
 * StackBase saves every field, and Load finds the row by resourceId.
 */
using RalraRex;
using RalraRex.Utilities;
using CyteRix.DatabaseV2;
using System.Data.SQLite;

namespace RalraRex.DatabaseV2
{
    public class deleted_cache : StackBase
    {
        public string resourceId;
        public double servertime;

        static TypeInfo _typeInfo;

        public deleted_cache()
            : base()
        {
            SB_Where = "resourceId = @resourceId";
        }

        /// <summary>
        /// resourceId must be set, here or directly, before Load is called.
        /// </summary>
        public void populate(string resourceId, double servertime)
        {
            this.resourceId = resourceId;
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
