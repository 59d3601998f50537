// Stand-in for the vendor client library's request and response objects (outside code, not
// served): only the members that the project's callers use.
using System;
using System.Collections.Generic;

namespace EvveLio.Request.RequestObjects
{
    public enum DataSet { ORIGINAL, BACKUP, SYNC, HISTORY, BACKUP_SYNC, TORRAREL_FILE }

    public enum DeviceType { WINDOWS, MAC, LINUX }

    public class DeviceLicenceResponse
    {
        public DateTime expiry_date;
        public long licence_id;
        public long space_allocated;
        public long space_remaining;
        public long trial_file_limit;
        public long trial_file_delay;
        public string licence_type;
        public string licence_display;
        public string powered_by;
        public bool unlimited;
        public bool primary_device;
        public bool expired;
    }

    public class DeviceUsageResponse
    {
        public long backup_bytes_stored;
        public long backup_files_stored;
        public long sync_bytes_stored;
    }

    public class Upgrade
    {
        public string licence_type;
        public DateTime expiry_date;
    }

    public class AccountLicenceResponse
    {
        public long sync_space;
        public bool allow_network_drives;
        public bool allow_external_drives;
        public bool business_account;
        public bool active_subscription;
        public bool restricted_upload_size;
        public bool account_deleted;
        public bool show_complete_report;
        public bool auto_video_backup;
        public long restricted_size_limit;
        public long upload_size_limit;
        public long dragdrop_size_limit;
        public IEnumerable<Upgrade> upgrades = new List<Upgrade>();
    }

    public class AccountDetailsResponse
    {
        public string currency;
        public int discount;
        public int renewal_dicount;
        public long resolved_partner_id;
    }
}

namespace EvveLio.Request.RequestObjects.Drive
{
    public class ExternalDriveCreateRequest
    {
        public long capacity;
        public string model;
        public string name;
        public string unique_id;
        public int partitions;
    }

    public class ExternalDriveCreateResponse
    {
        public long drive_id;
    }

    public class ExternalDriveListResponseItem
    {
        public string unique_id;
        public bool licenced;
    }

    public class ExternalDriveListResponse
    {
        public long max_external;
        public IEnumerable<ExternalDriveListResponseItem> drives = new List<ExternalDriveListResponseItem>();
    }
}
