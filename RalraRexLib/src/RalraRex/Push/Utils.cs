/*
 * Opens the local folder that a resource id maps to, off the caller's thread. The public method
 * starts a lowest-priority thread that runs the private overload. That overload looks the id up in
 * file_journal, strips a leading sync-folder tag or this computer's source tag from the stored
 * path, and starts a process on the path only if a directory exists there. Every failure is caught
 * and dropped, so callers get neither a result nor an error.
 */
using System;
using System.Threading;
using System.IO;
using RalraRex.Database;
using RalraRex.DatabaseV2;
using Database=RalraRex.Database;

using System.Diagnostics;



namespace RalraRex.Push
{
    public static class Utils
    {

        public static void shellOpenFolderByResourceId(string resourceId)
        {
            try
            {
                // The method group binds to the private object overload, which fits
                // ParameterizedThreadStart, and Start passes resourceId to it.
                new Thread(shellOpenFolderByResourceId) { Name= "shellOpenFolderThread", Priority= ThreadPriority.Lowest }.Start(resourceId);
            }
            catch (Exception )
            {
            }
        }
        private static void shellOpenFolderByResourceId(object param)
        {
            // A null argument ends the thread without doing anything.
            if (param == null)
                return;
            try
            {
                string resourceId = param.ToString();
                //resolve the resourceId to path+filename
                string likePattern = resourceId.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
                // Backslash is escaped first so the escapes added for % and _ are not doubled. For
                // example, a_b%c becomes a\_b\%c, which with ESCAPE '\' matches the id literally
                // rather than as a pattern.
                string fullPath=StandardQueries.executeScalarString("SELECT path || fileName AS fullPath FROM file_journal WHERE resourceId like '" + DBUtils.sqliteEscapeString(likePattern) + "' ESCAPE '\\';", DB.file_cache);
                //is the resource for a syncfolder item?  or remote drive?
                // if syncfolder or remote drive, cut the tags
                if (fullPath.StartsWith("{syncfolder}\\"))
                {
                    // For example, {syncfolder}\Docs becomes Docs.
                    fullPath = fullPath.Substring("{syncfolder}\\".Length,fullPath.Length-"{syncfolder}\\".Length);
                }
                else
                {
                    // The tag is built from the ComputerSourceID setting, so only paths tagged
                    // with this computer's source are stripped.
                    string computerTag = "{source:" + CyteRix.GlobalSettings.Settings.GetSetting(CyteRix.GlobalSettings.Settings.SettingKey.ComputerSourceID).value + "}\\";
                    if(fullPath.StartsWith(computerTag))
                    {
                        fullPath = fullPath.Substring(computerTag.Length, fullPath.Length - computerTag.Length);
                    }

                }

                //validate the folder exists
                if (Directory.Exists(fullPath))   
                    //open folder in explorer
                    Process.Start(fullPath);

            }
            catch (Exception)
            {
            }

        }

        
    }
}
