/*
 * Installs the program as an automatically starting Windows service running under LocalSystem: the
 * constructor calls InitializeComponent, which configures a process installer and a service
 * installer and adds both to Installers.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace EfficientImageService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller() { InitializeComponent(); }
        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e){}
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {components.Dispose();}
            base.Dispose(disposing);
        }
        #region Component Designer generated code
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        /// <summary>
        /// ServiceName here matches the name ServiceMain assigns itself, so the service control
        /// manager can start the installed service.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceInstaller1.Description = "Save document directly from tablet devices";
            this.serviceInstaller1.DisplayName = "Northwind EfficientImage Service";
            this.serviceInstaller1.ServiceName = "EfficientImageService";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller1.AfterInstall += new InstallEventHandler(serviceInstaller1_AfterInstall); 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {this.serviceProcessInstaller1, this.serviceInstaller1});
        }
        #endregion
    }
}
