using System;
using System.Management;
using RalraRex.Utilities;
using Microsoft.Win32;

namespace RalraRex
{
	public class Hardware
	{
		public string CPUID()
		{
			try
			{
				string strID;
				strID = "1234567891234567";
				//create an instance of the Managemnt Class with the
				//Win32_Processor Class
				ManagementClass mc = new ManagementClass("win32_processor");
				ManagementObjectCollection moc = mc.GetInstances();
				//in this Managemnt Class we only need the ProcessorId
				foreach (ManagementObject mo in moc)
				{
					// Only the first processor that yields an id is used. The loop breaks after
					// one read, whether or not the read succeeds.
					if (strID == "1234567891234567")
					{
						try
						{
							strID = mo.Properties["processorID"].Value.ToString();
							break;
						}
						catch (Exception)
						{
							break;
						}
					}
				}
				return strID;
			}
			catch (Exception)
			{
				// Any WMI failure returns the same fallback id, so getUniqueID still has a string
				// long enough to slice.
				return "1234567891234567";
			}
		}

		public string VolumeSerial(string drive)
		{
			//this function retrieves the serial number of a given drive over WMI
			try
			{
				//create an instance of the Win32_LogicalDisk class
				ManagementObject mydisk = new ManagementObject("win32_logicaldisk.deviceid=\"" + drive + ":\"");

				mydisk.Get();
				string strVolume = mydisk["VolumeSerialNumber"].ToString();

				mydisk.Dispose();
				return strVolume;
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.CORE);
				// An empty serial still gives an id, just with nothing between the two dashes.
				return "";
			}
		}

		public string getUniqueID()
		{
			return getUniqueID("");
		}

		public string getUniqueID(string drive = "")
		{
			string strHardwareID;
			// A null or empty drive means the system drive is used.
			if (string.IsNullOrEmpty(drive))
			{
				try
				{
					drive = Environment.ExpandEnvironmentVariables("%SystemDrive%");
				}
				catch (Exception)
				{
					return "";
				}
			}
			// "C:" or "C:\" is reduced to the bare letter, because VolumeSerial appends the colon
			// itself.
			if (drive.IndexOf(":") == 1)
			{
				drive = drive[0].ToString();
			}
			string strVolnum = VolumeSerial(drive);
			string strCPUNum = CPUID();
			// The id is cut into three slices and the volume serial sits between dashes. With the
			// 16-character fallback, characters 13 to 15 come first, then characters 1 to 4, then
			// 4 to 7. An id shorter than 13 characters throws here.
			strHardwareID = strCPUNum.Substring(13) + strCPUNum.Substring(1, 4) + "-" + strVolnum + "-" + strCPUNum.Substring(4, 4);
			return strHardwareID;
		}
	}
}
