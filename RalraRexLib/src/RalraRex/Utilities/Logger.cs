/*
 * Appends timestamped entries to one log file per source in the log directory, named after the
 * LogFile value, such as SYNC.log. Both logException and logMessage pass through the same gate of
 * debugMode and isFilteredType. Both then let getLogFilePath roll an oversized file to a _prev
 * copy, and append under LOG_LOCK, swallowing every write error. generateDebugLog writes the
 * settings table and then the system information into DEBUG_INFO.
 */
using System;
using System.Text;
using System.IO;
using System.Security.AccessControl;
using RalraRex.DatabaseV2;
using System.Data.SQLite;
using System.Data;
using CyteRix.Utilities;

namespace RalraRex.Utilities
{
    public static class Logger
    {

        /// <summary>
        /// On by default. Setting it to false makes logException and logMessage return at once.
        /// </summary>
        public static bool debugMode = true;
        /// <summary>
        /// 5 MiB is 5,242,880 bytes. A file larger than this is moved aside on the next write to
        /// its source.
        /// </summary>
        private const long MAX_LOGFILE_SIZE = 5L * 1024 * 1024;

        /// <summary>
        /// Held while an entry is written, so that the entries of two threads do not mix.
        /// </summary>
        private static readonly object LOG_LOCK = new object();

        /// <summary>
        /// Each name becomes a file name, so renaming a value moves that source's entries to a new
        /// file.
        /// </summary>
        public enum LogFile
        {
            COLLECTION_QUERIES=0,STACK_BASE=1,APPLICATION=2,STANDARD_QUERIES=3,SIGNUP_WIZ=4,SERVICE=5,INDEXER=6,FILE_MANAGEMENT=7,UPDATER=8,RESOURCE_LIMITS=9,QUEUE_MARSHALL=10,BACKUP=11,SETTINGS=12,CORE=13,PROGRESS=14
            ,POWER_MANAGEMENT=15,DEBUG_INFO=16,DRAG_DROP=17,RTOOL=18,REMOTING=19,GHOST=20,SYNC=21,PUSH=22,RESTORE=23,KEYCACHE=24,SHELL=25,OVERLAY=26,PERF_MON=27
            ,POPUPS=28,AUTH=29,QUEUE_VERSION=30,BACKUP_UNHANDLED=31,BACKUP_QUEUES=32,BACKUP_LOCKS=33,COMPLETE_PROCESSOR=34,ZIP_QUEUES=35,ZIP_QUEUES_IN=36
            ,ZIP_QUEUES_OUT=37,FILE_ACCESS_ERRORS=38, ELEVATED_PRIVILEGES=39,UTC_MIGRATION=40,NETWORK_SHARES=41,SERVICE_STARTER=42,FOOTER=43,SERVICE_INSTALLER=44
            
        };

        /// <summary>
        /// Builds the whole entry in memory first, then appends it in one write, so one exception
        /// is never split across other entries.
        /// </summary>
        public static void logException(Exception ex,LogFile source)
        {

            if (!debugMode) return;


            if (isFilteredType(source))
                return;



            StringBuilder sb = new StringBuilder();

            try
            {
                // UTC first, then local time in parentheses, each to four fractional-second
                // digits.
                sb.AppendLine(DateTime.UtcNow.ToString("dd-MM-yyyy HH:mm:ss:ffff") + "(" + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss:ffff") + ") >>--------------EXCEPTION--------------");
            }
            catch (Exception)
            {
                sb.AppendLine("time error -----------EXCEPTION--------------");
            }
            
            try
            {
                sb.AppendLine(ex.ToString());
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);

                // Walks the inner-exception chain outermost first, appending each level in the
                // same three-line form.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                    sb.AppendLine(ex.ToString());
                    sb.AppendLine(ex.Message);
                    sb.AppendLine(ex.StackTrace);

                }
                // If anything above throws, the catch keeps the lines already appended, and the
                // partial entry is still written.
                sb.AppendLine(source + "<<--------------------------------------");
            }
            catch (Exception)
            {
            }
            


