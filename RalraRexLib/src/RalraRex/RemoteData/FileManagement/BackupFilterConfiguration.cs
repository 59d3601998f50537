/*
 * Supplies the backup-side rules that FileFilter reads through IFilterConfiguration: disallowed
 * system folders, rejected name prefixes, user-excluded extensions and a maximum file size. The
 * constructor fills only the folder and prefix sets. LoadUserSettings must run before the
 * extension set and MaxFileSize reflect the user's settings. Its settings event handlers then keep
 * the video extensions and the size limit in step with later changes. All the sets are static, so
 * every instance reads and edits the same data.
 */
using System;
using System.Collections.Generic;
using CyteRix.GlobalSettings;
using System.Windows.Forms;

namespace RalraRex.RemoteData.FileManagement
{
    public class BackupFilterConfiguration : IFilterConfiguration
    {
        /// <summary>
        /// Keys are stored upper-case because FileFilter upper-cases paths and extensions before
        /// looking them up; the bool values are only ever set to true, so these act as sets.
        /// </summary>
        private static Dictionary<String, bool> _invalidExtensions = new Dictionary<string, bool>();
        private static Dictionary<String, bool> _disallowedFolders = new Dictionary<string, bool>();
        private static Dictionary<String, bool> _invalidPrefixes = new Dictionary<string, bool>();
        private static Dictionary<String, String> _invalidFileHashes = new Dictionary<string, string>();

        /// <summary>
        /// A value of 0 or less turns off the size check in FileFilter.fileIsAllowed, as does a
        /// fileSize of 0 or less.
        /// </summary>
        public long MaxFileSize
        {
            get;
            set;
        }

        /// <summary>
        /// Raised only from the AutoVideo handler; a change to the size limit updates MaxFileSize
        /// without raising it.
        /// </summary>
        public event EventHandler FilterConfigUpdated;
        
        public Dictionary<String, bool> invalidFileExtensions
        {
            get
            {
                return _invalidExtensions;
            }
        }

        public Dictionary<String, bool> invalidFilePrefixes
        {
            get
            {
                return _invalidPrefixes;
            }
        }

        public Dictionary<String, bool> disallowedFolders
        {
            get
            {
                return _disallowedFolders;
            }
        }

        public Dictionary<String, String> invalidFileHashes
        {
            get
            {
                return _invalidFileHashes;
            }
        }

        public BackupFilterConfiguration()
        {
            // Entries are assigned by index rather than Add, so building a second instance
            // overwrites the shared keys instead of throwing on duplicates.
            _disallowedFolders[Environment.GetFolderPath(Environment.SpecialFolder.Cookies).ToUpper()] = true;
            _disallowedFolders[Environment.GetFolderPath(Environment.SpecialFolder.InternetCache).ToUpper()] = true;
            _disallowedFolders[Environment.GetFolderPath(Environment.SpecialFolder.Recent).ToUpper()] = true;
            _disallowedFolders[Environment.GetFolderPath(Environment.SpecialFolder.SendTo).ToUpper()] = true;
            _disallowedFolders[Environment.GetFolderPath(Environment.SpecialFolder.StartMenu).ToUpper()] = true;
            _disallowedFolders[Environment.GetFolderPath(Environment.SpecialFolder.Startup).ToUpper()] = true;
            _disallowedFolders[Environment.GetFolderPath(Environment.SpecialFolder.System).ToUpper()] = true;
            _disallowedFolders[Environment.GetFolderPath(Environment.SpecialFolder.Templates).ToUpper()] = true;
            _disallowedFolders[Environment.ExpandEnvironmentVariables("%WINDIR%").ToUpper()] = true;
            // Any file whose name starts with ~ is rejected by FileFilter.fileHasInvalidPrefix.
            _invalidPrefixes["~"] = true;
        }

        public void LoadUserSettings()
        {
            // Cleared first so exclusions the user has since removed do not linger; video
            // extensions are added back below if still excluded.
            _invalidExtensions.Clear();
            string exclusions = Settings.GetSetting(Settings.SettingKey.UserFileExclusions).value;
            // Example: " .mp3, .Tmp ,,avi" becomes "mp3,Tmp,,avi", giving keys MP3, TMP and AVI;
            // the empty piece from ",," is skipped.
            exclusions = exclusions.Replace(" ", "").Replace(".", "");
            String[] extensions = exclusions.Split(',');
            foreach (String extension in extensions)
            {
                if (!String.IsNullOrEmpty(extension))
                {
                    _invalidExtensions[extension.ToUpper()] = true;
                }
            }

            try
            {
                // Any exception from the settings or the video list is swallowed. Video types
                // already added stay excluded, and those after the failure stay allowed.
                if (Settings.cachedSettings.AutoVideoBackup == false)
                {
                    foreach (string fileTYpe in FileExtensions.VIDEOS)
                    {
                        _invalidExtensions[fileTYpe.ToUpper()] = true;
                    }
                }
            }
            catch (Exception)
            { }

            MaxFileSize = Settings.cachedSettings.FileSizeLimit;

            // Removed first, so loading again does not hook the handlers twice.
            Settings.AutoVideoUpgraded -= new EventHandler(Settings_AutoVideoUpgraded);
            Settings.MaxFileSizeUpgraded -= new EventHandler(Settings_MaxFileSizeUpgraded);
            Settings.AutoVideoUpgraded += new EventHandler(Settings_AutoVideoUpgraded);
            Settings.MaxFileSizeUpgraded += new EventHandler(Settings_MaxFileSizeUpgraded);
        }

        void Settings_MaxFileSizeUpgraded(object sender, EventArgs e)
        {
            MaxFileSize = Settings.cachedSettings.FileSizeLimit;
        }

        /// <summary>
        /// This only removes video extensions when AutoVideoBackup is true; if it is false, nothing
        /// is re-added until LoadUserSettings runs again.
        /// </summary>
        void Settings_AutoVideoUpgraded(object sender, EventArgs e)
        {
            try
            {
                if (Settings.cachedSettings.AutoVideoBackup == true)
                {
                    foreach (string fileType in FileExtensions.VIDEOS)
                    {
                        // If we removed this file type before, un-remove it now
                        _invalidExtensions.Remove(fileType.ToUpper());
                    }
                }
            }
            catch (Exception)
            { }
            // Raised whether or not the removal ran or failed.
            OnFilterConfigUpdated();
        }

        protected virtual void OnFilterConfigUpdated()
        {
            if (FilterConfigUpdated != null)
            {
                FilterConfigUpdated(this, new EventArgs());
            }
        }
    }
}
