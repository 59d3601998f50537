/*
 * Keeps two process-wide IPC clients, one for the backup-progress object and one for the commands
 * object. Either initAllClients or connectClients creates any that are missing. connectClients
 * also calls beginConnect on both clients. SafeClientCommands calls connectClients when commands
 * is null and then polls the client's remoteObject until it appears. stopAllClients stops polling
 * on both clients.
 */
using System;
using RalraRex.InterApp.Remoting.RemotedObjects;
using RalraRex.Utilities;

namespace RalraRex.InterApp.Remoting.ClientServer
{
	public static class SingleInstanceClients
	{
		private static IPCClient _backupProgress;

		private static IPCClient _commands;

		public static IPCClient backupProgress
		{
			get
			{
				if (SingleInstanceClients._backupProgress == null)
				{
					return null;
				}
				return SingleInstanceClients._backupProgress;
			}
		}

		/// <summary>
		/// Logs each time the commands client has not been created yet, so a lookup made before
		/// initAllClients or connectClients leaves a trace in the remoting log.
		/// </summary>
		public static IPCClient commands
		{
			get
			{
				if (SingleInstanceClients._commands == null)
				{
					Logger.logMessage("remoting commands were null", Logger.LogFile.REMOTING);
					return null;
				}
				return SingleInstanceClients._commands;
			}
		}

		public static void initAllClients()
		{
			if (SingleInstanceClients._backupProgress == null)
			{
				SingleInstanceClients._backupProgress = new IPCClient(typeof(RemoteBackupProgress));
			}
			if (SingleInstanceClients._commands == null)
			{
				SingleInstanceClients._commands = new IPCClient(typeof(RemoteCommands));
			}
		}

		public static void connectClients()
		{
			if (SingleInstanceClients._commands == null)
			{
				SingleInstanceClients._commands = new IPCClient(typeof(RemoteCommands));
			}
			// beginConnect runs on every call, including when the client already existed.
			SingleInstanceClients._commands.beginConnect();
			if (SingleInstanceClients._backupProgress == null)
			{
				SingleInstanceClients._backupProgress = new IPCClient(typeof(RemoteBackupProgress));
			}
			SingleInstanceClients._backupProgress.beginConnect();
		}

		public static void stopAllClients()
		{
			try
			{
				// A client that was never created throws here; the empty catch swallows it, so the
				// second client is still stopped.
				SingleInstanceClients._backupProgress.StopPolling();
			}
			catch (Exception)
			{
			}
			try
			{
				SingleInstanceClients._commands.StopPolling();
			}
			catch (Exception)
			{
			}
		}
	}
}
