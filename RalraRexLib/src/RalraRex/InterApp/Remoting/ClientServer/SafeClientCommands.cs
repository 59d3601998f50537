using System;
using System.Threading;
using RalraRex.InterApp.Remoting.RemotedObjects;
using RalraRex.Utilities;

namespace RalraRex.InterApp.Remoting.ClientServer
{
	public static class SafeClientCommands
	{
		/// <summary>
		/// Gives the remote lookup 100 ms on a helper thread, so a UI caller never blocks on a hung
		/// service. A lookup that takes longer ends on its own in the background: aborting it in the
		/// middle of a remoting call broke the client's connection for the calls after it.
		/// </summary>
		private static RemoteCommands getRemoteCommands()
		{
			try
			{
				// The client side starts here, where it is first needed; its connection is
				// made on another thread.
				if (SingleInstanceClients.commands == null)
				{
					SingleInstanceClients.connectClients();
				}
				Thread thread = new Thread(new ParameterizedThreadStart(SafeClientCommands.getRemoteCommands));
				thread.IsBackground = true;
				SafeClientCommands.CommandsHolder holder = new SafeClientCommands.CommandsHolder();
				thread.Start(holder);
				thread.Join(100);
				// Null when the lookup timed out or failed, since the holder was not filled in time.
				return (RemoteCommands)holder.obj;
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// Writes into the holder rather than returning, because a thread start routine cannot
		/// return a value.
		/// </summary>
		private static void getRemoteCommands(object param)
		{
			SafeClientCommands.CommandsHolder holder = (SafeClientCommands.CommandsHolder)param;
			try
			{
				if (holder != null)
				{
					while (SingleInstanceClients.commands.remoteObject == null)
					{
						Thread.Sleep(10);
					}
					holder.obj = (RemoteCommands)SingleInstanceClients.commands.remoteObject.remotedObject;
				}
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.REMOTING);
			}
		}

		public static void runSafeCommandAsync(SafeClientCommands.COMMAND commandToRun)
		{
			try
			{
				ThreadPool.QueueUserWorkItem(new WaitCallback(SafeClientCommands.runSafeCommandDelegate), commandToRun);
			}
			catch (Exception)
			{
			}
		}

		private static void runSafeCommandDelegate(object command)
		{
			try
			{
				SafeClientCommands.runSafeCommand((SafeClientCommands.COMMAND)command);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Returns false only when the remote object could not be obtained; once it was obtained,
		/// true is returned even if the signal call threw.
		/// </summary>
		public static bool runSafeCommand(SafeClientCommands.COMMAND commandToRun)
		{
			try
			{
				RemoteCommands remoteCommands = SafeClientCommands.getRemoteCommands();
				if (remoteCommands == null)
				{
					return false;
				}
				// An unknown enum value falls through silently and still returns true.
				switch (commandToRun)
				{
				case SafeClientCommands.COMMAND.START_BACKUP:
					remoteCommands.signalStartBackup();
					break;
				case SafeClientCommands.COMMAND.STOP_BACKUP:
					remoteCommands.signalStopBackup();
					break;
				case SafeClientCommands.COMMAND.PAUSE_BACKUP:
					remoteCommands.signalPauseBackup();
					break;
				case SafeClientCommands.COMMAND.RESUME_BACKUP:
					remoteCommands.signalResumeBackup();
					break;
				case SafeClientCommands.COMMAND.CLIENT_CHANGED_PERFORMANCE_SETTING:
					remoteCommands.signalClientChangedPerformanceSettings();
					break;
				}
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.REMOTING);
			}
			return true;
		}

		public static RemoteCommands.BackupState getBackupState()
		{
			// STOPPED is what callers see when the service cannot be reached, as the null remote
			// object throws inside the try.
			RemoteCommands.BackupState result = RemoteCommands.BackupState.STOPPED;
			try
			{
				result = SafeClientCommands.getRemoteCommands().backupState;
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.REMOTING);
			}
			return result;
		}

		private class CommandsHolder
		{
			public object obj;
		}

		public enum COMMAND
		{
			START_BACKUP,
			STOP_BACKUP,
			PAUSE_BACKUP,
			RESUME_BACKUP,
			CLIENT_CHANGED_PERFORMANCE_SETTING
		}
	}
}
