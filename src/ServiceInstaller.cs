/*
 * Marked with RunInstaller so install tools pick it up. It registers the service to start
 * automatically with a delayed start under the NetworkService account. After install it creates an
 * Application event log source with the same name.
 */
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;

namespace ValviFen
{
    [RunInstaller(true)]
    public class ServiceInstaller : System.Configuration.Install.Installer
    {
        //component overrides dispose to clean up the component list.
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;
        //NOTE: the following procedure is required by the Component Designer
        //It can be modified using the Component Designer,
        //do not modify it using the code editor.
        private System.ServiceProcess.ServiceInstaller ServiceInstaller1;
        private System.ServiceProcess.ServiceProcessInstaller ServiceProcessInstaller1;
        private const string APPNAME = "ValviFen";

        private void InitializeComponent()
        {
            this.ServiceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            this.ServiceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            // 
            // ServiceInstaller1
            // 
            this.ServiceInstaller1.DelayedAutoStart = true;
            this.ServiceInstaller1.DisplayName = APPNAME;
            this.ServiceInstaller1.ServiceName = "ValviFen";
            this.ServiceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ServiceProcessInstaller1
            // 
            this.ServiceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.NetworkService;
            this.ServiceProcessInstaller1.Password = null;
            this.ServiceProcessInstaller1.Username = null;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.ServiceInstaller1,
            this.ServiceProcessInstaller1});

        }

        public ServiceInstaller()
        {
            InitializeComponent();
            this.ServiceInstaller1.AfterInstall += ServiceInstaller1_AfterInstall;
        }
        /// <summary>
        /// Creating an event source needs administrative rights, which installation has and the
        /// NetworkService account does not. The existence check is there because CreateEventSource
        /// throws if the source is already registered.
        /// </summary>
        private void ServiceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            if (!EventLog.SourceExists(APPNAME))
            {
                EventLog.CreateEventSource(APPNAME, "Application");
            }
        }
    }
}
