namespace SmartsIntegratorManagementService
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller SmartsIntegratorManagementServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller SmartsIntegratorManagementServiceInstaller;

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
            this.SmartsIntegratorManagementServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.SmartsIntegratorManagementServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // SmartsIntegratorManagementServiceProcessInstaller
            // 
            this.SmartsIntegratorManagementServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.SmartsIntegratorManagementServiceProcessInstaller.Password = null;
            this.SmartsIntegratorManagementServiceProcessInstaller.Username = null;
            // 
            // SmartsIntegratorManagementServiceInstaller
            // 
            this.SmartsIntegratorManagementServiceInstaller.Description = "ZenmeZa TeamMessenger Server";
            this.SmartsIntegratorManagementServiceInstaller.DisplayName = "ZenmeZa TeamMessenger Server";
            this.SmartsIntegratorManagementServiceInstaller.ServiceName = "ZenmeZa TeamMessenger Server";
            this.SmartsIntegratorManagementServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.SmartsIntegratorManagementServiceProcessInstaller,
            this.SmartsIntegratorManagementServiceInstaller});

        }

        #endregion
    }
}
