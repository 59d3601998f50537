using System;
using CyteRix.GlobalSettings;
using EvveLio;
using EvveLio.Request.RequestObjects;
using EvveLio.Request.RequestObjects.Drive;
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

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
