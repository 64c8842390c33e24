/*
 * Registers the service for installation: one installer sets its name, display name and manual
 * start, and another sets the account it runs under. Both are added to Installers so that install
 * and uninstall handle them together.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace fwScheduler.Service
{
	/// <summary>
	/// Windows Service Installation Helper
	/// </summary>
	[RunInstaller(true)]
	public class ServiceRegister : Installer
	{
		private ServiceInstaller serviceInstaller;
		private ServiceProcessInstaller processInstaller;

		public ServiceRegister()
		{
			//Set up the ServiceInstaller
			serviceInstaller = new ServiceInstaller();
			serviceInstaller.StartType = ServiceStartMode.Manual;
			// Reads the same static name that ServiceControl uses as its ServiceName.
			serviceInstaller.ServiceName = ServiceControl.ServiceControlName;
			serviceInstaller.DisplayName = ServiceControl.ServiceControlDesc;
			Installers.Add(serviceInstaller);

			//Set up the ProcessInstaller
			processInstaller = new ServiceProcessInstaller();
			processInstaller.Account = ServiceAccount.User;
			// With ServiceAccount.User and null credentials, the installer prompts for a user name
			// and password at install time.
			processInstaller.Username = null;
			processInstaller.Password = null;
			Installers.Add(processInstaller);
		}
	}
}
