/*
 * Keeps a connection from this process to an object published by IPCServer under its fixed channel
 * name, and restores it when it drops. The constructor sets the remoting lease time once per
 * process. beginConnect starts a background thread that pings the proxy every second. When a ping
 * fails, or no proxy exists yet, that thread builds a client IPC channel on demand and fetches a
 * new proxy from the server's URL. The first successful ping after a failure raises Connected, and
 * StopPolling ends the loop through the shared abort flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels;
using RalraRex.Utilities;
using System.Threading;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using CyteRix.Win32;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Lifetime;
namespace RalraRex.InterApp.Remoting
{
    public class IPCClient
    {
        public event EventHandler Connected;
        /// <summary>
        /// Static so that only the first instance that succeeds sets the lease time; if the setter
        /// throws, the flag stays false and the next instance tries again.
        /// </summary>
        private static bool lifeTimeIsSet;
        /// <summary>
        /// Set true after a successful ping; tryPing compares it with the new result so Connected
        /// fires only on a change from not connected to connected.
        /// </summary>
        private bool connected;
        /// <summary>
        /// Written by StopPolling and read by the polling thread, hence volatile; once it is set,
        /// the thread leaves its loop at the next check.
        /// </summary>
        public volatile bool abort;
        private Thread connectionCheckThread;
        private IpcChannel channel;
        /// <summary>
        /// Proxy returned by Activator.GetObject; it stays null until the first connect succeeds,
        /// and tryPing treats null as a failed ping.
        /// </summary>
        public RemoteObject remoteObject;
        private Type remoteObjectType;
        /// <summary>
        /// Random name of the client channel, also used to look the channel up again when
        /// registering it fails.
        /// </summary>
        private string currentChannelName;

        public IPCClient(Type remoteObjectType)
        {
            Logger.logMessage("Instantiating client with type " + remoteObjectType.FullName, Logger.LogFile.REMOTING);
            this.remoteObjectType = remoteObjectType;
            if (!lifeTimeIsSet)
            {
                try
                {
                    // 9999 days, so leases on remoted objects effectively do not run out while the
                    // processes are up.
                    LifetimeServices.LeaseTime = TimeSpan.FromDays(9999);
                    lifeTimeIsSet = true;
                }
                catch (Exception e)
                {
                    Logger.logMessage(e.Message, Logger.LogFile.REMOTING);
                }
            }
            connected = false;
        }

        public void beginConnect()
        {
            connectAsync();
        }

        /// <summary>
        /// Retries the thread start up to 10 times; if every attempt throws, nothing polls and the
        /// caller gets no error.
        /// </summary>
        private void connectAsync()
        {
            bool threadStarted = false;
            int tries = 0;

            while (!threadStarted && tries < 10)
            {
                tries += 1;
                try
                {
                    connectionCheckThread = new Thread(checkConnection);
                    // Background thread, so polling does not keep the process alive at exit.
                    connectionCheckThread.IsBackground = true;
                    connectionCheckThread.Start();
                    threadStarted = true;
                }
                catch (Exception e)
                {
                    Logger.logMessage("connect thread start attempt " + tries + " failed", Logger.LogFile.REMOTING);
                }
            }
        }

        // this will continually monitor the connection to the server
        // use the connect flag to determine if it's a new connect or reconnect, and if so signal those delegates
        private void checkConnection()
        {
            // Each pass pings, reconnects on failure, then sleeps one second, so a new proxy from
            // connect is first tested about a second later.
            while (!abort)
            {
                try
                {
                    if (!tryPing())
                    {
                        // looks like our server was dropped - reconnect
                        Logger.logMessage("CLIENT: tryping object returned false, re-connecting", Logger.LogFile.REMOTING);
                        connect();
                    }
                    // Checked again so that a stop requested during the ping or reconnect exits
                    // without the one-second sleep.
                    if (abort)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    Logger.logMessage("exception while tryping", Logger.LogFile.REMOTING);
                    Logger.logException(e, Logger.LogFile.REMOTING);
                }
                // sleep a second before pinging again
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Sets up the client side of remoting; connect runs this only when channel is null or no
        /// channel name is set yet.
        /// </summary>
        private void initClientChannel()
        {
            IDictionary clientChannelProperties = new Hashtable();
            // Incoming calls on this channel are deserialized at the Low filter level, here and on
            // serverProvider below.
            clientChannelProperties.Add("typeFilterLevel", "Low");
            // A 36-character GUID string loses its four dashes, leaving 32 hex digits; the first
            // 16 become both the channel name and the portName.
            currentChannelName = Guid.NewGuid().ToString().Replace("-", string.Empty).Substring(0, 16);
            clientChannelProperties["name"] = currentChannelName;
            clientChannelProperties["portName"] = currentChannelName;
            clientChannelProperties["exclusiveAddressUse"] = false;
            clientChannelProperties["secure"] = false;
            clientChannelProperties["strictBinding"] = false;
            // Connections are accepted from the group returned by
            // SIDConvert.getGlobalizedEveryoneGroup, and connecting waits at most 2000 ms.
            clientChannelProperties["authorizedGroup"] = SIDConvert.getGlobalizedEveryoneGroup();
            clientChannelProperties["tokenImpersonationLevel"] = TokenImpersonationLevel.Impersonation;
            clientChannelProperties["connectionTimeout"] = 2000;

            BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            serverProvider.TypeFilterLevel = TypeFilterLevel.Low;

            try
            {
                channel = new IpcChannel(clientChannelProperties, clientProvider, serverProvider);
                // Marks the channel secured where the runtime supports IsSecured; see
                // IPCServer.secure.
                IPCServer.secure(channel);
                ChannelServices.RegisterChannel(channel, false);
            }
            catch (RemotingException e)
            {
                Logger.logMessage("error registering client channel", Logger.LogFile.REMOTING);
                Logger.logException(e, Logger.LogFile.REMOTING);

                //we probably never registered properly, so just get the channel...
                try
                {
                    // Falls back to a channel already registered under this name; if that lookup
                    // or cast throws, channel keeps its previous value, null on the first call.
                    channel = (IpcChannel)(ChannelServices.GetChannel(currentChannelName));
                }
                catch (Exception ee)
                {
                    Logger.logMessage("error getting client channel (foobarbigtime)", Logger.LogFile.REMOTING);
                    Logger.logException(ee, Logger.LogFile.REMOTING);
                }

            }
            catch (Exception e)
            {
                Logger.logMessage("error registering client channel", Logger.LogFile.REMOTING);
                Logger.logException(e, Logger.LogFile.REMOTING);
            }
        }

        /// <summary>
        /// Runs on the polling thread after each failed ping. currentChannelName is set before the
        /// channel is built, so after a failed build only a null channel triggers a rebuild, each
        /// time under a new name.
        /// </summary>
        private void connect()
        {
            if (channel == null || string.IsNullOrEmpty(currentChannelName))
            {
                initClientChannel();
            }

            // try to associate to remote object
            try
            {
                Logger.logMessage("CLIENT: registering well known type " + remoteObjectType.Name, Logger.LogFile.REMOTING);
                RemotingConfiguration.RegisterActivatedClientType(typeof(RemoteObject), "ipc://" + IPCServer.CHANNEL + "/" + remoteObjectType.Name);
            }
            catch (Exception e)
            {
                // this might be ok - if the server went away and we're reconnecting we've already done this
            }

            try
            {
                Logger.logMessage("CLIENT: activating object " + remoteObjectType.Name, Logger.LogFile.REMOTING);
                // GetObject only builds a proxy and does not contact the server, so an absent
                // server shows up as an exception from the next Ping, not here.
                remoteObject = (RemoteObject)Activator.GetObject(typeof(RemoteObject), "ipc://" + IPCServer.CHANNEL + "/" + remoteObjectType.Name);

            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.REMOTING);
            }
        }

        /// <summary>
        /// Raised on the polling thread; handler exceptions are caught and logged here, so they
        /// never stop polling.
        /// </summary>
        protected virtual void OnConnected()
        {
            try
            {
                if (Connected != null)
                {
                    Connected(this, new EventArgs());
                }
                else
                {
                    Logger.logMessage("CLIENT: singalling connected but found no delegates", Logger.LogFile.REMOTING);
                }
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.REMOTING);
            }
        }

        /// <summary>
        /// Returns true only when the proxy answers Ping with true. A false answer or an exception
        /// clears connected; a null proxy returns false and leaves connected as it is.
        /// </summary>
        private bool tryPing()
        {
            try
            {
                if (remoteObject == null)
                {
                    Logger.logMessage("remoteObject is null, tryping returning false", Logger.LogFile.REMOTING);
                    return false;
                }
                bool couldPing = remoteObject.Ping();
                if (couldPing)
                {
                    // signal that we connected
                    if (!connected)
                    {
                        try
                        {
                            OnConnected();
                        }
                        catch (Exception e)
                        {
                            Logger.logMessage(remoteObjectType.Name + " connected but delegate threw an exception", Logger.LogFile.REMOTING);
                            Logger.logException(e, Logger.LogFile.REMOTING);
                        }
                    }
                    Logger.logMessage(remoteObjectType.Name + " is connected", Logger.LogFile.REMOTING);
                    connected = true;
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.REMOTING);
                connected = false;
                return false;
            }

            Logger.logMessage("tryping returning false", Logger.LogFile.REMOTING);
            connected = false;
            return false;
        }

        /// <summary>
        /// Only logs and sets abort; the channel stays registered, and the thread exits after its
        /// current ping or sleep. If channel is still null, the log line throws and is caught, and
        /// abort is set anyway.
        /// </summary>
        public void StopPolling()
        {
            try
            {
                Logger.logMessage("unregistering channel " + channel.ChannelName, Logger.LogFile.REMOTING);
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.REMOTING);
            }
            abort = true;
        }
    }
}
