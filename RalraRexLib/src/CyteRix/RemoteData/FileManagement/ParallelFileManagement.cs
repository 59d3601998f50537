/*
 * Declares an internal class with no members in this namespace.
 */
namespace CyteRix.RemoteData.FileManagement
{
    class ParallelFileManagement
    {
    }
}
