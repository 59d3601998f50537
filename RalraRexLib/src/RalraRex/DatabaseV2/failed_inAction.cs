using RalraRex;
using RalraRex.Utilities;
using CyteRix.DatabaseV2;
using System.Data.SQLite;
using EvveLio.Request.RequestObjects;
using RalraRex.Sync;

namespace RalraRex.DatabaseV2
{
    /// <summary>
    /// Has the same fields and Load key as inAction; it adds only its own type info.
    /// </summary>
    public class failed_inAction : inAction
    {
        public failed_inAction() : base()
      {
      }

        /// <summary>
        /// Its own info, so that its rows go to its own table and not to inAction's.
        /// </summary>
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
