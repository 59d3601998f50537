namespace CyteRix.NetworkAccess
{
    /// <summary>
    /// A file system call run on the impersonating worker thread.
    /// </summary>
    public delegate object FSDelegate();
}
