/*
 * Zips the whole log directory into one file after appending a settings and system dump to the
 * logs. Every entry point ends in ZipLogFiles, which returns the zip path or an empty string.
 * sendLogs zips into the Resources folder and uploads the result with the bucket and keys carried
 * by the request message. When the zip fails, it reports that through a device debug call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ionic.Zip;

namespace RalraRex.Utilities
{
    public static class LogZip
    {
        /// <summary>
        /// File name example: brand "Acme" at 14:05 UTC on 3 March 2024 gives
        /// LOGS_Acme03032024_14_05.Zip.
        /// </summary>
        public static string ZipLogFilesToDesktop(string brandName)
        {
            // The name is built from UTC time with a backslash separator, so two calls in the same
            // minute produce the same path.
            string outputFile = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\LOGS_" + brandName + DateTime.UtcNow.ToString("ddMMyyyy_HH_mm") + ".Zip";

            return ZipLogFiles(outputFile);
        }

        public static string ZipLogFiles(string outputFile)
        {
            try
            {
                // Writes the settings and system info into the DEBUG_INFO log first so that they
                // end up inside the zip. A failure here is ignored, and zipping goes on.
                Logger.generateDebugLog();
            }
            catch (Exception)
            {
               
            }
            

            try
            {
                using (ZipFile zip = new ZipFile(outputFile))
                {

                    zip.AddDirectory(SystemInfo.getLogDir());
                    zip.Save();

                }
                return outputFile;
            }
            catch (Exception)
            {
                // An empty string marks failure, and sendLogs tests for it.
                return "";
            }



        }

        public static string ZipLogFilesToTempFolder()
        {


            // Trimming the trailing backslash keeps the join single. For example,
            // "C:\App\Resources\" becomes "C:\App\Resources\autoLog_03032024_14_05.Zip".
            string path = SystemInfo.getResourceDir().TrimEnd(new char[] { '\\' });
            string zipFileName = "\\autoLog_";

            DateTime time = DateTime.UtcNow;

            string zipFilePath = path + zipFileName + time.ToString("ddMMyyyy_HH_mm") + ".Zip";
            return ZipLogFiles(zipFilePath);

        }

        /// <summary>
        /// sends logs automatically using settings retrieved from MPCB
        /// </summary>
        /// <returns></returns>
        public static bool sendLogs(RalraRex.Push.LogRequestMessage logRequestMessage)
        {
            try
            {
                Logger.generateDebugLog();
            }
            catch (Exception ex)
            {
                // Unlike ZipLogFiles, this path records the dump failure to the log before going
                // on to zip.
                Logger.logException(ex, Logger.LogFile.DEBUG_INFO);
            }
            
            try
            {
                string computerID = CyteRix.GlobalSettings.Settings.GetSetting(CyteRix.GlobalSettings.Settings.SettingKey.ComputerSourceID).value;
                string userID = CyteRix.GlobalSettings.Settings.GetSetting(CyteRix.GlobalSettings.Settings.SettingKey.UserID).value;

                //do zip
                string zipFilePath = ZipLogFilesToTempFolder();

                if (!string.IsNullOrEmpty(zipFilePath))
                {

                    // True is returned as soon as the upload call comes back without an exception.
                    // Any exception from the settings, the zip or the upload falls through to
                    // false.
                    EvveLio.DataTransfer.LogUploader.uploadLogsToS3(zipFilePath, logRequestMessage.log_bucket, userID, computerID, logRequestMessage.aws_key_id, logRequestMessage.aws_secret_key);
                    return true;

                }
                else
                {
                    //report error here
                    using (MPBClient client = new MPBClient())
                    {
                        // The item carries the "sent_logs" name with the current UTC time and an
                        // empty value.
                        client.sendDeviceDebug(new List<EvveLio.Request.RequestObjects.DeviceDebugListItem>() { new EvveLio.Request.RequestObjects.DeviceDebugListItem("sent_logs", DateTime.UtcNow, "") });
                        
                    }
                }

                
                

            }
            catch (Exception)
            {
            }

            return false;
            
        }
    }
}
