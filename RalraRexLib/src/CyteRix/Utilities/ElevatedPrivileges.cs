/*
 * Starts "Configuration Updater.exe" from the assembly's folder with the given arguments and logs
 * a launch failure to the ELEVATED_PRIVILEGES log.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using RalraRex.Utilities;
using Alphaleonis.Win32.Filesystem;

namespace CyteRix.Utilities
{
	public class ElevatedPrivileges
	{
		public static void runWithElevatedPrivileges(string args)
		{
			string helperPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Configuration Updater.exe");
			
			ProcessStartInfo startInfo = new ProcessStartInfo
			{
				FileName = helperPath,
				CreateNoWindow = true,
				UseShellExecute = true,
				Arguments = args
			};
			
			// Returns once the process starts and does not wait for it to finish or check its exit
			// code.
			try { Process.Start(startInfo); }
			catch(Exception ex) { Logger.logException(ex, Logger.LogFile.ELEVATED_PRIVILEGES); }
		}
	}
}
