namespace ELDETEC.StudioUpdater.Service
{
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;

    /// <inheritdoc />
    [RunInstaller(true)]
    public class ProjectInstaller : Installer {
        private System.ComponentModel.IContainer components;
        private ServiceInstaller serviceInstaller;
        public ServiceProcessInstaller serviceProcessInstaller;

        public ProjectInstaller()
        {
            this.InitializeComponent();
        }

        private void serviceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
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
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();

            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;

            this.serviceInstaller.Description = "ELDETEC.StudioUpdaterService";
            this.serviceInstaller.DisplayName = "ELDETEC.StudioUpdaterService";
            this.serviceInstaller.ServiceName = "ELDETEC.StudioUpdaterService";
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller.AfterInstall += new InstallEventHandler(this.serviceInstaller_AfterInstall);
            this.Installers.AddRange(new Installer[] {
                this.serviceProcessInstaller,
                this.serviceInstaller,
            });
        }
        #endregion
    }
}
