using System;

namespace RalraRex.Push
{
    /// <summary>
    /// The push_type of a push message; the names are the strings the server sends. A listener
    /// takes a set of them.
    /// </summary>
    [Flags]
    public enum PushType
    {
        sync_notify = 1,
        open_folder = 2,
        log_request = 4,
        run_repair_request = 8,
        initiate_backup = 16,
        external_drives = 32,
        upgraded = 64,
        All = sync_notify | open_folder | log_request | run_repair_request | initiate_backup | external_drives | upgraded
    }
}
