using System;
using System.Windows.Forms;
using System.IO;

namespace TotalSecureMessagingServiceInstallerStub
{
    static class Program
    {
        /// <summary>
        /// Punto di ingresso principale dell'applicazione.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Any other argument or count does nothing.
            if ((args.Length == 1) && (args[0].ToLower() == "install"))
            {
                InstallService(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZenmeZaTeamMessengerServer.exe"), 1);
                try
                {
                    // Runs only after install, and failures are swallowed so the service install
                    // still counts as done.
                    string sFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), "SC.EXE");
                    string sArguments = "config NetTcpPortSharing start= demand";
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(sFile, sArguments);
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;
                    System.Diagnostics.Process.Start(psi).WaitForExit();
                }
                catch { }
            }
            else if ((args.Length == 1) && (args[0].ToLower() == "uninstall"))
            {
                InstallService(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZenmeZaTeamMessengerServer.exe"), 2);
            }
        }

        private static void InstallService(string targetPath, string exe, int mode)
        {
            string installUtil = Path.Combine(targetPath, "InstallUtil.bin");
            // GetTempFileName creates an empty file; the tool is copied beside it with ".exe"
            // appended, so both paths are deleted afterwards.
            string temp = Path.GetTempFileName();
            try
            {
                // File.Copy throws if the tool is missing, skipping the run; the finally block
                // still removes the temporary file.
                System.IO.File.Copy(installUtil, temp + ".exe");
                installUtil = temp + ".exe";
                // Path.Combine returns exe unchanged because it is already rooted, so the full
                // server path is passed quoted to allow spaces.
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(installUtil, (mode == 1 ? "/i \"" : "/u \"") + Path.Combine(targetPath, exe) + "\"");
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi);
                p.WaitForExit();
            }
            finally
            {
                System.IO.File.Delete(temp);
                System.IO.File.Delete(temp + ".exe");
            }
        }
    }
}
