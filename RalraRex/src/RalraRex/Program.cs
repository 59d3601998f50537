using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceProcess;
using System.Configuration.Install;

using RalraRex.Utilities;

namespace RalraRex
{
    //=====================================================================
    //Entry point
    //=====================================================================
 public static class Program
 {
  public static void Main(string[] args)
  {
   List<string> lArgs = new List<string>(args);
   if (lArgs.Contains("install"))
   {
    installService();
   }
   else if (lArgs.Contains("uninstall"))
   {
    uninstallService();
   }
   else
   {
    ServiceBase[] ServicesToRun = new ServiceBase[] { new RalraRexService() };

    if (System.Environment.UserInteractive) return;
    ServiceBase.Run(ServicesToRun);
   }
  }

  private static void installService()
  {
   try
   {
    string fullPath = Assembly.GetExecutingAssembly().Location;
    string[] args = new string[] { fullPath };

    ManagedInstallerClass.InstallHelper(args);
   }
   catch (Exception e)
   {
    Logger.logException(e, Logger.LogFile.SERVICE);
   }
  }

  private static void uninstallService()
  {
   try
   {
    string path = Assembly.GetExecutingAssembly().Location;
    string[] args = new string[] { "/u", path };

    ManagedInstallerClass.InstallHelper(args);
   }
   catch (Exception e)
   {
    Logger.logException(e, Logger.LogFile.SERVICE);
   }
  }
 }
}
