using RalraRex;
using RalraRex.Utilities;
using CyteRix.DatabaseV2;
using System.Data.SQLite;
using EvveLio.Request.RequestObjects;
using RalraRex.Sync;

namespace RalraRex.DatabaseV2
{
    /// <summary>
    /// Has the same fields and Load key as inAction; it adds nothing of its own.
    /// </summary>
    public class failed_inAction : inAction
    {
        public failed_inAction() : base()
      {
      }
    }
}
