/*
 * Holds compile-time integer limits for mass uploads as internal constants, with a separate trial
 * set and a trial backup file allowance; nothing here reads or changes them.
 */
using GetText;
using System.Windows.Forms;
using System.Security.Permissions;
using CyteRix.GlobalSettings;
using System.Data.SQLite;
using EvveLio.Request.RequestObjects;

namespace CyteRix.RemoteData.Backup
{
    /// <summary>
    /// Simple class that holds configuration constants for the upload processor.
    /// </summary>
    /// 
    internal class UploadProcessorConf
    {
        /// <summary>
        /// 512 * 1024 evaluates to 524288 at compile time; each trial limit below has the same
        /// value as its non-trial counterpart.
        /// </summary>
        internal const int MAX_MASS_UPLOAD_FILE_SIZE = 512 * 1024;
        internal const int MAX_MASS_UPLOAD_QUEUE_SIZE = 512 * 1024;
        internal const int MAX_MASS_UPLOAD_QUEUE_ITEMS = 10;
        internal const int MAX_MASS_UPLOAD_FILE_SIZE_TRIAL = 512 * 1024;
        internal const int MAX_MASS_UPLOAD_QUEUE_SIZE_TRIAL = 512 * 1024;
        internal const int MAX_MASS_UPLOAD_QUEUE_ITEMS_TRIAL = 10;
        internal const int TRIAL_BACKUP_FILE_ALLOWANCE = 30;
    }
}
