/*
 * Wraps Windows queries that the rest of the program uses. These cover folders next to this
 * assembly, single WMI properties, a fixed-disk summary, USB drive identity, the CPU name from the
 * registry, and power, screen-saver, domain, folder-location and network checks. Most helpers
 * swallow errors and return an empty string or false. The removable-device lookup throws instead
 * when a drive is not a USB disk or cannot be traced.
 */
using System;
using System.Text;
using System.Management;
using System.Drawing;

using System.IO;

using System.Runtime.InteropServices;
using System.Windows.Forms;


using System.Net.NetworkInformation;
using System.Reflection;


using Microsoft.Win32;

using CyteRix.Utilities;

namespace RalraRex.Utilities
{
    public static class SystemInfo
    {
        const int SPI_GETSCREENSAVERRUNNING = 114;

        /// <summary>
        /// Fills lpvParam through the ref argument and returns 0 when the call fails.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public extern static int SystemParametersInfo(int uAction, int uParam, ref int lpvParam, int fuWinIni);

        /// <summary>
        /// returns the path to the Resources folder in the application directory
        /// </summary>
        /// <returns></returns>
        public static string getResourceDir()
        {
            // Creates the folder if it is missing. A failure is ignored, and the path is returned
            // either way.
            string resourceDir = Path.Combine(getAppPath(), "Resources");
            if (!Directory.Exists(resourceDir))
            {
                try
                {
                    Directory.CreateDirectory(resourceDir);
                }
                catch (Exception)
                {
                    
                    
                }
      
            }


            return resourceDir;
        }

        public static string getAppPath()
        {
            // GetExecutingAssembly is the assembly that holds this code, so the result is this
            // library's folder, not necessarily the launching program's.
            string location = Assembly.GetExecutingAssembly().Location;
            string appPath = Path.GetDirectoryName(location);
            return appPath;
        }

        public static string getRepairToolPath()
        {
            string appDir=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd(new char[] { '\\' });
            // Neither a separator check nor an existence check is made. The result is simply the
            // folder followed by "\RTool".
            return appDir + "\\RTool";
        }

        /// <summary>
        /// Logger calls this for every write, so the existence check runs on each log entry.
        /// </summary>
        public static string getLogDir()
        {
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            path = Path.Combine(path, "log");

            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception)
                {
                    
                }
                

            }

