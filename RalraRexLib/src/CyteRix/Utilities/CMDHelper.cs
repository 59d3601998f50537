/*
 * Runs a command line through cmd.exe in the assembly's folder and appends cmd's output, and any
 * exception, to a debug.txt log in that same folder. runCmdWithArgs feeds the command to cmd's
 * standard input, closes that input, reads everything cmd prints and logs it through the nested
 * TxtDebugWriter. Both TxtDebugWriter methods check the shared debugMode flag first, so turning it
 * off silences them.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace CyteRix.Utilities
{
	public class CMDHelper
	{
		public static void runCmdWithArgs(string argString)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo();
			startInfo.RedirectStandardOutput = true;
			startInfo.RedirectStandardInput = true;
			startInfo.UseShellExecute = false;
			startInfo.CreateNoWindow = true;
			// Relative paths inside the command resolve against the folder that holds this
			// assembly.
			startInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			TxtDebugWriter.outputMessage("cmd run startInfo.WorkingDirectory set to: " + startInfo.WorkingDirectory);
			startInfo.FileName = "cmd.exe";
			try
			{
				Process process = new Process();
				process.OutputDataReceived += p_OutputDataReceived;
				process.StartInfo = startInfo;
				process.Start();
				process.StandardInput.WriteLine(argString);
				process.StandardInput.Flush();
				// Closing standard input gives cmd end of input, so it exits after the one line;
				// with input left open, ReadToEnd below would wait forever.
				process.StandardInput.Close();
				// ReadToEnd returns only once cmd closes its output, and reading before
				// WaitForExit stops a full output pipe from blocking cmd.
				TxtDebugWriter.outputMessage(process.StandardOutput.ReadToEnd());
				process.WaitForExit();
			}
			catch (Exception ex)
			{
				// Start or pipe failures are logged, not rethrown, so the caller cannot tell that
				// the command did not run.
				TxtDebugWriter.OutputException(ex);
			}
		}

		private static void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			TxtDebugWriter.outputMessage(e.Data);
		}

		public static class TxtDebugWriter
		{
			/// <summary>
			/// Static and public, so one setting covers every caller in the process.
			/// </summary>
			public static bool debugMode = true;

			/**
			* Append any unhandled exceptions to a log file in the program directory
			* for debugging
			**/
			public static void OutputException(Exception ex)
			{
				if(!debugMode)
					return;
				
				try
				{
					// The file is opened in append mode on each call, so entries build up across
					// runs.
					TextWriter writer = new StreamWriter(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\debug.txt", true);
					writer.WriteLine("--------------begin debug--------------");
					writer.WriteLine(ex.Message);
					writer.WriteLine(ex.StackTrace);
					
					// Walks the whole InnerException chain, logging each message and stack trace
					// in order from outer to inner.
					while(ex.InnerException != null)
					{
						ex = ex.InnerException;
						writer.WriteLine(ex.Message);
						writer.WriteLine(ex.StackTrace);
					}
					writer.WriteLine("--------------end debug--------------");
					writer.Flush();
					writer.Close();
				}
				catch(Exception) { }
			}
			
			/**
			* Append messages to a log file in the program directory
			* for debugging
			**/
			public static void outputMessage(string message)
			{
				if(!debugMode)
					return;
					
				try
				{
					TextWriter writer = new StreamWriter(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\debug.txt", true);
					// Each line is stamped with the UTC time of the write.
					writer.WriteLine(string.Format("{0} - {1}", DateTime.UtcNow, message));
					writer.Flush();
					writer.Close();
				}
				catch(Exception) { }
			}
		}
	}
}
