/*
 * Gives the sync path a fixed filter. Extensions TMP, BAK and CONFLICT and names starting with ~
 * are rejected, and no folders are disallowed. MaxFileSize stays 0 unless set, which FileFilter
 * treats as no limit. FilterConfigUpdated is declared but never raised here.
 */
using System;
using System.Collections.Generic;
using CyteRix.GlobalSettings;
using System.Windows.Forms;

namespace RalraRex.RemoteData.FileManagement
{
    public class SyncFilterConfiguration : IFilterConfiguration
    {
        /// <summary>
        /// Static, but separate from the backup configuration's dictionaries, so the two filters
        /// share no entries.
        /// </summary>
        private static Dictionary<String, bool> _invalidFileExtensions = new Dictionary<string, bool>();
        private static Dictionary<String, bool> _invalidFilePrefixes = new Dictionary<string, bool>();
        private static Dictionary<String, String> _invalidFileHashes = new Dictionary<string, string>();

        public long MaxFileSize
        {
            get;
            set;
        }

        public event EventHandler FilterConfigUpdated;

        public Dictionary<string, bool> invalidFileExtensions
        {
            get { return _invalidFileExtensions; }
        }

        public Dictionary<string, bool> invalidFilePrefixes
        {
            get { return _invalidFilePrefixes; }
        }

        public Dictionary<string, bool> disallowedFolders
        {
            // Returns a new empty dictionary on each call, so folderIsAllowed finds no match here
            // and anything a caller adds is discarded.
            get { return new Dictionary<string, bool>(); }
        }

        public Dictionary<String, String> invalidFileHashes
        {
            get
            {
                return _invalidFileHashes;
            }
        }

        public SyncFilterConfiguration()
        {
            _invalidFileExtensions["TMP"] = true;
            _invalidFileExtensions["BAK"] = true;
            _invalidFileExtensions["CONFLICT"] = true;

            _invalidFilePrefixes["~"] = true;
        }
    }
}