            return path;

        }

        

        public static string getWin32Property(string managementObjectName, string propertyName)
        {
            try
            {
                // For example, ("Win32_OperatingSystem", "Version") gives "SELECT Version FROM
                // Win32_OperatingSystem".
                string query = String.Format("SELECT {0} FROM {1}", propertyName, managementObjectName);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                
                foreach (ManagementObject os in searcher.Get())
                {
                    PropertyDataCollection properties = os.Properties;
                    foreach (PropertyData property in properties)
                    {
                        if (property.Name == propertyName)
                        {
                            // Takes the first instance with that property. A null value throws,
                            // the catch returns "", and no instance at all also gives "".
                            return property.Value.ToString();
                        }

                    }
                }

            }
            catch (Exception)
            {
                return "";
            }

            return "";
        }
        public static string getDiskInformation()
        {
            StringBuilder sb = new StringBuilder();
            string[] drives = Environment.GetLogicalDrives();
            foreach (string d in drives)
            {
                try
                {
                    // Drive strings look like "C:\". Dropping the last character gives the "C:"
                    // form that DeviceID uses.
                    ManagementObject mo = new ManagementObject(String.Format("Win32_LogicalDisk.DeviceID=\"{0}\"", d.Substring(0, d.Length - 1)));
                    mo.Get();
                    // Only fixed disks are listed. Removable, network and optical drives are
                    // skipped.
                    if ((uint)mo["DriveType"] == (uint)DriveType.Fixed)
                    {
                        long totalSize = 0;
                        Int64.TryParse(mo["Size"].ToString(), out totalSize);
                        long freeSpace = 0;
                        Int64.TryParse(mo["FreeSpace"].ToString(), out freeSpace);
                        // Each line reads as drive, file system in parentheses, then total size
                        // and free space, both formatted by Converters.autoConvertBytes.
                        sb.AppendLine(String.Format("{0} ({3}) {1} / {2}", d, Converters.autoConvertBytes(totalSize), Converters.autoConvertBytes(freeSpace), mo["FileSystem"]));
                    }
                }
                catch (Exception)
                {
                    // An error on any one drive discards the lines already built and returns ""
                    // for the whole call.
                    return "";
                }
            }

            return sb.ToString();
        }


        public static RemovableDeviceInfo getRemoveableDeviceInfoByDriveLetter(string driveLetter)
        {
            return getRemoveableDeviceInfoByDriveInfo(new DriveInfo(driveLetter));


        }
        /// <summary>
        /// Follows WMI associations from the logical disk to its partition and then to its physical
        /// drive. It then scans every Win32_DiskDrive instance for the one with that DeviceID to
        /// read its PnP ID, size, maker, model and partition count. The result is the first match.
        /// </summary>
        public static RemovableDeviceInfo getRemoveableDeviceInfoByDriveInfo(DriveInfo driveInfo)
        {

            ManagementObject mo = null;
            string PNPDeviceID = null;
            string[] arrDeviceID = null;




            //check if this is a usb device


            string driveLetter = driveInfo.Name;
            // The drive's Name, such as "E:\", is trimmed to "E:" to match DeviceID.
            mo = new ManagementObject(@"Win32_LogicalDisk.DeviceID='" + driveLetter.TrimEnd(new char[] { '\\' }) + "'");



            //Find the relationship between the logical disk 
            //and the disk partition.


            foreach (ManagementObject b in mo.GetRelated("Win32_DiskPartition"))
            {

                foreach (ManagementObject c in b.GetRelated("Win32_DiskDrive"))
                {

                    //Finally find the relationship between 
                    //the disk drive and the win32_physicalmedia
                    ManagementClass mediaClass = new ManagementClass("Win32_DiskDrive");

                    foreach (ManagementObject m in mediaClass.GetInstances())
                    {

                        if (m["DeviceID"].ToString() == c["DeviceID"].ToString())
                        {
                            PNPDeviceID = m["PnPDeviceID"].ToString();
                            //If this is a USB drive return the serial number
                            //that is embedded in the pnpid
                            if (string.IsNullOrEmpty(PNPDeviceID) || !PNPDeviceID.StartsWith("USBSTOR"))
                            {
                                // The exception is not caught here, so any non-USB storage drive
                                // reaches the caller as an ApplicationException.
                                throw new ApplicationException(driveLetter + " doesn't appear to be USB Device");
                                
                            }
                            //Split by '\' and '&' characters into array.
                            arrDeviceID = PNPDeviceID.Split("\\&".ToCharArray());



                            debugPrintWMI(c);
                            debugPrintWMI(b);
                            debugPrintWMI(m);

                            //Get the second to last element of the array since
                            //this contains our serial
                            string driveSerial = arrDeviceID[arrDeviceID.Length - 2];
                            
                            
                            

                            long capacity = 0;
                            // Worked example: 16,008,609,792 bytes becomes 16 after three integer
                            // divisions by 1000, which truncate before the rounding. Multiplying
                            // by 1024³ then gives 17,179,869,184. A drive under 1,000,000,000
                            // bytes comes out as 0.
                            System.Int64.TryParse(m["Size"].ToString(),out  capacity);

                            //convert byte to gigabyte
                            capacity = (long)Math.Round((double)(capacity / 1000 / 1000 / 1000));
                            capacity *= 1024 * 1024 * 1024;
                            int partitions=1;

                            string manufacturer = m["Manufacturer"].ToString();
                            string model= m["Model"].ToString();


                            
                            // The serial is taken from the second-to-last field of the split PnP
                            // ID. For example, "USBSTOR\DISK&VEN_X&PROD_Y&REV_1\ABC12345&0" gives
                            // "ABC12345". A field shorter than 5 characters is replaced by
                            // manufacturer, model and capacity joined.
                            if(driveSerial.Length<5)
                            {
                                driveSerial = manufacturer + model + capacity;
                            }
                            

                            // On a failed parse, TryParse sets partitions to 0, not the initial 1.
                            System.Int32.TryParse(m["Partitions"].ToString(), out partitions);

                            return new RemovableDeviceInfo()
                            {
                                Serial=driveSerial,
                                Capacity=capacity,
                                Manufacturer=m["Manufacturer"].ToString(),
                                Model=m["Model"].ToString(),
                                Partitions=partitions

                            };


                        }

                    }


                }

            }


            // If we couldn't find a serial number, throw an exception
            throw new System.ArgumentException("The specified drive letter could not be found");
            

            
            

        }


        private static void debugPrintWMI(ManagementObject obj)
        {
        }


        /// <summary>
        /// Reads the name of the first processor from HKLM. The result is "" when the key is
        /// missing and null when the value is absent or not a string.
        /// </summary>
        public static string getProcessorName()
        {
            string cpu = "";
            RegistryKey processorKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", false);
            if (processorKey != null)
            {
                cpu = processorKey.GetValue("ProcessorNameString") as string;
            }
            return cpu;
        }

        public static bool isRunningOnBattery()
        {
            // Offline means no AC power. An Unknown status, or no power status at all (no
            // display, not Windows), is treated as mains power.
            try
            {
                return SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool screenSaverIsActive()
        {
            // Starts at -1 and is overwritten by the call on success. It is read only when result
            // is nonzero.
            int isActive = -1;


            int result = 0;
            try
            {
                result = SystemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref isActive, 0);
            }
            catch (Exception)
            {
                // user32 is not there (not Windows): inconclusive as well.
            }
           
            if (result == 0)
            {
                //inconclusive
                return false;
            }

            // Any nonzero value that the successful call wrote counts as running.
            if (isActive != 0)
            {
                return true;
            }

            return false;


        }

        public static bool computerIsJoinedToDomain()
        {
            string domain="";
            try
            {
                // GetComputerDomain throws when the machine is not in a domain. The catch leaves
                // the domain empty, so the result is false.
                domain=System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name;
            }
            catch(Exception)
            {
                
            }

            return !String.IsNullOrEmpty(domain);
        }

        public static bool folderIsRedirectedToServer(string folderPath)
        {
            try
            {
                // A UNC path such as "\\server\share\docs" has the root "\\server\share", which
                // starts with a backslash. "C:\Users" has the root "C:\", so it gives false, and
                // any exception also gives false.
                return Directory.GetDirectoryRoot(folderPath).StartsWith("\\");
            }
            catch(Exception)
            {
                
            }

            return false;
        }

        /// <summary>
        /// returns first mac address found
        /// </summary>
        /// <returns></returns>
        public static string getFirstMacAddress()
        {
            try
            {
                // Takes the first non-loopback interface in enumeration order, whether it is up,
                // down or virtual. PhysicalAddress.ToString gives hex digits with no separators,
                // such as "001122AABBCC".
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        return nic.GetPhysicalAddress().ToString();
                    }
                }
            }
            catch (Exception)
            {

            }

            return "";


        }

        /// <summary>
        /// determines if the operating system that the software is running on is Windows XP or below
        /// </summary>
        /// <returns></returns>
        public static bool isXPOrLower()
        {
            // Major version 5 covers Windows 2000 (5.0), XP (5.1) and Server 2003 (5.2).
            return Environment.OSVersion.Version.Major <= 5;
        }
    }
}
