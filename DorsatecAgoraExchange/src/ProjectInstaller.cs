/*
 * Registers the exchange program as the Windows service "DorsatecExchange", run under LocalSystem
 * and started automatically. RunInstaller(true) lets installutil find this installer.
 */
namespace Dorsatec.Agora.Exchange
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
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

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            serviceInstaller1.Description = "Служба обмена";
            serviceInstaller1.DisplayName = "DorsatecExchange";
            serviceInstaller1.ServiceName = "DorsatecExchange";
            serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            Installers.AddRange(new System.Configuration.Install.Installer[] { serviceProcessInstaller1, serviceInstaller1});
        }
    }
}
