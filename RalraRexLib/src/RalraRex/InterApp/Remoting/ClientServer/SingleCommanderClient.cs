/*
 * Runs one remote command at a time on a named background thread, which passes it to
 * SafeClientCommands.runSafeCommand. A request made while the previous command thread is still
 * alive is dropped, not queued. Errors from starting the thread or from running the command are
 * logged to the remoting log.
 */
using System;
using System.Threading;
using RalraRex.Utilities;

namespace RalraRex.InterApp.Remoting.ClientServer
{
	public class SingleCommanderClient
	{
		private Thread _commandThread;

		public void runCommandAsync(SafeClientCommands.COMMAND command)
		{
			if (this._commandThread != null && this._commandThread.IsAlive)
			{
				return;
			}
			try
			{
				this._commandThread = new Thread(new ParameterizedThreadStart(this.runCommand));
				this._commandThread.IsBackground = true;
				this._commandThread.Name = "runCommandThread";
				this._commandThread.Start(command);
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.REMOTING);
			}
		}

		private void runCommand(object startParam)
		{
			try
			{
				// The cast relies on runCommandAsync having passed a boxed COMMAND to Start.
				SafeClientCommands.COMMAND commandToRun = (SafeClientCommands.COMMAND)startParam;
				SafeClientCommands.runSafeCommand(commandToRun);
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.REMOTING);
			}
		}
	}
}
