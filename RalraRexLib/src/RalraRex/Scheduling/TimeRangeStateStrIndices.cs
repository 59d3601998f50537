namespace RalraRex.Scheduling
{
    /// <summary>
    /// The positions of the parts of a "start|end|flag" time range string.
    /// </summary>
    public enum TimeRangeStateStrIndices
    {
        startTime = 0,
        endTime = 1,
        enabled = 2
    }
}
