/*
 * Publishes one RemoteObject singleton per remoted type over an IPC channel on the fixed port name
 * CHANNEL, and fills it with a new instance of that type. The constructor registers the channel,
 * then registers RemoteObject as a well-known singleton under the type's name. It then gets a
 * proxy to that singleton and stores a newly created instance in its remotedObject field, with up
 * to three tries. IPCClient reaches the same object at CHANNEL_PREFIX plus the type name and uses
 * secure for its own channel. Disconnect sets DestroyedByServer on the singleton.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels;
using RalraRex.Utilities;
using System.Collections;
using System.Runtime.Remoting;
using System.Threading;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using CyteRix.Win32;
using System.Collections.Concurrent;
using System.Runtime.Remoting.Channels.Ipc;


namespace RalraRex.InterApp.Remoting
{
    public class IPCServer
    {
        public const string CHANNEL = "RalraRexServerChannelV2";
        /// <summary>
        /// Base of every object URL; a client adds the remoted type's name to it.
        /// </summary>
        public const string CHANNEL_PREFIX = "ipc://" + CHANNEL + "/";

        public RemoteObject remoteObject;
        private IpcChannel channel;

        /// <summary>
        /// The port name is the same for every server, while the channel name adds the type name,
        /// so each remoted type registers under its own channel name.
        /// </summary>
        public IPCServer(Type remoteObjectType)
        {
            IDictionary serverChannelProperties = new Hashtable();
            serverChannelProperties["typeFilterLevel"] = "Full";
            serverChannelProperties["portName"] = CHANNEL;
            serverChannelProperties["name"] = CHANNEL + remoteObjectType.Name;
            serverChannelProperties["exclusiveAddressUse"] = false;
            serverChannelProperties["secure"] = false;
            serverChannelProperties["authorizedGroup"] = SIDConvert.getGlobalizedEveryoneGroup();
            serverChannelProperties["tokenImpersonationLevel"] = TokenImpersonationLevel.Impersonation;
            serverChannelProperties["includeVersions"] = false;
            serverChannelProperties["stricBinding"] = false;
            serverChannelProperties["connectionTimeout"] = 2000;


            BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            // Incoming calls on the server side are deserialized at TypeFilterLevel.Full, in line
            // with the typeFilterLevel property above.
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;

            try
            {
                channel = new IpcChannel(serverChannelProperties, clientProvider, serverProvider);
                secure(channel);
                ChannelServices.RegisterChannel(channel, false);
            }
            catch (RemotingException e)
            {
                Logger.logMessage("error registering ipc channel", Logger.LogFile.REMOTING);
                Logger.logException(e, Logger.LogFile.REMOTING);
                // getting existing channel
                Logger.logMessage("getting existing channel " + serverChannelProperties["name"], Logger.LogFile.REMOTING);
                try
                {
                    // Looks up a channel already registered under this name and uses it in place
                    // of the one that failed to register.
                    channel = (IpcChannel)ChannelServices.GetChannel(serverChannelProperties["name"].ToString());
                }
                catch (Exception ee)
                {
                    Logger.logMessage("error getting existing channel (foobarbigtime)", Logger.LogFile.REMOTING);
                    Logger.logException(ee, Logger.LogFile.REMOTING);
                }
            }
            catch (Exception e)
            {
                Logger.logMessage("error registering ipc channel", Logger.LogFile.REMOTING);
                Logger.logException(e, Logger.LogFile.REMOTING);
            }

            try
            {
                Logger.logMessage("SERVER: registering well known service type", Logger.LogFile.REMOTING);
                // The type registered is RemoteObject itself, under remoteObjectType's name; a
                // failure here is only logged and construction goes on.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteObject), remoteObjectType.Name, WellKnownObjectMode.Singleton);
            }
            catch (Exception e)
            {
                Logger.logMessage("error registering well known type", Logger.LogFile.REMOTING);
            }

            // give this three chances to finish up
            for (int i = 0; i < 3; i++)
            {
                // Waits 100, 200 and then 300 ms before the three tries, 600 ms in all when every
                // try fails.
                Thread.Sleep(100 * i + 100);
                try
                {
                    // Proxy to the singleton through this process's own channel. If this throws,
                    // remoteObject keeps its previous value, null on the first pass, and the
                    // dereference below then throws into its catch, which moves on to the next
                    // try.
                    remoteObject = (RemoteObject)Activator.GetObject(typeof(RemoteObject), CHANNEL_PREFIX + remoteObjectType.Name);
                }
                catch (Exception e)
                {
                    Logger.logMessage("error activating server-side object instance: occurance=" + i, Logger.LogFile.REMOTING);
                    Logger.logException(e, Logger.LogFile.REMOTING);
                }

                try
                {
                    // The first call through the proxy makes the runtime create the singleton; the
                    // new remoteObjectType instance is then stored on it.
                    remoteObject.remotedObject = Activator.CreateInstance((remoteObjectType));
                    if (remoteObject.remotedObject == null)
                    {
                        throw new ServerException("activated remoted object was null");
                    }
                }
                catch (Exception e)
                {
                    Logger.logMessage("error instantiating server-side object instance: occurance=" + i, Logger.LogFile.REMOTING);
                    Logger.logException(e, Logger.LogFile.REMOTING);
                    // After the third failed try the loop ends without raising an error, so the
                    // constructor returns with remoteObject as it stands.
                    continue;
                }

                // if we got here the remote object must be valid
                break;
            }
        }

        /// <summary>
        /// Mono's IpcChannel has no IsSecured: setSecured then fails as it is compiled, which is at
        /// its call here, and the channel stays as it is.
        /// </summary>
        internal static void secure(IpcChannel channel)
        {
            try
            {
                setSecured(channel);
            }
            catch (MissingMethodException)
            {
            }
        }

        private static void setSecured(IpcChannel channel)
        {
            channel.IsSecured = true;
        }

        /// <summary>
        /// If remoteObject is null or the call fails, the exception is logged and nothing else
        /// happens.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                remoteObject.DestroyedByServer = true;
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.REMOTING);
            }
        }
    }
}
