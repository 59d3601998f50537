using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

//===========================================================================================
//This class is used to create and install the service
//===========================================================================================
[RunInstaller(true)]
public class RalraRexServiceInstaller : Installer
{
    ServiceProcessInstaller processInstaller;
    ServiceInstaller serviceInstaller;

    public RalraRexServiceInstaller()
    {
   processInstaller = new ServiceProcessInstaller();
    serviceInstaller = new ServiceInstaller();

    //set the privileges
    processInstaller.Account = ServiceAccount.LocalSystem;

    serviceInstaller.StartType = ServiceStartMode.Automatic;
    serviceInstaller.ServiceName = "RalraRex";
    serviceInstaller.DisplayName = "Computer Backup (BeldaTia Backup)";
    serviceInstaller.Description = "This service is responsible for backing up your computer to a remote location.";
        
    this.Installers.Add(serviceInstaller);
    this.Installers.Add(processInstaller);
    }
}
