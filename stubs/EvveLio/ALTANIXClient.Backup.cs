// Part of the vendor transport stand-in (see ALTANIXClient.cs): the backup operations, answered
// from the server stand-in's state. Upload URLs are file URLs into <server dir>/uploads; a
// completed upload whose bytes match its checksum becomes the blob of its content key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvveLio.Request.RequestObjects;
using EvveLio.Request.RequestObjects.File;
using EvveLio.Response.ResponseObjects;
using ServerStandIn;

namespace EvveLio
{
    public partial class ALTANIXClient
    {
        private const int NOT_FOUND = 404, EXISTS_ELSEWHERE = 412, QUOTA_FULL = 413;

        public InitiateBackupResponse InititateBackup(string deviceId, BackupType backupType)
        {
            return ServerStore.Update(s =>
            {
                ServerBackup backup = new ServerBackup { id = s.NewId(), deviceId = deviceId, type = backupType.ToString(), status = BackupStatus.RUNNING.ToString(), started = s.Now() };
                s.backups[backup.id] = backup;
                return new InitiateBackupResponse { backup_id = backup.id };
            });
        }

        public IEnumerable<string> getDeletedResources(string deviceId)
        {
            return ServerStore.Update(s =>
            {
                string root = s.DeviceRoot(deviceId);
                return s.resources.Values.Where(r => r.deleted && r.dataSet == "BACKUP" && s.IsUnder(r, root)).Select(r => r.id).ToList();
            });
        }

        public FileDatacheckResponse fileDataCheck(List<string> datakeys)
        {
            return ServerStore.Update(s =>
            {
                FileDatacheckResponse response = new FileDatacheckResponse();
                foreach (string datakey in datakeys)
                {
                    FileDataCheckResponseItem item = new FileDataCheckResponseItem { datakey = datakey, found = File.Exists(Path.Combine(ServerStore.BlobDir, datakey)) };
                    if (!item.found)
                    {
                        item.bucket = "backup";
                        item.upload_key = newUpload(s, datakey);
                        item.upload_url = new Uri(s.uploads[item.upload_key].file).AbsoluteUri;
                        item.url_expiry = DateTime.UtcNow.AddHours(1);
                    }
                    response.check_results.Add(item);
                }
                return response;
            });
        }

        public ResumableUploadUrl initiateResumableUpload(string datakey)
        {
            return ServerStore.Update(s =>
            {
                string key = newUpload(s, datakey);
                return new ResumableUploadUrl { bucket = "backup", upload_key = key, upload_url = new Uri(s.uploads[key].file).AbsoluteUri, url_lifetime = 7 * 24 * 3600 };
            });
        }

        private static string newUpload(ServerState s, string datakey)
        {
            string key = Guid.NewGuid().ToString("N");
            s.uploads[key] = new ServerUpload { datakey = datakey, file = Path.Combine(Directory.CreateDirectory(Path.Combine(ServerStore.Dir, "uploads")).FullName, key) };
            return key;
        }

        /// <summary>
        /// An upload is complete when its bytes are all there and their MD5 is the checksum; its
        /// bytes then become the content of the key named. 413 when the content would not fit.
        /// </summary>
        public UploadCompleteGoogleResponse completeUploads(List<UploadCompleteGoogleRequestItem> items)
        {
            return ServerStore.Update(s =>
            {
                UploadCompleteGoogleResponse response = new UploadCompleteGoogleResponse();
                foreach (UploadCompleteGoogleRequestItem item in items)
                {
                    UploadCompleteGoogleResponseItem result = new UploadCompleteGoogleResponseItem { datakey = item.datakey, operation_result = OperationResult.FAILED };
                    ServerUpload upload;
                    if (s.UsedBytes("BACKUP") + item.size > s.quotaBytes)
                    {
                        result.error.code = QUOTA_FULL;
                    }
                    else if (item.upload_key != null && s.uploads.TryGetValue(item.upload_key, out upload)
                        && File.Exists(upload.file) && new FileInfo(upload.file).Length == item.size && md5(upload.file) == item.checksum)
                    {
                        string blob = Path.Combine(ServerStore.BlobDir, item.datakey);
                        File.Copy(upload.file, blob, true);
                        File.Delete(upload.file);
                        s.uploads.Remove(item.upload_key);
                        result.operation_result = OperationResult.Complete;
                    }
                    else
                    {
                        result.error.code = NOT_FOUND;
                    }
                    response.upload_results.Add(result);
                }
                return response;
            });
        }

