/*
 * Denies checking files with a video extension while automatic video backup is off. The set of
 * blocked extensions is filled once in the constructor and emptied when the auto video upgrade
 * event reports the setting on, after which every file passes. A denial raises
 * VideoFileCheckRestrictionHit.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CyteRix.Models.FileBrowser
{
    public class VideoCheckRestriction : IFileBrowserCheckRestriction
    {
        /// <summary>
        /// Used as a set of upper-case extensions without the dot; every value stored is true.
        /// </summary>
        Dictionary<string, bool> _videoExtensionsToBlock;

        public event EventHandler RestrictionSettingsChanged;

        public event EventHandler VideoFileCheckRestrictionHit;

        public VideoCheckRestriction()
        {
            _videoExtensionsToBlock = new Dictionary<string, bool>();
            if (!GlobalSettings.Settings.cachedSettings.AutoVideoBackup)
            {
                foreach (string extension in GlobalSettings.FileExtensions.VIDEOS)
                {
                    // Upper-casing here and in isFileCheckAllowed makes the match
                    // case-insensitive.
                    _videoExtensionsToBlock[extension.ToUpper()] = true;
                }
            }
            GlobalSettings.Settings.AutoVideoUpgraded += new EventHandler(Settings_AutoVideoUpgraded);
        }

        void Settings_AutoVideoUpgraded(object sender, EventArgs e)
        {
            // Only clears; no shown path refills the set, so the block stays lifted for the life
            // of this instance.
            if (GlobalSettings.Settings.cachedSettings.AutoVideoBackup)
            {
                _videoExtensionsToBlock.Clear();
            }
        }

        protected virtual void OnRestrictionSettingsChanged()
        {
            if (RestrictionSettingsChanged != null)
            {
                RestrictionSettingsChanged(this, new EventArgs());
            }
        }

        #region IFileBrowserCheckRestriction Members

        public bool isFileCheckAllowed(string filePath)
        {
            // "clip.Mp4" gives ".Mp4", then "Mp4", then "MP4", which is looked up in the set.
            if (_videoExtensionsToBlock.ContainsKey(Path.GetExtension(filePath).TrimStart('.').ToUpper()))
            {
                OnVideoFileCheckRestrictionHit();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Folders are never blocked, only files by their extension.
        /// </summary>
        public bool isDirectoryAllowed(string dirPath)
        {
            return true;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            
        }

        #endregion

        protected virtual void OnVideoFileCheckRestrictionHit()
        {
            if (VideoFileCheckRestrictionHit != null)
            {
                VideoFileCheckRestrictionHit(this, new EventArgs());
            }
        }
    }
}
