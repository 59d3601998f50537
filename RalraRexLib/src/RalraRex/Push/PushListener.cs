/*
 * Subscribes to one push channel on a background thread, turns each incoming JSON envelope into a
 * typed message and raises it through an event; it can also read channel history to find the
 * latest message of a given kind. start records the channel and a PushType mask and launches
 * listen, which keeps calling Subscribe with ReceiveMessage as the callback until stop sets
 * _abort. ReceiveMessage parses a PushedObject and drops types outside the mask. It then parses
 * the data into the matching message class and hands it to an On… method that raises the event.
 * getHistory fills historyCache, which the getMostRecent methods read before falling back to a
 * fresh fetch of 50 entries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RalraRex.Utilities;
using Newtonsoft.Json;

namespace RalraRex.Push
{
    public class PushListener
    {
        /// <summary>
        /// Holds the list built by the last getHistory call whose History request did not throw.
        /// The three getMostRecent methods fetch only when it is empty, so once it is filled it is
        /// reused whatever channel they are given, until another getHistory call replaces it.
        /// </summary>
        private List<PushedObject> historyCache;

        private Thread listenThread;
        private string channel;
        /// <summary>
        /// Written by stop on the caller's thread and read by listen and ReceiveMessage on other
        /// threads, hence volatile; start clears it.
        /// </summary>
        private volatile bool _abort;
        /// <summary>
        /// Bit mask of PushType values that ReceiveMessage lets through; set by start.
        /// </summary>
        private PushType listenFlags;
        /// <summary>
        /// Pause between Subscribe attempts in listen, skipped once _abort is set.
        /// </summary>
        private const int RESUBSCRIBE_DELAY_MS = 5000;

        /// <summary>
        /// Each event is raised from its On… method while ReceiveMessage runs, on the thread that
        /// calls that callback.
        /// </summary>
        public event SyncNotifyMessageReceivedEventArgs SyncNotifyMessageReceived;
        public event OpenFolderMessageReceivedEventArgs OpenFolderMessageReceived;
        public event LogRequestMessageReceivedEventArgs LogRequestMessageReceived;
        public event RunRepairMessageReceivedEventArgs RunRepairMessageReceived;
        public event RemoteBackupStartMessageReceivedEventArgs RemoteBackupStartMessageReceived;
        public event ExternalDriveLicenceMessageReceivedEventArgs ExternalDriveLicenceMessageReceived;
        public event UpgradeMessageReceivedEventArgs UpgradeMessageReceived;

        public delegate void SyncNotifyMessageReceivedEventArgs(object sender, SyncNotifyMessage e);
        public delegate void OpenFolderMessageReceivedEventArgs(object sender, OpenFolderMessage e);
        public delegate void LogRequestMessageReceivedEventArgs(object sender, LogRequestMessage e);
        public delegate void RunRepairMessageReceivedEventArgs(object sender, RunRepairRequestMessage e);
        public delegate void RemoteBackupStartMessageReceivedEventArgs(object sender, RemoteBackupStartMessage e);
        public delegate void ExternalDriveLicenceMessageReceivedEventArgs(object sender, ExternalDriveLicenceMessage e);
        public delegate void UpgradeMessageReceivedEventArgs(object sender, UpgradeMessage upgradeMessage);

        public PushListener(string subscribeKey)
        {
            // The client is built once here and shared by getHistory, listen and stop.
            _pubnub = new Pubnub("", subscribeKey);
            historyCache = new List<PushedObject>();
        }

        /// <summary>
        /// Returns the log request nearest the end of the cached history, or of a fresh 50-entry
        /// fetch when the cache is empty. It returns null when no entry matches or none of the
        /// matches parse.
        /// </summary>
        public LogRequestMessage getMostRecentLogRequest(string chnl)
        {
            Logger.logMessage("Checking log request history",Logger.LogFile.PUSH);
            List<PushedObject> list = new List<PushedObject>();
            if (historyCache.Count > 0)
            {
                list = historyCache;

            }
            else
            {
                // getHistory also stores this fetch in historyCache, so later calls on any channel
                // reuse it.
                list=getHistory(chnl, 50);
            }
            // Walks from the last index down to 0. For [log_request A, sync_notify, log_request B]
            // it returns B, and falls back to A only if B's data fails to parse.
            for (int descIdx = list.Count; descIdx > 0; descIdx--)
            {
                // Equals is an exact match, so an entry whose push_type combines several flags is
                // not counted.
                if (list[descIdx - 1].push_type.Equals(PushType.log_request))
                {
                    try
                    {
                        // data is held as a plain object, so it is turned back into JSON text and
                        // parsed again into the message class.
                        LogRequestMessage logRequestMessage = JsonConvert.DeserializeObject<LogRequestMessage>(list[descIdx - 1].data.ToString());
                        return logRequestMessage;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
            return null;


        }

        /// <summary>
        /// Same backward scan as getMostRecentLogRequest, for run_repair_request entries. It shares
        /// historyCache, so a cache filled by any getMostRecent method serves all three.
        /// </summary>
        public RunRepairRequestMessage getMostRecentRepairRequest(string chnl)
        {
            Logger.logMessage("Checking repair request history", Logger.LogFile.PUSH);
            List<PushedObject> list = new List<PushedObject>();
            if (historyCache.Count > 0)
            {
                list = historyCache;

            }
            else
            {
                list = getHistory(chnl, 50);
            }
            for (int descIdx = list.Count; descIdx > 0; descIdx--)
            {
                if (list[descIdx - 1].push_type.Equals(PushType.run_repair_request))
                {
                    try
                    {
                        RunRepairRequestMessage repairRequestMessage = JsonConvert.DeserializeObject<RunRepairRequestMessage>(list[descIdx - 1].data.ToString());
                        return repairRequestMessage;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
            return null;


        }

        /// <summary>
        /// Same backward scan for initiate_backup entries, returning null when none parse.
        /// </summary>
        public RemoteBackupStartMessage getMostRecentRemoteStartMessage(string chnl)
        {
            Logger.logMessage("Checking remote start history", Logger.LogFile.PUSH);
            List<PushedObject> list = new List<PushedObject>();
            if (historyCache.Count > 0)
            {
                list = historyCache;

            }
            else
            {
                list = getHistory(chnl, 50);
            }
            for (int descIdx = list.Count; descIdx > 0; descIdx--)
            {
                if (list[descIdx - 1].push_type.Equals(PushType.initiate_backup))
                {
                    try
                    {
                        RemoteBackupStartMessage rbsMessage = JsonConvert.DeserializeObject<RemoteBackupStartMessage>(list[descIdx - 1].data.ToString());
                        return rbsMessage;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
            return null;


        }




        /// <summary>
        /// Fetches up to count entries, keeps those that parse as PushedObject in the order
        /// returned, and replaces historyCache with them. If History throws, the exception is
        /// logged, the cache is left as it was and an empty list is returned.
        /// </summary>
        public List<PushedObject> getHistory(string chnl, int count)
        {

            DateTime start = DateTime.UtcNow;
            List<PushedObject> list = new List<PushedObject>();
            try
            {
                List<object> res = _pubnub.History(chnl, count);
                foreach (object message in res)
                {
                    try
                    {
                        // An entry that fails to parse is dropped, so the result can hold fewer
                        // than count items.
                        PushedObject pushObject = JsonConvert.DeserializeObject<PushedObject>(message.ToString());
                        list.Add(pushObject);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }

                // Reached only when History did not throw. An empty result still replaces the
                // cache, and the getMostRecent methods then fetch again on their next call.
                historyCache = list;

            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.PUSH);
            }

            // Logged on both paths, with the elapsed time in milliseconds.
            Logger.logMessage("getting " + count + " push history items took: " + (DateTime.UtcNow - start).TotalMilliseconds, Logger.LogFile.PUSH);
            return list;
        }

        /// <summary>
        /// Records the channel and mask, then starts listen on a background thread unless one is
        /// already alive. A null or empty channel changes nothing.
        /// </summary>
        public void start(string channel, PushType listenFlags)
        {
            if (string.IsNullOrEmpty(channel))
            {
                Logger.logMessage("no channel specified, aborting push subscribe",Logger.LogFile.PUSH);
                return;
            }
            // These are written before the running-thread check. Calling start again while the
            // thread is alive therefore changes the mask ReceiveMessage uses at once, and the
            // channel used on the next Subscribe.
            this.channel = channel;
            this.listenFlags = listenFlags;

            // Also cleared before that check. If stop was called but the old thread is still
            // alive, for example sleeping between attempts, this keeps that loop running instead
            // of starting a second one.
            this._abort = false;
            if (listenThread != null && listenThread.IsAlive)
            {
                Logger.logMessage("push listener already running",Logger.LogFile.PUSH);
                return;
            }
            try
            {
                listenThread = new Thread(listen);
                // A background thread, so it does not keep the process alive on exit.
                listenThread.IsBackground = true;
                listenThread.Name = "PushListenThread";
                listenThread.Start();
            }
            catch (Exception ex)
            {
                // Failing to create or start the thread is only logged, and no listener runs.
                Logger.logException(ex,Logger.LogFile.PUSH);
            }
        }

        /// <summary>
        /// Re-enters Subscribe whenever it returns or throws, until stop() sets the abort flag.
        /// Each new try waits RESUBSCRIBE_DELAY_MS, so a Subscribe that fails at once (such as
        /// while the network is down) does not spin.
        /// </summary>
        private void listen()
        {
            while (_abort != true)
            {

                try
                {

                    _pubnub.Subscribe(channel, ReceiveMessage);
                }
                catch (Exception ex)
                {
                    Logger.logException(ex,Logger.LogFile.PUSH);
                }
                // Checked again so that a stop arriving during Subscribe does not also wait out
                // the delay. stop sets the flag before Abort for this check to see it.
                if (_abort != true)
                {
                    Thread.Sleep(RESUBSCRIBE_DELAY_MS);
                }
            }
            Logger.logMessage("exiting push loop for standard abort", Logger.LogFile.PUSH);
        }

        /// <summary>
        /// Callback for Subscribe. It returns false only when _abort is set, and true in every
        /// other case, including ignored or unparseable messages.
        /// </summary>
        bool ReceiveMessage(object message)
        {

            if (_abort)
            {
                Logger.logMessage("push abort",Logger.LogFile.PUSH);
                return false;
            }


            try
            {
                // The whole envelope is parsed here; its data stays an untyped object until a case
                // below parses it again.
                PushedObject pushedObject = JsonConvert.DeserializeObject<PushedObject>(message.ToString());
                // Mask filter: with listenFlags = sync_notify | log_request, an open_folder
                // message ANDs to zero and is skipped without its data being parsed.
                if ((listenFlags & pushedObject.push_type) == 0)
                    return true;
                // The switch matches single values only. A push_type that combines several flags
                // passes the mask test but reaches default and is dropped.
                switch (pushedObject.push_type)
                {
                   
                    case PushType.sync_notify:
                         if((pushedObject.push_type & PushType.sync_notify)==0)
                            return true;

                        // A null data throws on ToString and ends up in the catch below, like any
                        // parse error.
                        SyncNotifyMessage syncNotifyMessage = JsonConvert.DeserializeObject<SyncNotifyMessage>(pushedObject.data.ToString());
                        OnSyncNotifyMessageReceived(syncNotifyMessage);

                        return true;

                    case PushType.open_folder:
                        if ((pushedObject.push_type & PushType.open_folder) == 0)
                            return true;

                        OpenFolderMessage openFolderMessage = JsonConvert.DeserializeObject<OpenFolderMessage>(pushedObject.data.ToString());
                        OnOpenFolderMessageReceived(openFolderMessage);

                        return true;

                    case PushType.log_request:
                        if ((pushedObject.push_type & PushType.log_request) == 0)
                            return true;

                        LogRequestMessage logRequestMessage = JsonConvert.DeserializeObject<LogRequestMessage>(pushedObject.data.ToString());
                        OnLogRequestMessageReceived(logRequestMessage);

                        return true;

                    case PushType.run_repair_request:
                        if ((pushedObject.push_type & PushType.run_repair_request) == 0)
                            return true;

                        RunRepairRequestMessage repairRequestMessage = JsonConvert.DeserializeObject<RunRepairRequestMessage>(pushedObject.data.ToString());
                        OnRunRepairRequestMessageReceieved(repairRequestMessage);

                        return true;

                    case PushType.initiate_backup:
                        if ((pushedObject.push_type & PushType.initiate_backup) == 0)
                            return true;

                        RemoteBackupStartMessage rbsMessage = JsonConvert.DeserializeObject<RemoteBackupStartMessage>(pushedObject.data.ToString());
                        OnRemoteBackupStartMessageReceived(rbsMessage);

                        return true;

                    case PushType.external_drives:

                        if ((pushedObject.push_type & PushType.external_drives) == 0)
                            return true;

                        ExternalDriveLicenceMessage edlMessage = JsonConvert.DeserializeObject<ExternalDriveLicenceMessage>(pushedObject.data.ToString());
                        OnExternalDriveLicenceMessageReceived(edlMessage);

                        return true;
                    case PushType.upgraded:
                        if ((pushedObject.push_type &PushType.upgraded)==0)
                            return true;

                        UpgradeMessage upgradeMessage = JsonConvert.DeserializeObject<UpgradeMessage>(pushedObject.data.ToString());
                        OnUpgradeMessageReceived(upgradeMessage);

                        return true;

                    default:

                        return true;
                }

            }
            catch (Exception ex)
            {
                // Logs the exception and falls through to return true, the same result as for a
                // handled message.
                Logger.logException(ex,Logger.LogFile.PUSH);
            }

            return true;

        }



        /// <summary>
        /// Sets the flag before calling Abort, so when Subscribe returns, listen sees it and exits
        /// without sleeping. It returns without waiting for the thread to finish.
        /// </summary>
        public void stop()
        {
            _abort = true;
            _pubnub.Abort();
        }

        /// <summary>
        /// Invokes the subscribers and drops any exception. Under delegate rules, a subscriber that
        /// throws also stops those after it in the invocation list from running.
        /// </summary>
        protected virtual void OnSyncNotifyMessageReceived(SyncNotifyMessage syncNotifyMessage)
        {
            if (SyncNotifyMessageReceived != null)
            {
                try
                {
                    SyncNotifyMessageReceived(this, syncNotifyMessage);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Same pattern as OnSyncNotifyMessageReceived: subscriber exceptions are swallowed here
        /// and never reach ReceiveMessage.
        /// </summary>
        protected virtual void OnOpenFolderMessageReceived(OpenFolderMessage openFolderMessage)
        {
            if (OpenFolderMessageReceived != null)
            {
                try
                {
                    OpenFolderMessageReceived(this, openFolderMessage);
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Same pattern: a throwing subscriber skips later ones and the exception is dropped.
        /// </summary>
        protected virtual void OnLogRequestMessageReceived(LogRequestMessage logRequestMessage)
        {
            if (LogRequestMessageReceived != null)
            {
                try
                {
                    LogRequestMessageReceived(this, logRequestMessage);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Same pattern, raising RunRepairMessageReceived.
        /// </summary>
        protected virtual void OnRunRepairRequestMessageReceieved(RunRepairRequestMessage repairRequestMessage)
        {
            if (RunRepairMessageReceived != null)
            {
                try
                {
                    RunRepairMessageReceived(this, repairRequestMessage);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Same pattern, raising RemoteBackupStartMessageReceived.
        /// </summary>
        protected virtual void OnRemoteBackupStartMessageReceived(RemoteBackupStartMessage remoteBackupStartMessage)
        {
            if (RemoteBackupStartMessageReceived != null)
            {
                try
                {
                    RemoteBackupStartMessageReceived(this, remoteBackupStartMessage);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Same pattern, raising ExternalDriveLicenceMessageReceived.
        /// </summary>
        protected virtual void OnExternalDriveLicenceMessageReceived(ExternalDriveLicenceMessage externalDriveLicenceMessage)
        {
            if (ExternalDriveLicenceMessageReceived != null)
            {
                try
                {
                    ExternalDriveLicenceMessageReceived(this, externalDriveLicenceMessage);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Has no try/catch, unlike the others. A subscriber exception goes up to ReceiveMessage,
        /// which logs it and still returns true.
        /// </summary>
        protected virtual void OnUpgradeMessageReceived(UpgradeMessage upgradeMessage)
        {
            if (UpgradeMessageReceived != null)
            {
                UpgradeMessageReceived(this, upgradeMessage);
            }
        }

        /// <summary>
        /// Created in the constructor; getHistory, listen and stop all act on this single instance.
        /// </summary>
        private Pubnub _pubnub;
    }
}
