/*
 * Wraps one SQLite connection to a database file and opens it when a command is requested. Errors
 * from creating, opening and closing it are logged or swallowed rather than thrown, so callers see
 * them only as a closed connection or a failed command.
 */
using System;
using System.Data.SQLite;

namespace RalraRex
{
    using RalraRex.Utilities;

    using RalraRex.DatabaseV2;

    public class DataController : IDisposable
    {
        public SQLiteConnection db;
        private DB _database;

        public DataController(string databaseLocation, DB database)
        {
            this._database = database;
            try
            {
                // If building the connection throws, the error is discarded and db stays null.
                this.db = new SQLiteConnection("Data Source=" + databaseLocation);
            }
            catch (Exception)
            {
            }
        }

        public SQLiteCommand GetEmptyCommand()
        {
            if (this.db.State == System.Data.ConnectionState.Closed)
            {
                this.OpenDB();
            }

            try
            {
                var empty = this.db.CreateCommand();
                // CommandTimeout is in seconds, so a query may run for 1000 seconds before it is
                // abandoned.
                empty.CommandTimeout = 1000;
                return empty;
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.STANDARD_QUERIES);
                // The fallback command has no connection, so executing it fails later in the
                // caller.
                return new SQLiteCommand();
            }
        }

        public void OpenDB()
        {
            try
            {
                this.db.Open();
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.STANDARD_QUERIES);
                return;
            }
        }

        public bool CloseDB()
        {
            try
            {
                this.db.Close();
                // Returns true only if the connection is actually closed afterwards.
                return this.db.State == System.Data.ConnectionState.Closed;
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Close runs before Dispose, and any error from Dispose is discarded.
            this.CloseDB();
            if (this.db != null)
            {
                try
                {
                    this.db.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
