using System.Collections.Generic;
using System.Linq;
using CyteRix.GlobalSettings;
using CyteRix.RemoteData.Backup;
using EvveLio.Request.RequestObjects;
using EvveLio.Request.RequestObjects.File;
using EvveLio.Response.ResponseObjects;

namespace RalraRex
{
    /// <summary>
    /// The backup operations: a run, content checks and uploads, folders, files and versions.
    /// Every call speaks for this device.
    /// </summary>
    public partial class MPBClient
    {
        private string _deviceId;

        /// <summary>This computer's source id, unless set otherwise.</summary>
        public string deviceId
        {
            get
            {
                if (_deviceId == null)
                {
                    _deviceId = Settings.GetSetting(Settings.SettingKey.ComputerSourceID).value;
                }
                return _deviceId;
            }
            set { _deviceId = value; }
        }

        public PathUtils PathUtils
        {
            get { return new PathUtils(deviceId); }
        }

        public InitiateBackupResponse InititateBackup(BackupType backupType)
        {
            return _client.InititateBackup(deviceId, backupType);
        }

        /// <summary>The ids of this device's backed up resources that were deleted on the server.</summary>
        public IEnumerable<string> getDeletedResources()
        {
            return _client.getDeletedResources(deviceId);
        }

        public FileDatacheckResponse fileDataCheck(List<string> datakeys)
        {
            return _client.fileDataCheck(datakeys);
        }

        public ResumableUploadUrl initiateResumableUpload(string datakey)
        {
            return _client.initiateResumableUpload(datakey);
        }

        public UploadCompleteGoogleResponse completeUploads(List<UploadCompleteGoogleRequestItem> items)
        {
            return _client.completeUploads(items);
        }

        public FolderCreateResponse createFolders(List<FolderCreateRequestItem> items, string backupId)
        {
            return _client.createFolders(deviceId, items, backupId);
        }

        public FileStoreResponse commitFileStore(List<FileStoreItem> items)
        {
            return _client.commitFileStore(items);
        }

        public FileQueueVersionResponse queueFileVersion(List<FileQueueVersionRequestItem> items)
        {
            return _client.queueFileVersion(items);
        }

        public FileStoreVersionResponse storeFileVersion(List<FileStoreVersionRequestItem> items)
        {
            return _client.storeFileVersion(items);
        }

        public void setBackupState(string backupId, BackupStatus status, int percentComplete, string message, long filesAdded, long filesUpdated, long foldersAdded, long filesFailed)
        {
            _client.setBackupState(backupId, status, percentComplete, message, filesAdded, filesUpdated, foldersAdded, filesFailed);
        }

        public void sendDeviceDebug(List<DeviceDebugListItem> items)
        {
            _client.sendDeviceDebug(deviceId, items);
        }

        /// <summary>Reports the files a trial would back up, by path and size.</summary>
        public void sendRiskFiles(BackupQueueItem[] files)
        {
            _client.sendRiskFiles(deviceId, files.Select(f => f.filePath + "|" + f.size).ToList());
        }

        public FileValidateVersionResponse validateQueuedVersion(List<FileValidateVersionRequestItem> items)
        {
            return _client.validateQueuedVersion(items);
        }

        public FileStoreVersionResponseItem uploadFileVersion(string path, string resourceId, string checksum, string sighash, long size)
        {
            return _client.uploadFileVersion(path, resourceId, checksum, sighash, size);
        }
    }
}
