// Stand-in for the vendor client library's transport to the backup, account and sync server
// (outside code; the server is a host that can't be had). Each call is answered from the server
// stand-in's state (ServerStandIn.ServerStore). Each area adds its operations in a file of its own.
using System;
using System.Collections.Generic;
using System.Linq;
using EvveLio.Request.RequestObjects;
using EvveLio.Request.RequestObjects.Drive;
using ServerStandIn;

namespace EvveLio
{
    public partial class ALTANIXClient : IDisposable
    {
        public ALTANIXClient(string resourceDir, DataSet dataSet, bool useHttps)
        {
        }

        /// <summary>
        /// The licence server always refuses: the device's trial ended when it was first seen,
        /// with no licence id and so no seat on the account.
        /// </summary>
        public DeviceLicenceResponse getDeviceLicence()
        {
            return ServerStore.Update(s =>
            {
                if (s.deviceFirstSeen == 0)
                {
                    s.deviceFirstSeen = s.Now();
                }
                return new DeviceLicenceResponse
                {
                expiry_date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(s.deviceFirstSeen),
                licence_id = 0,
                licence_type = "trial",
                licence_display = "Trial expired",
                powered_by = "",
                space_allocated = s.quotaBytes,
                space_remaining = Math.Max(0, s.quotaBytes - s.UsedBytes("BACKUP")),
                trial_file_limit = 0,
                trial_file_delay = 0,
                unlimited = false,
                // Without a licence the device holds no seat of the account.
                primary_device = false,
                expired = true
                };
            });
        }

        public DeviceUsageResponse getDeviceUsage()
        {
            return ServerStore.Update(s => new DeviceUsageResponse
            {
                backup_bytes_stored = s.UsedBytes("BACKUP"),
                backup_files_stored = s.FileCount("BACKUP"),
                sync_bytes_stored = s.UsedBytes("SYNC")
            });
        }

        /// <summary>The licence server refuses every account flag and upgrade.</summary>
        public AccountLicenceResponse getAccountLicence()
        {
            return ServerStore.Update(s => new AccountLicenceResponse
            {
                sync_space = s.syncQuotaBytes,
                upgrades = new List<Upgrade>()
            });
        }

        public AccountDetailsResponse getAccountDetails()
        {
            return ServerStore.Update(s => new AccountDetailsResponse
            {
                currency = s.currency,
                resolved_partner_id = s.resolvedPartnerId
            });
        }

        public ExternalDriveListResponse getExternalDriveList()
        {
            return ServerStore.Update(s => new ExternalDriveListResponse
            {
                max_external = s.maxExternalDrives,
                drives = s.drives.Select(d => new ExternalDriveListResponseItem { unique_id = d.unique_id, licenced = d.licenced }).ToList()
            });
        }

        public ExternalDriveCreateResponse sendExternalDeviceDetails(ExternalDriveCreateRequest request)
        {
            return ServerStore.Update(s =>
            {
                ServerDrive drive = s.drives.FirstOrDefault(d => d.unique_id == request.unique_id);
                if (drive == null)
                {
                    drive = new ServerDrive { unique_id = request.unique_id, drive_id = long.Parse(s.NewId()) };
                    s.drives.Add(drive);
                }
                drive.name = request.name;
                drive.model = request.model;
                drive.capacity = request.capacity;
                drive.partitions = request.partitions;
                return new ExternalDriveCreateResponse { drive_id = drive.drive_id };
            });
        }

        public void setDeviceSettings(string deviceName, DeviceType deviceType)
        {
            ServerStore.Update(s =>
            {
                s.deviceName = deviceName;
                s.deviceType = deviceType.ToString();
            });
        }

        public void sendDevicePoll()
        {
            ServerStore.Update(s => { s.deviceLastPoll = s.Now(); });
        }

        public void Dispose()
        {
        }
    }
}
