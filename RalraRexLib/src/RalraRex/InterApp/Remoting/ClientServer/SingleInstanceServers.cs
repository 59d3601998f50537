/*
 * Hosts the server side of the two remoted objects, with one IPC server for backup progress and
 * one for commands, shared across the process. Both property getters start the servers on first
 * use and then unwrap the object held in the server's RemoteObject. startAllServers runs under
 * START_LOCK and creates only the servers still missing. Each server is created in its own try
 * block, so a failure in one does not stop the other. stopAllServers disconnects both servers and
 * ignores any errors.
 */
using System;
using System.Threading;
using RalraRex.InterApp.Remoting.RemotedObjects;
using RalraRex.Utilities;

namespace RalraRex.InterApp.Remoting.ClientServer
{
	public static class SingleInstanceServers
	{
		private static IPCServer _backupProgress;

		private static IPCServer _commands;

		/// <summary>
		/// Serialises startAllServers, so two threads that reach an unstarted getter at once cannot
		/// both build the same server.
		/// </summary>
		private static object START_LOCK = new object();

		public static RemoteBackupProgress backupProgress
		{
			get
			{
				// If startup failed, the field stays null, the cast below throws, the exception is
				// logged, and null is returned.
				if (SingleInstanceServers._backupProgress == null)
				{
					SingleInstanceServers.startAllServers();
				}
				try
				{
					return (RemoteBackupProgress)SingleInstanceServers._backupProgress.remoteObject.remotedObject;
				}
				catch (Exception ex)
				{
					Logger.logException(ex, Logger.LogFile.REMOTING);
				}
				return null;
			}
		}

		public static RemoteCommands commands
		{
			get
			{
				if (SingleInstanceServers._commands == null)
				{
					SingleInstanceServers.startAllServers();
				}
				// Makes up to four attempts and sleeps 100 * attempt + 200 ms after each failure:
				// 200, 300, 400 and 500 ms, about 1.4 s in all, before it returns null.
				int attempt = 0;
				RemoteCommands result;
				while (attempt < 4)
				{
					try
					{
						result = (RemoteCommands)SingleInstanceServers._commands.remoteObject.remotedObject;
					}
					catch (Exception ex)
					{
						Logger.logException(ex, Logger.LogFile.REMOTING);
						Logger.logMessage("error getting server-side command object: instance=" + attempt, Logger.LogFile.REMOTING);
						Thread.Sleep(100 * attempt + 200);
						attempt++;
						continue;
					}
					return result;
				}
				return null;
			}
		}

		public static void startAllServers()
		{
			Monitor.Enter(SingleInstanceServers.START_LOCK);
			try
			{
				Logger.logMessage("starting all servers", Logger.LogFile.REMOTING);
				try
				{
					if (SingleInstanceServers._backupProgress == null)
					{
						Logger.logMessage("SERVER: instantiating backup progress", Logger.LogFile.SERVICE);
						SingleInstanceServers._backupProgress = new IPCServer(typeof(RemoteBackupProgress));
					}
				}
				catch (Exception ex)
				{
					Logger.logMessage("exception while starting backup progress server", Logger.LogFile.REMOTING);
					Logger.logException(ex, Logger.LogFile.REMOTING);
				}
				try
				{
					if (SingleInstanceServers._commands == null)
					{
						Logger.logMessage("SERVER: instantiating commands", Logger.LogFile.SERVICE);
						SingleInstanceServers._commands = new IPCServer(typeof(RemoteCommands));
					}
				}
				catch (Exception ex2)
				{
					Logger.logMessage("exception while starting commands server", Logger.LogFile.REMOTING);
					Logger.logException(ex2, Logger.LogFile.REMOTING);
				}
			}
			finally
			{
				Monitor.Exit(SingleInstanceServers.START_LOCK);
			}
		}

		public static void stopAllServers()
		{
			try
			{
				SingleInstanceServers._backupProgress.Disconnect();
			}
			catch (Exception)
			{
			}
			try
			{
				SingleInstanceServers._commands.Disconnect();
			}
			catch (Exception)
			{
			}
		}
	}
}
