using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace RevampZentevikService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;
        
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }// constructor

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            serviceProcessInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();

            // Here you can set properties on serviceProcessInstaller or register event handlers
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller.Password = null;
            serviceProcessInstaller.Username = null;

            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.DelayedAutoStart = true;

            CServiceConfig SvcCfg = new CServiceConfig();
            if (SvcCfg != null && !string.IsNullOrEmpty(SvcCfg.ServiceName))
            {
                serviceInstaller.ServiceName = SvcCfg.ServiceName;
                serviceInstaller.DisplayName = SvcCfg.ServiceName;
            }
            else
            {
                serviceInstaller.ServiceName = "RevampZentevikService";
                serviceInstaller.DisplayName = "RevampZentevikService";
            }

            if (SvcCfg != null && !string.IsNullOrEmpty(SvcCfg.ServiceDescription))
            {
                serviceInstaller.Description = SvcCfg.ServiceDescription;
            }

            Installers.AddRange(new Installer[] { serviceProcessInstaller, serviceInstaller });
        }

        #endregion
    }//class
}
