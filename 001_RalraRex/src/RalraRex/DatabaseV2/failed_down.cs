using RalraRex;
using RalraRex.Utilities;
using CyteRix.DatabaseV2;
using System.Data.SQLite;
using EvveLio.Request.RequestObjects;
using RalraRex.Sync;

namespace RalraRex.DatabaseV2
{
    /// <summary>
    /// Has the same fields and Load key as down; it adds nothing.
    /// </summary>
    public class failed_down : down
    {
        public failed_down()
            : base()
      {
      }
    }
}
