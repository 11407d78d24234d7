using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Garbedor.Infra.Agent
{
    /// <summary>
    /// Provides the project installer.
    /// </summary>
    [RunInstallerAttribute(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller agentServiceInstaller;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectInstaller"/> class.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs after the service process has been installed. Can be used for additional configuration.
        /// </summary>
        /// <param name="sender">The caller of the method.</param>
        /// <param name="e">Event arguments.</param>
        private void serviceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        /// <summary>
        /// Runs after the service itself has been installed. Can be used to change specific settings.
        /// Has no effect right now.
        /// </summary>
        /// <param name="sender">The caller of the method.</param>
        /// <param name="e">Event arguments.</param>
        private void agentServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        /// <summary>
        /// Releases the resources used by the installer.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed.</param>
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
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.agentServiceInstaller = new ServiceInstaller();
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            this.serviceProcessInstaller.AfterInstall += new InstallEventHandler(this.serviceProcessInstaller_AfterInstall);
            // 
            // agentServiceInstaller
            // 
            this.agentServiceInstaller.Description = "Garbedor Infra monitors the status of your ICT infrastructure. Visit www.monitoring-portal.example to manage your account.";
            this.agentServiceInstaller.ServiceName = "Garbedor Infra Agent";
            this.agentServiceInstaller.AfterInstall += new InstallEventHandler(this.agentServiceInstaller_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
                this.serviceProcessInstaller,
                this.agentServiceInstaller});
        }
    }
}
