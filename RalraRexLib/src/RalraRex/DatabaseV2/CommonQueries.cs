/*
 * Reads the signature hash stored for one resource from the signature-cache database, opening and
 * disposing its own DataController for the single query.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;


namespace RalraRex.DatabaseV2
{
    internal class CommonQueries
    {
        public static string getSigHash(long resourceId)
        {
            DataController dataController = new DataController(Database.DBUtils.getSigCacheDBPath(), DB.sig_cache);
            String sql =
            "SELECT sighash FROM signature WHERE resourceId ='" + resourceId + "'";

            object result = dataController.GetOne(sql);
            // When no row matches, GetOne returns null, and the method then returns an empty
            // string instead of null.
            string sigHash = result != null ? result.ToString() : null;
            dataController.Dispose();

            if (sigHash != null)
            {
                return sigHash;
            }

            return "";
        }
    }
}
