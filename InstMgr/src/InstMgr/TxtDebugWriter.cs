/*
 * Appends diagnostic text to debug.txt in this assembly's folder. The file is opened, written and
 * closed on each call. Writing happens only while debugMode is true, and any I/O error is
 * swallowed.
 */
using System;
using System.IO;
using System.Reflection;

namespace InstMgr
{
    static class TxtDebugWriter
    {
        /// <summary>
        /// Used to turn this off for release build
        /// </summary>
        public static bool debugMode = true;
        /// <summary>
        /// Prints debug info to a text file.
        /// </summary>
        /// <param name="ex"></param>
        public static void OutputException(Exception ex)
        {
            if (debugMode == false)
            {
                return;
            }

            try
            {
                // Opens in append mode, so entries build up across runs and the file is created if
                // missing.
                TextWriter tw = new StreamWriter(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\debug.txt", true);
                tw.WriteLine("--------------begin debug--------------");
                tw.WriteLine(ex.Message);
                tw.WriteLine(ex.StackTrace);
                // Walks the whole InnerException chain, writing each message and stack trace after
                // the outer one, so a wrapped error shows every level between the markers.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                    tw.WriteLine(ex.Message);
                    tw.WriteLine(ex.StackTrace);
                }
                tw.WriteLine("--------------end debug--------------");
                tw.Flush();
                tw.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Used to write a quick message to the debug file.
        /// </summary>
        /// <param name="message"></param>
        public static void outputMessage(string message)
        {
            if (debugMode == false)
            {
                return;
            }

            try
            {
                TextWriter tw = new StreamWriter(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\debug.txt", true);
                // The UTC timestamp is formatted with the current culture, so the date layout can
                // differ between machines.
                string msg = DateTime.UtcNow + " - " + message;
                tw.WriteLine(msg);
                tw.Flush();
                tw.Close();
            }
            catch (Exception) { }
        }
    }
}
