/*
 * Plain result row holding a resource id and its path, which defaults to empty.
 */
namespace RalraRex.DatabaseV2.ResultObjects
{
    public class iFolder
    {
        public string resourceId;
        public string path = "";
    }
}
