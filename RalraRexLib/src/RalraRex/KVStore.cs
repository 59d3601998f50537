/*
 * Stores and reads string values in the settings database under fixed keys. Each call opens its
 * own DataController and disposes it afterwards.
 */
using System;
using Newtonsoft.Json;
using System.Data.SQLite;
using RalraRex.Database;
using RalraRex.DatabaseV2;

namespace RalraRex
{
    public class KVStore
    {
        /// <summary>
        /// Keys are stored by their enum name, so renaming a member changes which stored row it
        /// reads.
        /// </summary>
        public enum KVKey
        {
            TrayStatus,
            LastBackupComplete,
            BackedUpFiles,
            BackedUpFileSize,
            RemainingFiles,
            RemainingFileSize,
            SplashCaption,
            SplashDescription,
            NickBFiles,
            ResumeRequired,
            RiskFilesSent,
            WaitingForConnection,
            ManualPauseState,
            ScreenSaverActive,
            DefaultHTTP,
            TokenType,
            SetDefaultExplorerIntegrationSettings,
            MigratedToUtc,
            sync_no_prior_info,
            sync_indexer_status
        }

        /// <summary>
        /// Initialized on first use of the class, which creates the settings database if it is
        /// missing.
        /// </summary>
        private static string dbPath = RalraRex.Database.DBUtils.getSettingsDBPath();
        
        /// <summary>
        /// KVKey.TrayStatus loads the row with key "TrayStatus"; Load fills in the value.
        /// </summary>
        public static KeyValueStore GetValue(KVKey key)
        {
            DataController dc = new DataController(dbPath, DB.settings);
            KeyValueStore ret = new KeyValueStore()
            {
                Key = key.ToString()
            };
            ret.Load(dc);
            dc.Dispose();
            return ret;
        }

        /// <summary>
        /// Returns the result of Save, or 0 when any step throws.
        /// </summary>
        public static int SetValue(KVKey key, string value)
        {
            try
            {
                DataController dc = new DataController(dbPath, DB.settings);
                KeyValueStore kvs = new KeyValueStore();

                kvs.Populate(key.ToString(), value);
                int result = kvs.Save(dc);
                dc.Dispose();

                return result;
            }
            catch(Exception)
            {
                return 0;
            }   
        }
    }
}
