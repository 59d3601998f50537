namespace RalraRex.Models
{
    /// <summary>
    /// The tick of a folder in the backup selection; INTERMEDIATE means partly selected.
    /// </summary>
    public enum CheckState
    {
        CHECKED, INTERMEDIATE, UNCHECKED
    }

    /// <summary>
    /// Whether the nearest selected or deselected ancestor of a path includes or excludes it.
    /// </summary>
    public enum NearestParentInclusionState
    {
        NONE, INCLUDED, EXCLUDED
    }
}
