/*
 * Enumerates six kinds of change to an item, with Unknown last.
 */
namespace RalraRex
{
    public enum ModifyType
    {
        Created,
        Modified,
        Renamed,
        Deleted,
        Moved,
        Unknown
    }
}
