namespace RalraRex.Panels
{
    /// <summary>What the drag-and-drop panel shows: the drop prompt, or the progress of a drop.</summary>
    public enum Views
    {
        INITIAL, INITIAL_HOVER, DROPPED
    }
}
