/*
 * Supplies the two installers that register the service: one sets the account the process runs
 * under, and the other names the service after TunnelSrv's constant.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace CommTunnelService
{
    /// <summary>
    /// Registers TunnelSrv under its service name when InstallHelper installs this exe.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            // LocalSystem needs no user name or password at install time.
            processInstaller.Account = ServiceAccount.LocalSystem;

            ServiceInstaller serviceInstaller = new ServiceInstaller();
            serviceInstaller.ServiceName = TunnelSrv.cServiceName;

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
