using System;
using System.Data.SQLite;
using CyteRix.GlobalSettings;
using EvveLio;
using EvveLio.Request.RequestObjects;
using EvveLio.Request.RequestObjects.Drive;
using RalraRex.DatabaseV2;
using RalraRex.Utilities;

namespace RalraRex
{
    /// <summary>
    /// The client for the backup and account server. Server calls are handed to the vendor's
    /// transport; each area's operations are in a file of their own.
    /// </summary>
    public partial class MPBClient : IDisposable
    {
        private ALTANIXClient _client;

        public MPBClient()
        {
            bool useHttps = true;
            bool.TryParse(Settings.GetSetting(Settings.SettingKey.UseHTTPS).value, out useHttps);
            _client = new ALTANIXClient(SystemInfo.getResourceDir(), DataSet.BACKUP_SYNC, useHttps);
        }

        public DeviceLicenceResponse getDeviceLicence()
        {
            return _client.getDeviceLicence();
        }

        public DeviceUsageResponse getDeviceUsage()
        {
            return _client.getDeviceUsage();
        }

        public AccountLicenceResponse getAccountLicence()
        {
            return _client.getAccountLicence();
        }

        public AccountDetailsResponse getAccountDetails()
        {
            return _client.getAccountDetails();
        }

        public ExternalDriveListResponse getExternalDriveList()
        {
            return _client.getExternalDriveList();
        }

        public ExternalDriveCreateResponse sendExternalDeviceDetails(ExternalDriveCreateRequest request)
        {
            return _client.sendExternalDeviceDetails(request);
        }

        public void setDeviceSettings(string deviceName, DeviceType deviceType)
        {
            _client.setDeviceSettings(deviceName, deviceType);
        }

        /// <summary>
        /// Tells the server that this device is online.
        /// </summary>
        public void sendDevicePoll()
        {
            _client.sendDevicePoll();
        }

        private static System.Timers.Timer _cacheCleanTimer;

        /// <summary>
        /// Cleans the local cache of resumable upload addresses now and then every hour, so that
        /// no upload resumes on an address whose time has run out.
        /// </summary>
        public static void startCacheCleanTimer()
        {
            if (_cacheCleanTimer != null)
            {
                return;
            }
            _cacheCleanTimer = new System.Timers.Timer(60 * 60 * 1000);
            _cacheCleanTimer.Elapsed += (sender, e) => cleanCache();
            _cacheCleanTimer.Start();
            cleanCache();
        }

        private static void cleanCache()
        {
            try
            {
                using (DataController dc = StandardQueries.getControllerFromType(DB.resumable_upload))
                using (SQLiteCommand command = dc.GetEmptyCommand())
                {
                    command.CommandText = "DELETE FROM resumable_upload WHERE urlExpires < @now";
                    command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToBinary());
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.CORE);
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
