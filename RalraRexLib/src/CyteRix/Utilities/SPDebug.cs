/*
 * Turns two optional debug switches on when marker files exist in the directory that
 * SystemInfo.getAppPath returns. Only the presence of each file is checked, never its content.
 */
using System;
using RalraRex.Utilities;
using System.IO;

namespace CyteRix.Utilities
{
    static class SPDebug
    {
        static bool _fullTrace;
        static bool fullTraceFileChecked;

        /// <summary>
        /// Any error from the path lookup or the existence check gives false, the same as a missing
        /// file.
        /// </summary>
        public static bool allowSpecialDebug()
        {
            try
            {
                if (File.Exists(Path.Combine(SystemInfo.getAppPath(), "jah99342rur9r99h439t03h4.debug")))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                
            }

            return false;
        }

        public static bool FullTrace
        {
            get
            {
                if (!fullTraceFileChecked)
                {
                    if (File.Exists(Path.Combine(SystemInfo.getAppPath(), "fulltrace.txt")))
                    {
                        // Once the file has been seen, the flag stays true for the rest of the
                        // process, even if the file is later removed.
                        _fullTrace = true;
                    }
                }
                    
                return _fullTrace;
            }
        }

        
    }
}
