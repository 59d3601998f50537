/*
 * Uninstall helpers that register or unregister shell extension libraries, stop running processes,
 * open web pages, and remove the install folder. Registration and unregistration each pass command
 * lines to runCmdWithArgs. That method runs them through a hidden cmd.exe whose working directory
 * is this assembly's folder, so relative tool and library names resolve there. Most steps catch
 * and drop exceptions, so callers can run them in any order without one failure stopping the next.
 * Progress and errors go to TxtDebugWriter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;

namespace InstMgr
{
    public class InstallManagement
    {

        public static void RegisterShellExtensions()
        {
            TxtDebugWriter.outputMessage("Uninstaller is attempting to register extensions...");
            // The 32-bit registrations always run; the 64-bit ones are added only when Is64Bit is
            // true.
            runCmdWithArgs("RegisterExtensionDotNet20_x86.exe -i LogicNP.EZShellExtensions.dll MPCBContextMenu.dll");
            runCmdWithArgs("RegisterExtensionDotNet20_x86.exe -i LogicNP.EZShellExtensions.dll MPCBIconOverlays.dll");
            if (Is64Bit)
            {
                runCmdWithArgs("RegisterExtensionDotNet20_x64.exe -i LogicNP.EZShellExtensions.dll MPCBContextMenu.dll");
                runCmdWithArgs("RegisterExtensionDotNet20_x64.exe -i LogicNP.EZShellExtensions.dll MPCBIconOverlays.dll");
            }
        }

        public static void UnRegisterExtensions()
        {
            TxtDebugWriter.outputMessage("Uninstaller is attempting to unregister extensions...");
            // Unregistering puts the extension library before the shared library, the reverse of
            // the argument order used for registering.
            runCmdWithArgs("RegisterExtensionDotNet20_x86.exe -u MPCBContextMenu.dll LogicNP.EZShellExtensions.dll");
            runCmdWithArgs("RegisterExtensionDotNet20_x86.exe -u MPCBIconOverlays.dll LogicNP.EZShellExtensions.dll");
            if (Is64Bit)
            {
                runCmdWithArgs("RegisterExtensionDotNet20_x64.exe -u MPCBContextMenu.dll LogicNP.EZShellExtensions.dll");
                runCmdWithArgs("RegisterExtensionDotNet20_x64.exe -u MPCBIconOverlays.dll LogicNP.EZShellExtensions.dll");
            }
            //restart explorer so that the left panel doesn't freak out
            runCmdWithArgs("RestartExplorer.exe");            
        }

        public static void KillApp(string appName)
        {
            try
            {
                // The outer try covers Process.GetProcesses itself; if the list can't be taken,
                // nothing is killed and no error surfaces.
                foreach (Process proc in Process.GetProcesses())
                {
                    // Matching ignores case; a process that can't be read or killed is skipped
                    // and the loop carries on.
                    try
                    {
                        if (proc.ProcessName.ToLower() == appName.ToLower())
                        {
                            proc.Kill();
                        }
                    }
                    catch (Exception)
                    { }
                }
            }
            catch (Exception)
            { }
        }

        public static void KillServiceForUninstall(string appName)
        {
            TxtDebugWriter.outputMessage("Attempting to kill service process...");

            Process[] appProcesses = Process.GetProcesses();
            foreach (Process current in appProcesses)
            {
                string processName;
                try
                {
                    processName = current.ProcessName;
                }
                catch (InvalidOperationException)
                {
                    // The process exited after the list was taken.
                    continue;
                }
                // Matches "RalraRex" or the given name exactly and case-sensitively; each
                // failure is logged and the loop carries on.
                if (processName == "RalraRex" || processName == appName)
                {
                    // The message stays the success text unless Kill throws, so for a process
                    // named "Svc" the log line reads "Svc  Stopped Successfully" with a doubled
                    // space.
                    string result = " Stopped Successfully";
                    try
                    {
                        current.Kill();
                    }
                    catch (Exception)
                    {
                        result = " Failed to stop";
                    }
                    InstMgr.TxtDebugWriter.outputMessage(processName + " " + result);
                }
            }
        }


        public static void LaunchUninstallQuestionnaire(string website, string urlEndpoint)
        {
            try
            {
                // Both parts must be non-empty; "site" and "q" give "site/q", and a website that
                // already ends in a slash yields a double slash.
                if (!String.IsNullOrEmpty(website) && !String.IsNullOrEmpty(urlEndpoint))
                {
                    Help.ShowHelp(null, website + "/" + urlEndpoint);
                }
            }
            catch (Exception)
            { }
        }
        
        public static void launchPartnerUninstall(string partnerId)
        {
            try
            {
                loginToUrl(partnerId, "uninstall");
            }
            catch (Exception)
            { }
        }

        private static void loginToUrl(string partnerId, string endpoint)
        {
            // Only leading and trailing slashes are removed, so "/uninstall/" becomes "uninstall"
            // while inner slashes stay.
            endpoint = endpoint.Trim(new char[] { '/' });
            // The string array fills the four format slots, so partnerId "42" gives the query
            // "?i=0;0;1;42&v=0&t=dotnet;0&p=uninstall" for endpoint "uninstall".
            string[] syndInfo = new string[] { "0", "0", "1", partnerId };
            string url = "http://ep.vendor.example/" + "?i=" + string.Format("{0};{1};{2};{3}", syndInfo);
            url += "&v=0";
            url += "&t=dotnet;0";
            url = url + "&p=" + endpoint;
            Help.ShowHelp(null, url);
        }

        public static void ClearUpdatesFolder()
        {
            // Targets the "~updates" subfolder of the startup folder; a missing folder or a locked
            // file throws and is ignored.
            string updatePath = Application.StartupPath.TrimEnd('\\') + "\\~updates";
            try
            {
                Directory.Delete(updatePath, true);
            }
            catch (Exception) { }
        }

        public static void DeleteEverything()
        {
            string installPath = Application.StartupPath.TrimEnd('\\');
            //just in case we can outright delete the entire install directory, avoids individual files trying to delete that's tough to unregister if FAD will do it for us
            try
            {
                // A recursive delete can remove part of the tree before it hits a file in use, so
                // the folder may still exist afterwards.
                Directory.Delete(installPath, true);
            }
            catch (Exception) { }

            // Stops here when the whole-folder delete succeeded.
            if (!Directory.Exists(installPath)) return;
            //look for the files individually instead if the above didn't work
            foreach (string path in Directory.GetFiles(installPath))
            {
                try
                {
                    string file = Path.GetFileName(path);
                    // Each top-level file is renamed with a "DEL_" prefix in the same folder;
                    // subfolders are not visited, and a file already named "DEL_x" becomes
                    // "DEL_DEL_x".
                    File.Move(path, installPath + "\\DEL_" + file);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Is the process running in 64 bit mode?
        /// </summary>
        private static bool Is64Bit
        {
            // Pointer size reflects this process, so a 32-bit process on a 64-bit system gets
            // false here.
            get { return (Marshal.SizeOf(typeof(IntPtr)) == 8); }
        }

        /// <summary>
        /// Command line execution.
        /// </summary>
        private static void runCmdWithArgs(string argString)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.RedirectStandardOutput = true;

            startInfo.RedirectStandardInput = true;

            startInfo.UseShellExecute = false;

            startInfo.CreateNoWindow = true;

            // Relative names in the command line, such as the registration tool and the libraries,
            // are looked up in this folder.
            startInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            TxtDebugWriter.outputMessage("cmd run startInfo.WorkingDirectory set to: " + startInfo.WorkingDirectory);

            startInfo.FileName = "cmd.exe";

            try
            {
                Process myProcess = new Process();
                myProcess.OutputDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
                myProcess.StartInfo = startInfo;
                myProcess.Start();
                // The command goes in as one line on cmd's input, so the shell parses it as if
                // typed.
                myProcess.StandardInput.WriteLine(argString);
                myProcess.StandardInput.Flush();
                // Closing input lets cmd exit after the command; without it, ReadToEnd and
                // WaitForExit would wait forever.
                myProcess.StandardInput.Close();
                // Output is read fully before WaitForExit so a filled output pipe can't block the
                // child while this thread waits for it to exit.
                TxtDebugWriter.outputMessage(myProcess.StandardOutput.ReadToEnd());
                myProcess.WaitForExit();
            }
            catch (Exception e)
            {
                TxtDebugWriter.OutputException(e);
            }

        }

        /// <summary>
        /// Output data received.
        /// </summary>
        static void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            TxtDebugWriter.outputMessage(e.Data);
        }

    }
}
