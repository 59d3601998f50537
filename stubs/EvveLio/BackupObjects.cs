// Stand-in for the vendor client library's backup request and response objects (outside code, not
// served): only the members that the backup engine uses.
using System;
using System.Collections.Generic;

namespace EvveLio.Request.RequestObjects
{
    public enum BackupType { REGULAR, DRAGDROP }

    public enum BackupStatus { RUNNING, COMPLETE }

    public enum OperationResult { FAILED, EXISTS, Complete, Duplicate, Valid, Invalid, Error }

    public class Error
    {
        public int code;
    }

    public class DeviceDebugListItem
    {
        public string name;
        public DateTime time;
        public string data;

        public DeviceDebugListItem(string name, DateTime time, string data)
        {
            this.name = name;
            this.time = time;
            this.data = data;
        }
    }

    public class FileDataCheckResponseItem
    {
        public string datakey;
        public bool found;
        public string bucket;
        public string upload_key;
        public string upload_url;
        public DateTime url_expiry;
    }

    public class FileDatacheckResponse
    {
        public List<FileDataCheckResponseItem> check_results = new List<FileDataCheckResponseItem>();
    }

    public class UploadCompleteGoogleRequestItem
    {
        public string datakey, bucket, checksum, upload_key;
        public long size;
        public bool multipart;

        public UploadCompleteGoogleRequestItem(string datakey, string bucket, long size, string checksum, bool multipart, string upload_key)
        {
            this.datakey = datakey;
            this.bucket = bucket;
            this.size = size;
            this.checksum = checksum;
            this.multipart = multipart;
            this.upload_key = upload_key;
        }
    }

    public class UploadCompleteGoogleResponseItem
    {
        public string datakey;
        public OperationResult operation_result;
        public Error error = new Error();
    }

    public class UploadCompleteGoogleResponse
    {
        public List<UploadCompleteGoogleResponseItem> upload_results = new List<UploadCompleteGoogleResponseItem>();
    }

    public class SubFolder
    {
        public string name;
        public List<SubFolder> folders = new List<SubFolder>();

        public SubFolder(string name)
        {
            this.name = name;
        }
    }

    public class FolderCreateRequestItem
    {
        public string path;
        public List<SubFolder> folders;

        public FolderCreateRequestItem(string path, List<SubFolder> folders)
        {
            this.path = path;
            this.folders = folders;
        }
    }

    public class FolderCreateResponseItem
    {
        public string path, folder_name, resource_id;
        public OperationResult operation_result;
    }

    public class FolderCreateResponse
    {
        public List<FolderCreateResponseItem> paths = new List<FolderCreateResponseItem>();
    }

    public class FileStoreItem
    {
        public string ikey, name, parent_id, checksum, sighash, backup_id, local_path;
        public long size;

        public FileStoreItem(string ikey, string name, string parent_id, long size, string checksum, string sighash, string backup_id, string local_path)
        {
            this.ikey = ikey;
            this.name = name;
            this.parent_id = parent_id;
            this.size = size;
            this.checksum = checksum;
            this.sighash = sighash;
            this.backup_id = backup_id;
            this.local_path = local_path;
        }
    }

    public class FileStoreResponseItem
    {
        public string ikey, resource_id;
        public OperationResult operation_result;
        public Error error = new Error();
    }

    public class FileStoreResponse
    {
        public List<FileStoreResponseItem> files = new List<FileStoreResponseItem>();
    }

    public class FileQueueVersionRequestItem
    {
        public string ikey, resource_id, delta_checksum, delta_sighash, previous_checksum, previous_sighash, checksum, sighash, backup_id, bucket;
        public long size, delta_size;

        public FileQueueVersionRequestItem(string ikey, string resource_id, string delta_checksum, string delta_sighash, string previous_checksum, string previous_sighash,
            long size, long delta_size, string checksum, string sighash, string backup_id, string bucket)
        {
            this.ikey = ikey;
            this.resource_id = resource_id;
            this.delta_checksum = delta_checksum;
            this.delta_sighash = delta_sighash;
            this.previous_checksum = previous_checksum;
            this.previous_sighash = previous_sighash;
            this.size = size;
            this.delta_size = delta_size;
            this.checksum = checksum;
            this.sighash = sighash;
            this.backup_id = backup_id;
            this.bucket = bucket;
        }
    }

    public class FileQueueVersionResponseItem
    {
        public string ikey, resource_id;
        public long version_number;
        public OperationResult operation_result;
        public Error error = new Error();
    }

    public class FileQueueVersionResponse
    {
        public List<FileQueueVersionResponseItem> files = new List<FileQueueVersionResponseItem>();
    }

    public class FileStoreVersionRequestItem
    {
        public string ikey, resource_id, delta_checksum, delta_sighash, previous_checksum, previous_sighash, checksum, sighash, backup_id, bucket;
        public bool is_delta;
        public long size;

        public FileStoreVersionRequestItem(string ikey, string resource_id, bool is_delta, string delta_checksum, string delta_sighash, string previous_checksum, string previous_sighash,
            long size, string checksum, string sighash, string backup_id, string bucket)
        {
            this.ikey = ikey;
            this.resource_id = resource_id;
            this.is_delta = is_delta;
            this.delta_checksum = delta_checksum;
            this.delta_sighash = delta_sighash;
            this.previous_checksum = previous_checksum;
            this.previous_sighash = previous_sighash;
            this.size = size;
            this.checksum = checksum;
            this.sighash = sighash;
            this.backup_id = backup_id;
            this.bucket = bucket;
        }
    }

    public class FileStoreVersionResponseItem
    {
        public string ikey, resource_id;
        public OperationResult operation_result;
        public Error error = new Error();
    }

    public class FileStoreVersionResponse
    {
        public List<FileStoreVersionResponseItem> files = new List<FileStoreVersionResponseItem>();
    }
}

namespace EvveLio.Request.RequestObjects.File
{
    public class ResumableUploadUrl
    {
        public string bucket, upload_key, upload_url;
        /// <summary>Seconds the URL stays valid.</summary>
        public long url_lifetime;
    }

    public class FileValidateVersionRequestItem
    {
        public string ikey, resource_id, checksum, sighash;
        public long version_number;
    }

    public class FileValidateVersionReponseItem
    {
        public string resource_id;
        public OperationResult operation_result;
    }

    public class FileValidateVersionResponse
    {
        public List<FileValidateVersionReponseItem> files = new List<FileValidateVersionReponseItem>();
    }
}

namespace EvveLio.Response.ResponseObjects
{
    public class InitiateBackupResponse
    {
        public string backup_id;
    }
}
