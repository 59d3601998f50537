/*
 * Denies checking files whose size falls in a band that an upgrade would allow, and raises
 * CheckRestrictionHit when it does. Directories are always allowed.
 */
using EvveLio;
using System;

namespace CyteRix.Models.FileBrowser
{
    public class FileSizeCheckRestriction : IFileBrowserCheckRestriction
    {
        public event EventHandler RestrictionSettingsChanged;
        const long GB = 1073741824;

        public event EventHandler CheckRestrictionHit;

        #region IFileBrowserCheckRestriction Members

        public bool isFileCheckAllowed(string filePath)
        {
            // A limit of 0 turns the restriction off, as does owning the upgrade.
            if (GlobalSettings.Settings.cachedSettings.HasMaxFileSizeUpgrade || GlobalSettings.Settings.cachedSettings.RestrictedFileSizeLimit == 0)
            {
                return true;
            }
            try
            {
                var info = new System.IO.FileInfo(filePath);
                var fileSize = info.Length;
                // Only sizes in the band (limit, upgradeable-to] are denied. With a limit of 100
                // and an upgradeable-to of 500: 50 is allowed, 300 is denied, and 800 is allowed.
                if (fileSize > GlobalSettings.Settings.cachedSettings.RestrictedFileSizeLimit && fileSize <= GlobalSettings.Settings.cachedSettings.FileSizeLimitUpgradeableTo)
                {
                    OnCheckRestrictionHit();
                    return false;
                }
            }
            catch (Exception)
            {

            }
            return true;
        }

        public bool isDirectoryAllowed(string dirPath)
        {
            return true;
        }

        protected virtual void OnCheckRestrictionHit()
        {
            if (CheckRestrictionHit != null)
            {
                CheckRestrictionHit(this, new EventArgs());
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {

        }

        #endregion
    }
}
