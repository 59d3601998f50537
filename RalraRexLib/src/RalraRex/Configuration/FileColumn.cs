namespace RalraRex.Configuration
{
    /// <summary>The columns of the file lists, in their order.</summary>
    public enum FileColumn
    {
        Name, Size, Type, DateModified
    }
}