        private static string md5(string file)
        {
            using (var hash = System.Security.Cryptography.MD5.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                return string.Concat(hash.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Creates the nested folders of each item under its path (the device's root is
        /// "{source:deviceId}"); answers one entry per folder of the chains, created or existing.
        /// </summary>
        public FolderCreateResponse createFolders(string deviceId, List<FolderCreateRequestItem> items, string backupId)
        {
            return ServerStore.Update(s =>
            {
                FolderCreateResponse response = new FolderCreateResponse();
                foreach (FolderCreateRequestItem item in items)
                {
                    string[] parts = item.path.Split('\\');
                    string parentId = s.DeviceRoot(deviceId);
                    string path = parts[0];
                    List<SubFolder> chain = parts.Skip(1).Select(p => new SubFolder(p)).ToList();
                    for (int i = 1; i < chain.Count; i++)
                    {
                        chain[i - 1].folders.Add(chain[i]);
                    }
                    if (chain.Count > 0)
                    {
                        chain[chain.Count - 1].folders = item.folders;
                        createChain(s, parentId, path, new List<SubFolder> { chain[0] }, response);
                    }
                    else
                    {
                        createChain(s, parentId, path, item.folders, response);
                    }
                }
                return response;
            });
        }

        private static void createChain(ServerState s, string parentId, string parentPath, List<SubFolder> folders, FolderCreateResponse response)
        {
            foreach (SubFolder folder in folders)
            {
                ServerResource existing = s.Child(parentId, folder.name);
                ServerResource resource = existing != null && existing.isFolder ? existing : s.NewResource(parentId, folder.name, true);
                string path = parentPath + "\\" + folder.name;
                response.paths.Add(new FolderCreateResponseItem { path = path, folder_name = folder.name, resource_id = resource.id, operation_result = resource == existing ? OperationResult.EXISTS : OperationResult.Complete });
                createChain(s, resource.id, path, folder.folders, response);
            }
        }

        /// <summary>
        /// Stores each file in its folder: EXISTS when the folder holds it with that content,
        /// 412 (with its id) when it holds it with other content, 413 when it would not fit.
        /// </summary>
        public FileStoreResponse commitFileStore(List<FileStoreItem> items)
        {
            return ServerStore.Update(s =>
            {
                FileStoreResponse response = new FileStoreResponse();
                foreach (FileStoreItem item in items)
                {
                    FileStoreResponseItem result = new FileStoreResponseItem { ikey = item.ikey, operation_result = OperationResult.FAILED };
                    ServerResource existing = s.Child(item.parent_id, item.name);
                    if (!s.resources.ContainsKey(item.parent_id ?? "") || !ServerState.HasContent(item.checksum + "." + item.sighash, item.size))
                    {
                        result.error.code = NOT_FOUND;
                    }
                    else if (existing != null)
                    {
                        result.resource_id = existing.id;
                        if (existing.checksum == item.checksum)
                        {
                            result.operation_result = OperationResult.EXISTS;
                        }
                        else
                        {
                            result.error.code = EXISTS_ELSEWHERE;
                        }
                    }
                    else if (s.UsedBytes("BACKUP") + item.size > s.quotaBytes)
                    {
                        result.error.code = QUOTA_FULL;
                    }
                    else
                    {
                        ServerResource resource = s.NewResource(item.parent_id, item.name, false);
                        resource.size = item.size;
                        resource.checksum = item.checksum;
                        resource.sighash = item.sighash;
                        result.resource_id = resource.id;
                        result.operation_result = OperationResult.Complete;
                    }
                    response.files.Add(result);
                }
                return response;
            });
        }

        /// <summary>
        /// Makes the content of a key the new version of a file; the current one becomes an
        /// earlier version. EXISTS when it already is the current content.
        /// </summary>
        private static OperationResult storeVersion(ServerState s, string resourceId, string checksum, string sighash, long size, Error error)
        {
            ServerResource resource;
            if (resourceId == null || !s.resources.TryGetValue(resourceId, out resource) || resource.isFolder || !ServerState.HasContent(checksum + "." + sighash, size))
            {
                error.code = NOT_FOUND;
                return OperationResult.FAILED;
            }
            if (resource.checksum == checksum)
            {
                return OperationResult.EXISTS;
            }
            if (s.UsedBytes("BACKUP") - resource.size + size > s.quotaBytes)
            {
                error.code = QUOTA_FULL;
                return OperationResult.FAILED;
            }
            if (!s.versions.ContainsKey(resource.id))
            {
                s.versions[resource.id] = new List<ServerVersion>();
            }
            s.versions[resource.id].Add(new ServerVersion { version = resource.version, checksum = resource.checksum, sighash = resource.sighash, size = resource.size, changed = resource.changed });
            resource.version++;
            resource.checksum = checksum;
            resource.sighash = sighash;
            resource.size = size;
            resource.changed = s.Now();
            return OperationResult.Complete;
        }

        public FileStoreVersionResponse storeFileVersion(List<FileStoreVersionRequestItem> items)
        {
            return ServerStore.Update(s =>
            {
                FileStoreVersionResponse response = new FileStoreVersionResponse();
                foreach (FileStoreVersionRequestItem item in items)
                {
                    FileStoreVersionResponseItem result = new FileStoreVersionResponseItem { ikey = item.ikey, resource_id = item.resource_id };
                    result.operation_result = storeVersion(s, item.resource_id, item.checksum, item.sighash, item.size, result.error);
                    response.files.Add(result);
                }
                return response;
            });
        }

        /// <summary>
        /// A delta version: the server builds the new content from the delta, which must have been
        /// uploaded; the version is then queued for validation.
        /// </summary>
        public FileQueueVersionResponse queueFileVersion(List<FileQueueVersionRequestItem> items)
        {
            return ServerStore.Update(s =>
            {
                FileQueueVersionResponse response = new FileQueueVersionResponse();
                foreach (FileQueueVersionRequestItem item in items)
                {
                    FileQueueVersionResponseItem result = new FileQueueVersionResponseItem { ikey = item.ikey, resource_id = item.resource_id, operation_result = OperationResult.FAILED };
                    if (ServerState.HasContent(item.delta_checksum + "." + item.delta_sighash, item.delta_size))
                    {
                        result.operation_result = storeVersion(s, item.resource_id, item.checksum, item.sighash, item.size, result.error);
                        result.version_number = s.resources.ContainsKey(item.resource_id) ? s.resources[item.resource_id].version : 0;
                    }
                    else
                    {
                        result.error.code = NOT_FOUND;
                    }
                    response.files.Add(result);
                }
                return response;
            });
        }

        /// <summary>Valid when the file has that version with that content; Error for an unknown file.</summary>
        public FileValidateVersionResponse validateQueuedVersion(List<FileValidateVersionRequestItem> items)
        {
            return ServerStore.Update(s =>
            {
                FileValidateVersionResponse response = new FileValidateVersionResponse();
                foreach (FileValidateVersionRequestItem item in items)
                {
                    ServerResource resource;
                    OperationResult result = OperationResult.Error;
                    if (item.resource_id != null && s.resources.TryGetValue(item.resource_id, out resource))
                    {
                        List<ServerVersion> earlier;
                        bool valid = resource.version == item.version_number ? resource.checksum == item.checksum
                            : s.versions.TryGetValue(resource.id, out earlier) && earlier.Any(v => v.version == item.version_number && v.checksum == item.checksum);
                        result = valid ? OperationResult.Valid : OperationResult.Invalid;
                    }
                    response.files.Add(new FileValidateVersionReponseItem { resource_id = item.resource_id, operation_result = result });
                }
                return response;
            });
        }

        /// <summary>Uploads the file and makes it the new version: Duplicate when it is the current content.</summary>
        public FileStoreVersionResponseItem uploadFileVersion(string path, string resourceId, string checksum, string sighash, long size)
        {
            File.Copy(path, Path.Combine(ServerStore.BlobDir, checksum + "." + sighash), true);
            return ServerStore.Update(s =>
            {
                FileStoreVersionResponseItem result = new FileStoreVersionResponseItem { resource_id = resourceId };
                result.operation_result = storeVersion(s, resourceId, checksum, sighash, size, result.error);
                if (result.operation_result == OperationResult.EXISTS)
                {
                    result.operation_result = OperationResult.Duplicate;
                }
                return result;
            });
        }

        public void setBackupState(string backupId, BackupStatus status, int percentComplete, string message, long filesAdded, long filesUpdated, long foldersAdded, long filesFailed)
        {
            ServerStore.Update(s =>
            {
                ServerBackup backup;
                if (backupId != null && s.backups.TryGetValue(backupId, out backup))
                {
                    backup.status = status.ToString();
                    backup.percent = percentComplete;
                    backup.filesAdded = filesAdded;
                    backup.filesUpdated = filesUpdated;
                    backup.foldersAdded = foldersAdded;
                }
            });
        }

        public void sendDeviceDebug(string deviceId, List<DeviceDebugListItem> items)
        {
            ServerStore.Update(s => s.deviceDebug.AddRange(items.Select(i => deviceId + " " + i.time.ToString("o") + " " + i.name + " " + i.data)));
        }

        public void sendRiskFiles(string deviceId, List<string> files)
        {
            ServerStore.Update(s => s.riskFiles.AddRange(files.Select(f => deviceId + " " + f)));
        }
    }
}
