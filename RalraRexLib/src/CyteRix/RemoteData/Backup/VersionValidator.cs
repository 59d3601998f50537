/*
 * Runs a background loop that repeatedly takes up to 20 due rows from the version_queue table,
 * asks the server through MPBClient whether each queued file version is valid, and sorts the
 * answers three ways. Valid rows are written into the signature cache and file_journal in paired
 * transactions, then deleted from the queue. Invalid rows have their file's hash, signature hash,
 * size and mtime recomputed from disk and are re-uploaded, and accepted uploads go through the
 * same recording path. Rows answered with Error, or that fail to record or re-upload, have
 * validateAfter pushed five minutes ahead and are deleted once their requestTime is more than six
 * hours old. startValidator and stopValidator share the _quit flag that the loop checks between
 * batches.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Data.SQLite;
using RalraRex;
using RalraRex.DatabaseV2;
using RalraRex.Utilities;
using EvveLio.Request.RequestObjects;
using EvveLio.Request.RequestObjects.File;
using EvveLio.Async;
using EvveLio.Utilities;
using System.IO;
using CyteRix.DatabaseV2;

using CyteRix.NetworkAccess.ImpersonatedExecution;

namespace CyteRix.RemoteData.Backup
{
    public class VersionValidator
    {
        // thread generation, initialization, and other functions
        private bool _quit;
        public VersionValidator()
        {
        }

        public void startValidator()
        {
            // Cleared before the thread starts so a validator that was stopped can be started
            // again; each call starts another thread.
            this._quit = false;
            try
            {
                // A background thread does not keep the process alive when the application exits.
                new Thread(new ThreadStart(validate)) { Name = "versionValidationThread", IsBackground = true }.Start();

            }
            catch (Exception) { }
        }

        public void stopValidator()
        {
            // Only sets the flag; it does not wait for the worker thread to end.
            this._quit = true;
        }

        // these methods do the actual work
        private void validate()
        {
            // One client serves every batch and is disposed when the loop ends.
            using (MPBClient client = new MPBClient())
            {
                while (!this._quit)
                {
                    try
                    {
                        // Each batch runs inside its own ThreadImpersonation scope, which is
                        // disposed after the batch even when it throws.
                        using (ThreadImpersonation context = new ThreadImpersonation())
                        {
                            validationProcess(client);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.logException(ex, Logger.LogFile.QUEUE_VERSION);
                        // A failed batch waits two seconds before the next attempt, so a lasting
                        // error does not spin the loop.
                        Sleeper.Sleep(2000);
                    }
                }
            }
        }

        /// <summary>
        /// Selects rows whose validateAfter lies before now, oldest requestTime first, at most 20
        /// per batch, and sends them to the server in one request.
        /// </summary>
        private void validationProcess(MPBClient client)
        {
            // obtain a batch of resourceIds to validate
            List<version_queue> items = CollectionQueries.GetQueryResult(
                string.Format("SELECT * FROM version_queue WHERE validateAfter < {0} ORDER BY requestTime LIMIT 20;", StackCommon.Timestamp(DateTime.UtcNow)),
                DB.version_queue,
                typeof(version_queue)).ConvertAll(new Converter<object, version_queue>(o => { return o as version_queue; }));

            if (items == null || items.Count == 0)
            {
                // With nothing due the method idles ten seconds before returning, so the outer
                // loop does not query the database without pause.
                Sleeper.Sleep(10000);
                return;
            }

            // Gives each request item a key in batch order: three rows get "a0", "a1" and "a2".
            int ikey = 0;
            Dictionary<string, version_queue> itemLookup = new Dictionary<string, version_queue>();
            List<FileValidateVersionRequestItem> uploadPayload = items.ConvertAll(new Converter<version_queue, FileValidateVersionRequestItem>(o =>
            {
                FileValidateVersionRequestItem ret = new FileValidateVersionRequestItem();
                ret.checksum = o.checksum;
                ret.ikey = "a" + ikey++;
                ret.resource_id = o.resourceId;
                ret.sighash = o.sighash;
                ret.version_number = o.version;

                return ret;
            }));

            foreach (version_queue item in items)
            {
                // Server answers name rows by resource_id, so responses are matched back through
                // this map; if two rows share a resourceId, the later row is the one kept.
                itemLookup[item.resourceId] = item;
            }

            // request resourceId validations from the server
            FileValidateVersionResponse result = client.validateQueuedVersion(uploadPayload);

            // sort the items
            List<version_queue> failedItems = new List<version_queue>();
            List<version_queue> queuedItems = new List<version_queue>();
            List<version_queue> completeItems = new List<version_queue>();
            // A resource_id not in this batch throws from the lookup, which ends the batch through
            // the catch in validate. Results other than the three handled values leave their rows
            // untouched, so those rows are fetched again in a later batch.
            foreach (FileValidateVersionReponseItem item in result.files)
            {
                switch (item.operation_result)
                {
                    case OperationResult.Valid:
                        completeItems.Add(itemLookup[item.resource_id]);
                        break;
                    case OperationResult.Invalid:
                        failedItems.Add(itemLookup[item.resource_id]);
                        break;
                    case OperationResult.Error:
                        queuedItems.Add(itemLookup[item.resource_id]);
                        break;
                    default:
                        break;
                }
            }

            // process each cateogry of resourceIds
            processCompleteItems(completeItems);
            // Runs after the valid rows are recorded; re-uploaded rows are recorded through
            // processCompleteItems from inside this call.
            processFailedItems(failedItems, client);
            processQueuedItems(queuedItems);
        }

        /*
         * Method records the validated versions in the signature cache and
         * the file_journal. Method then handles expunging the versionQueue of
         * these items.
         */
        private void processCompleteItems(List<version_queue> items)
        {
            if (items == null || items.Count <= 0)
            {
                return;
            }

            try
            {
                // Each connection comes from the controller for its database and is opened only if
                // not already open.
                using (SQLiteConnection signatureDb = StandardQueries.getControllerFromType(DB.sig_cache).db)
                {
                    // ensure signature cache database is open
                    if (signatureDb.State != System.Data.ConnectionState.Open)
                        signatureDb.Open();

                    using (SQLiteConnection fileDb = StandardQueries.getControllerFromType(DB.file_cache).db)
                    {
                        // ensure file cache database is open
                        if (fileDb.State != System.Data.ConnectionState.Open)
                            fileDb.Open();

                        // Two separate transactions, one per database, so each file's signature
                        // row and journal update are committed together with the rest of the
                        // batch.
                        using (SQLiteTransaction sigTransaction = signatureDb.BeginTransaction())
                        using (SQLiteTransaction fileTransaction = fileDb.BeginTransaction())
                        using (SQLiteCommand sigCommand = signatureDb.CreateCommand())
                        using (SQLiteCommand file_journalCommand = fileDb.CreateCommand())
                        {
                            try
                            {
                                // prepare our commands
                                sigCommand.CommandText =
                                    "INSERT OR REPLACE INTO [signature] " +
                                    "([hash], [sig], [resourceId], [sigHash]) " +
                                    "VALUES (?,?,?,?);";
                                // Positional parameters follow the column order: hash, sig,
                                // resourceId, sigHash.
                                SQLiteParameter p1 = sigCommand.CreateParameter();
                                SQLiteParameter p2 = sigCommand.CreateParameter();
                                SQLiteParameter p3 = sigCommand.CreateParameter();
                                SQLiteParameter p4 = sigCommand.CreateParameter();
                                sigCommand.Parameters.AddRange(new SQLiteParameter[] { p1, p2, p3, p4 });

                                file_journalCommand.CommandText =
                                    "UPDATE [file_journal] SET [hash]=?, [size]=?, [mtime]=? " +
                                    "WHERE [resourceId]=?;";
                                // These fill hash, size, mtime and, for the WHERE clause,
                                // resourceId.
                                SQLiteParameter p5 = file_journalCommand.CreateParameter();
                                SQLiteParameter p6 = file_journalCommand.CreateParameter();
                                SQLiteParameter p7 = file_journalCommand.CreateParameter();
                                SQLiteParameter p8 = file_journalCommand.CreateParameter();
                                file_journalCommand.Parameters.AddRange(new SQLiteParameter[] { p5, p6, p7, p8 });

                                foreach (version_queue item in items)
                                {
                                    // The same parameter objects are reused for every row;
                                    // checksum feeds both hash columns and resourceId both key
                                    // columns.
                                    p1.Value = p5.Value = item.checksum;
                                    p2.Value = item.signature;
                                    p3.Value = p8.Value = item.resourceId;
                                    p4.Value = item.sighash;
                                    p6.Value = item.size;
                                    p7.Value = item.mtime;

                                    sigCommand.ExecuteNonQuery();
                                    // The UPDATE changes only an existing file_journal row; a
                                    // resourceId with no journal row updates nothing without
                                    // raising an error.
                                    file_journalCommand.ExecuteNonQuery();
                                }

                                sigTransaction.Commit();
                                fileTransaction.Commit();
                            }
                            catch (Exception)
                            {
                                // After a rollback the exception is rethrown, so expungeItems
                                // below is skipped and the rows stay queued to be recorded later.
                                sigTransaction.Rollback();
                                fileTransaction.Rollback();
                                throw;
                            }
                        }
                    }
                }

                // Reached only after both commits succeed, so queue rows are removed only once
                // their versions are recorded.
                expungeItems(items);
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.QUEUE_VERSION);
                // Rows that could not be recorded wait like undecided ones rather than being
                // fetched again at once.
                processQueuedItems(items);
            }
        }

        /*
         * Method handles updating local signatureCache signatures and file_journal
         */
        private void processFailedItems(List<version_queue> items, MPBClient client)
        {
            if (items == null || items.Count <= 0)
            {
                return;
            }

            try
            {
                List<version_queue> completeItems = new List<version_queue>();
                foreach (version_queue item in items)
                {
                    try
                    {
                        // Recomputes the file hash, signature hash and length from the file at
                        // item.path as it is on disk now.
                        Duplicati.Library.SharpRSync.Streaming.GenerateSigResult newSig =
                            Duplicati.Library.SharpRSync.Streaming.Helper.generateSignature(item.path, true, true, "");
                        item.checksum = newSig.fileHash;
                        item.sighash = newSig.sigHash;
                        item.size = newSig.fileLength;

                        FileInfo info = new FileInfo(item.path);
                        // The mtime is stored as the ToBinary form of the local LastWriteTime.
                        item.mtime = info.LastWriteTime.ToBinary();

                        // Complete and Duplicate both count as success; any other result leaves
                        // the item out of completeItems.
                        FileStoreVersionResponseItem result = client.uploadFileVersion(item.path, item.resourceId, item.checksum, item.sighash, item.size);
                        if (result.operation_result == OperationResult.Complete || result.operation_result == OperationResult.Duplicate)
                            completeItems.Add(item);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one file is logged and does not stop the remaining files.
                        Logger.logException(ex, Logger.LogFile.QUEUE_VERSION);
                    }
                }

                // The item objects now carry the recomputed checksum, sighash, size and mtime, so
                // these new values are what gets recorded.
                processCompleteItems(completeItems);
                // An item whose re-upload threw or was rejected stays queued and waits like an
                // undecided one, so it is retried later.
                processQueuedItems(items.FindAll(item => !completeItems.Contains(item)));
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.QUEUE_VERSION);
            }
        }

        /*
         * Method handles resetting the validateAfter fields for needed updates 
         */
        private void processQueuedItems(List<version_queue> items)
        {
            if (items == null || items.Count <= 0)
            {
                return;
            }

            try
            {
                List<version_queue> expungeKeys = new List<version_queue>();
                foreach (version_queue item in items)
                {
                    // Age is measured from requestTime: a row requested seven hours ago is
                    // deleted, while one requested five hours ago is kept and delayed.
                    if ((DateTime.UtcNow - StackCommon.Timestamp(item.requestTime)).TotalHours > 6)
                    {
                        // keys are expunged after they have been queued for more than 6 hours
                        expungeKeys.Add(item);
                    }
                }

                // The UPDATE that follows still lists the deleted ids, which simply match no rows.
                expungeItems(expungeKeys);
                // Sets validateAfter to five minutes from now, so the batch query in
                // validationProcess skips these rows until then.
                StandardQueries.executeNonQuery(
                    string.Format("UPDATE [version_queue] SET [validateAfter] = {0} WHERE [resourceId] IN({1})",
                        StackCommon.Timestamp(DateTime.UtcNow.AddMinutes(5)), ObjectUtils.csvFromObjectCollection(items.ToArray(), "resourceId", true)), DB.version_queue);
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.QUEUE_VERSION);
            }
        }

        /*
         * Method used to handle expunging version_queue items from the database
         */
        private void expungeItems(List<version_queue> items)
        {
            if (items == null || items.Count <= 0)
            {
                return;
            }

            // The delete goes by resourceId, so every queue row sharing that resourceId is
            // removed.
            StandardQueries.executeNonQuery(string.Format("DELETE FROM version_queue WHERE resourceId IN({0});", ObjectUtils.csvFromObjectCollection(items.ToArray(), "resourceId", true)), DB.version_queue);
        }

        /// <summary>
        /// Removes queue rows for resource ids given as plain strings, using the same delete as
        /// expungeItems.
        /// </summary>
        public static void expungeVersionQueueItems(List<string> resourceIds)
        {
            StandardQueries.executeNonQuery(string.Format(
                "DELETE FROM version_queue WHERE resourceId IN({0});",
                Converters.getCSVFromStringList(resourceIds, true)), DB.version_queue);
        }
    }
}
