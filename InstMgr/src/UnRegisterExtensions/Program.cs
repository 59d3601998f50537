using System;
using System.Collections.Generic;
using InstMgr;

namespace UnRegisterExtensions 
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string launchUninstallCode = "";
            string website = "";
            string urlEndpoint = "";
            bool deleteFiles = false;
            bool runSilent = false;

            // "/S" may appear anywhere; it is removed so the positional arguments keep their
            // indexes.
            List<string> argList = new List<string>(args);
            runSilent = argList.Contains("/S");
            if (runSilent)
            {
                argList.Remove("/S");
                args = argList.ToArray();
            }

            // Website and endpoint are only read as a pair; with one argument both stay empty.
            if (args.Length >= 2)
            {
                website = args[0];
                urlEndpoint = args[1];
            }

            if (args.Length >= 3)
            {
                // A value that does not parse leaves deleteFiles false.
                Boolean.TryParse(args[2], out deleteFiles);
            }

            if (args.Length >= 4)
            {
                launchUninstallCode = args[3];
            }

            Console.WriteLine("Killing Service");
            //shutdown service
            InstallManagement.KillServiceForUninstall(website);

            Console.WriteLine("Un-Registering Shell Extensions");
            //Unregister shell extensions
            InstallManagement.UnRegisterExtensions();


            // A non-empty code suppresses the questionnaire even when the code is out of range and
            // nothing is launched.
            if (!String.IsNullOrEmpty(launchUninstallCode))
            {
                long luc = 0;
                // A non-numeric code parses to 0 and is rejected by the range check below.
                long.TryParse(launchUninstallCode, out luc);
                
                //luc 5 is the restart code. do not use luc if we're running silent
                if (!runSilent && luc > 0 && luc <= 6 && luc != 5)
                {
                    InstallManagement.launchPartnerUninstall(launchUninstallCode);
                }
            }
            //don't go to the questionaire if we're doing a silent uninstall
            else if (!runSilent)
            {
                InstallManagement.LaunchUninstallQuestionnaire(website, urlEndpoint);
            }

            // clear the ~updates folder
            Console.WriteLine("Clearing cache");
            // Runs before DeleteEverything so the folder is gone even when the install directory
            // itself cannot be deleted.
            InstallManagement.ClearUpdatesFolder();

            if (deleteFiles)
            {
                //Delete Application Files
                Console.WriteLine("Deleting locked files");
                InstMgr.InstallManagement.DeleteEverything();
            }
        }
    }
}