            try
            {
                // FileShare.ReadWrite lets several writers and readers keep the file open at once.
                // The file is opened to append data alone, so each write lands at the file's end as
                // it is then, also when another process has written there since.
                lock (LOG_LOCK)
                using (FileStream fs = new FileStream(getLogFilePath(source), FileMode.Append, FileSystemRights.AppendData, FileShare.ReadWrite, 4096, FileOptions.None))
                {
                    using (TextWriter tw = new StreamWriter(fs))
                    {
                        // The built text already ends in a newline, so WriteLine leaves a blank
                        // line between exception entries.
                        tw.WriteLine(sb.ToString()); 
                    }
                    
                }
            }
            catch (Exception)
            {
                //do nothing here... this whole process can fail and we dont want to crash doing it
            }
            
            
        }

        public static void logMessage(string message,LogFile source)
        {

            if (!debugMode) return;

            if (isFilteredType(source))
                return;


            try
            {
                // A sample line reads "03-03-2024 14:05:09:1234 (03-03-2024 15:05:09:1234) -
                // text", with UTC first and local time second.
                string logMessage = string.Format("{0:dd-MM-yyyy HH:mm:ss:ffff} ({1:dd-MM-yyyy HH:mm:ss:ffff}) - {2}", DateTime.UtcNow, DateTime.Now, message);

                // getLogFilePath runs inside the lock, so a rollover and the append that follows
                // it are not interleaved with another thread in this process.
                lock (LOG_LOCK)
                using (FileStream fs = new FileStream(getLogFilePath(source), FileMode.Append, FileSystemRights.AppendData, FileShare.ReadWrite, 4096, FileOptions.None))
                {
                    using (TextWriter tw = new StreamWriter(fs))
                    {
                        tw.WriteLine(logMessage);
                    }
                }
            }
            catch (Exception)
            {
                    
            }
            
        }

        /// <summary>
        /// Every listed case and the fall-through return false, so no source is filtered at
        /// present.
        /// </summary>
        private static bool isFilteredType(LogFile source)
        {
            
            switch (source)
            {
                case LogFile.COLLECTION_QUERIES:
                    return false;
                case LogFile.ZIP_QUEUES:
                    return false;

                case LogFile.ZIP_QUEUES_IN:
                    return false;

                case LogFile.ZIP_QUEUES_OUT:
                    return false;



            }

            

            return false;
        }

        /// <summary>
        /// For SYNC, this gives log\SYNC.log, with the archive at log\SYNC_prev.log.
        /// </summary>
        private static string getLogFilePath(LogFile source)
        {

            string logDir = SystemInfo.getLogDir();

            string path = Path.Combine(logDir, source.ToString());

            string extension = ".log";

            string logFilePath = path + extension;
            string archiveLogFile = path + "_prev" + extension;

            if (File.Exists(logFilePath))
            {
           
                try
                {
                    FileInfo fi = new FileInfo(logFilePath);
                    // Only one previous file is kept: the old _prev copy is deleted and the
                    // current file takes its place. The next append then creates a fresh file. If
                    // the delete or the move fails, the same path is returned, and writing
                    // continues into the large file.
                    if (fi.Length > MAX_LOGFILE_SIZE)
                    {

                        //allot for archiving

                        if (File.Exists(archiveLogFile))
                        {
                            File.Delete(archiveLogFile);
                        }

                        File.Move(logFilePath, archiveLogFile);



                    }
                }
                catch (Exception)
                {
                    
                }
            }

            return logFilePath;
        }

        /// <summary>
        /// Nothing is caught here, so a database error stops the call before the system info is
        /// logged. The LogZip callers wrap it.
        /// </summary>
        public static void generateDebugLog()
        {
            logSettingsTable();
            logSystemInfo();
        }

        private static void logSettingsTable()
        {

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SETTINGS DATA:");

            using (SQLiteCommand cmd = StandardQueries.getControllerFromType(DB.settings).GetEmptyCommand())
            {
                cmd.CommandText = "SELECT * FROM settings;";
                cmd.CommandType = CommandType.Text;
                using (SQLiteDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {

                        // Column 0 is written as the name and column 1 as the value, one line per
                        // settings row.
                        sb.AppendLine(string.Format("{0} = {1}", dr.GetValue(0), dr.GetValue(1)));
                    }
                }
            }
            // The whole dump goes into DEBUG_INFO as a single timestamped entry.
            logMessage(sb.ToString(), LogFile.DEBUG_INFO);


        }

        private static void logSystemInfo()
        {

            // Constructing the object runs all the WMI and registry queries, so this call can be
            // slow.
            MySystemInformation info = new MySystemInformation();
            logMessage(info.ToString(), LogFile.DEBUG_INFO);
        }
    }
}
