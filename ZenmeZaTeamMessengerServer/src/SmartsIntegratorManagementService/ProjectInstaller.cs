using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TotalSecureMessagingServer;

namespace SmartsIntegratorManagementService
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(int hWnd);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern int GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "AttachThreadInput")]
        private static extern IntPtr AttachThreadInput(IntPtr idAttach, IntPtr idAttachTo, int fAttach);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern IntPtr GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // A failure of the base install ends the installation before the start and the dialog.
            base.Install(stateSaver);

            // A failure to start the service is swallowed, so installation still completes.
            try
            {
                System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController();
                // This name must match the ServiceName set in the designer installer, not the
                // "RENTELIOService" name in Program.cs.
                service.ServiceName = "ZenmeZa TeamMessenger Server";
                service.Start();
            }
            catch { }


            IntPtr callerWindow = new IntPtr(GetForegroundWindow());

            // Joins input with the thread owning the current foreground window so the dialog below
            // can take focus.
            AttachThreadInput(GetWindowThreadProcessId(callerWindow, new IntPtr(0)), new IntPtr(AppDomain.GetCurrentThreadId()), 1);

            InstallationMessage message = new InstallationMessage();
            message.ShowDialog();
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            try
            {
                try
                {
                    System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController();
                    service.ServiceName = "ZenmeZa TeamMessenger Server";
                    service.Stop();
                }
                catch { }
            }
            catch { }

            // Runs whether or not the service was running to be stopped; its failure ends the
            // uninstall.
            base.Uninstall(savedState);
        }
    }
}
