/*
 * Registers the program as an automatically starting LocalSystem service named calvaNor and starts
 * it once installation commits; RunInstaller lets the InstallHelper call in Main find this
 * installer.
 */
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace calvaNor
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();


            // 
            // serviceProcessInstaller1
            // 

            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            // 
            // serviceInstaller
            // 
            this.serviceInstaller.ServiceName = "calvaNor";
            this.serviceInstaller.Description = "This Service handles the communication to the \"isMobile device\".";
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;
            this.serviceInstaller.DisplayName = "Fabrikam Mobile Device Server";

            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                            this.serviceInstaller, this.serviceProcessInstaller1});

            Committed += new InstallEventHandler(ProjectInstaller_Committed);
        }

        private void ProjectInstaller_Committed(object sender, InstallEventArgs e)
        {
            using (ServiceController sc = new ServiceController("calvaNor"))
            {
                sc.Start();
            }
        }

    }
}
