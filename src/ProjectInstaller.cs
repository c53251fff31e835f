/*
 * Installer classes that install tools find through RunInstaller(true). These register the service
 * to run under the LocalService account with an automatic, delayed start. InitializeComponent
 * builds a process installer for the account and a service installer for the names and start mode,
 * then adds both to Installers so they run together.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace com.obrefen.mivatia.beautywall.service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        /// <summary>
        /// Stays null, so Dispose has nothing of its own to free.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        
        public ProjectInstaller()
        {
            InitializeComponent();
        }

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
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller1.DelayedAutoStart = true;
            this.serviceInstaller1.Description = "Keeps the Mivatia Beauty Wall up to date.";
            this.serviceInstaller1.DisplayName = "Mivatia Beauty Wall Service";
            this.serviceInstaller1.ServiceName = "MivatiaBeautyWall";
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }

        #endregion
    }
}
