/*
 * Gets USB storage details for a drive through the WMI lookup in SystemInfo, and lists removable
 * devices by trying that lookup on every local drive and keeping those that return without
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvveLio.DataTransfer;

namespace RalraRex.Utilities
{
    public class RemovableDeviceInfo
    {
        /// <summary>
        /// Taken from the PnP device id. A serial shorter than 5 characters is replaced by
        /// manufacturer, model and capacity joined together.
        /// </summary>
        public string Serial { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public int Partitions { get; set; }
        /// <summary>
        /// Whole decimal gigabytes times 1024³: 16,000,000,000 bytes becomes 16, then
        /// 17,179,869,184.
        /// </summary>
        public long Capacity { get; set; }

        public static RemovableDeviceInfo fromDriveLetter(string drive)
        {
            return SystemInfo.getRemoveableDeviceInfoByDriveLetter(drive);

        }
        public static RemovableDeviceInfo fromDriveInfo(System.IO.DriveInfo driveInfo)
        {
            // The lookup trims the trailing backslash from a name such as "E:\".
            return SystemInfo.getRemoveableDeviceInfoByDriveLetter(driveInfo.Name);
        }

        /// <summary>
        /// Tries every local drive and keeps only those that pass the USB check. The exceptions
        /// thrown by the lookup are the filter.
        /// </summary>
        public static List<RemovableDeviceInfo> list()
        {
            List<RemovableDeviceInfo> devices = new List<RemovableDeviceInfo>();


            foreach (DriveInfo info in FileManager.getLocalDrives())
            {
                try
                {
                    RemovableDeviceInfo rinfo = RemovableDeviceInfo.fromDriveInfo(info);

                    devices.Add(rinfo);
                }
                catch (Exception)
                {
                    //not removable/usb
                }

            }

            return devices;

            
        }
    }
}
