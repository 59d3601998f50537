/*
 * Allows or denies checking a path according to its drive: a dictionary maps each local drive key,
 * such as "E:", to whether it is allowed. The dictionary is built in the constructor and rebuilt
 * whenever the external drive licences are updated. A drive is allowed when its capacity is within
 * the maximum pen drive size or its serial number is licensed. A global setting can allow every
 * external drive, and any denial raises RestrictionHit before returning false.
 */
using RalraRex.Utilities;
using EvveLio;
using EvveLio.DataTransfer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyteRix.Models.FileBrowser
{
    public class ExternalDeviceCheckRestriction : IFileBrowserCheckRestriction
    {
        /// <summary>
        /// Keys are drive names with the trailing backslash trimmed ("E:\" becomes "E:"), so they
        /// match the first two characters of a path.
        /// </summary>
        Dictionary<string, bool> externalDevices;

        public event EventHandler RestrictionSettingsChanged;

        public event EventHandler RestrictionHit;

        #region IFileBrowserCheckRestriction Members

        /// <summary>
        /// Uses the first two characters as the drive key: "E:\photos\a.jpg" looks up "E:". A path
        /// whose drive is not in the dictionary is allowed, including a drive whose device info
        /// could not be read.
        /// </summary>
        public bool isFileCheckAllowed(string filePath)
        {
            if (GlobalSettings.Settings.cachedSettings.AllowAllExternalDrives)
            {
                return true;
            }
            if (externalDevices.ContainsKey(filePath.Substring(0, 2)))
            {
                if (!externalDevices[filePath.Substring(0, 2)])
                {
                    OnRestrictionHit();
                    return false;
                }
            }
            return true;
        }

        public bool isDirectoryAllowed(string dirPath)
        {
            return isFileCheckAllowed(dirPath);
        }

        public ExternalDeviceCheckRestriction()
        {
            externalDevices = new Dictionary<string, bool>();
            initDict();
            // The matching removal is in Dispose; delegates built from the same method and target
            // compare equal, so the new EventHandler there removes this one.
            GlobalSettings.Settings.ExternalDriveLicencesUpdated += new EventHandler(Settings_ExternalDriveLicencesUpdated);
        }

        void Settings_ExternalDriveLicencesUpdated(object sender, EventArgs e)
        {
            initDict();
        }

        protected virtual void OnRestrictionSettingsChanged()
        {
            if (RestrictionSettingsChanged != null)
            {
                RestrictionSettingsChanged(this, new EventArgs());
            }
        }

        protected virtual void OnRestrictionHit()
        {
            if (RestrictionHit != null)
            {
                RestrictionHit(this, new EventArgs());
            }
        }

        /// <summary>
        /// Clearing first drops drives that are no longer present. The licensed serials are fetched
        /// once and shared by every drive in the loop.
        /// </summary>
        private void initDict()
        {
            var finalSet = GlobalSettings.Settings.getLicencedExternalDeviceSerialNumbers();
            externalDevices.Clear();
            foreach (var drive in FileManager.getLocalDrives())
            {
                try
                {
                    var did = RemovableDeviceInfo.fromDriveLetter(drive.Name);
                    // The test is inclusive: a drive whose capacity equals MaxPenDriveSize is
                    // allowed. A larger drive is allowed only if its serial is licensed.
                    if (did.Capacity <= GlobalSettings.Settings.cachedSettings.MaxPenDriveSize || finalSet.Contains(did.Serial))
                    {
                        externalDevices[drive.Name.TrimEnd('\\')] = true;
                    }
                    else
                    {
                        externalDevices[drive.Name.TrimEnd('\\')] = false;
                    }
                }
                catch (Exception)
                {

                }
            }
        }       

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            GlobalSettings.Settings.ExternalDriveLicencesUpdated -= new EventHandler(Settings_ExternalDriveLicencesUpdated);
        }

        #endregion
    }
}
