using System;

namespace RevampBrasavikService
{
	partial class ProjectInstaller
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

			this.serviceInstaller1.DelayedAutoStart = true;
			
			CServiceConfig servConfig = new CServiceConfig();
			if (servConfig != null && String.IsNullOrEmpty(servConfig.ServiceName) == false)
			{
				serviceInstaller1.ServiceName = servConfig.ServiceName;
				serviceInstaller1.DisplayName = servConfig.ServiceName;
			}
			else
			{
				serviceInstaller1.ServiceName = "RevampBrasavikService";
				serviceInstaller1.DisplayName = "RevampBrasavikService";
			}

			if (servConfig != null && String.IsNullOrEmpty(servConfig.ServiceDescription) == false)
			{
				serviceInstaller1.Description = servConfig.ServiceDescription;
			}

			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																			this.serviceProcessInstaller1,
																			this.serviceInstaller1});
		}

		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;
	}
}
