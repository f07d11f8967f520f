using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// The install programs in a copy of the output, under Xvfb: every dialog is closed with its OK
/// button, as a person would.
/// </summary>
public class InstallTests
{
    /// <summary>
    /// Runs xdotool and returns its output trimmed. Window ids come one per line, so no match gives
    /// an empty string.
    /// </summary>
    static string Xdotool(string arguments)
    {
        ProcessStartInfo psi = new ProcessStartInfo("xdotool", arguments);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output.Trim();
        }
    }

    /// <summary>Clicks each OK button shown until the program ends; returns the clicks.</summary>
    static int CloseDialogsUntilExit(Process p, string expectedTitle = null)
    {
        int clicks = 0;
        // At 600 rounds of 200 ms, the program gets about two minutes of dialogs before its exit
        // is awaited.
        for (int i = 0; i < 600 && !p.HasExited; i++)
        {
            // With a title, OK is clicked only while a window of exactly that title is visible.
            // The ^ and $ make the name pattern match the whole title.
            if (expectedTitle == null || Xdotool("search --onlyvisible --name \"^" + expectedTitle + "$\"") != "")
            {
                foreach (string window in Xdotool("search --onlyvisible --name \"^OK$\"").Split('\n'))
                {
                    // Split on an empty result yields one empty entry, which is not a window.
                    if (window == "")
                        continue;
                    // The point 20,10 lies inside the button's window, so the click lands on the
                    // button.
                    Xdotool("mousemove --window " + window + " 20 10 click 1");
                    clicks++;
                }
            }
            Thread.Sleep(200);
        }
        // The program gets 30 more seconds to exit after the loop, and only a zero exit code
        // passes.
        Assert.True(p.WaitForExit(30000));
        Assert.Equal(0, p.ExitCode);
        return clicks;
    }

    [Fact]
    public void ServiceInstallerStubInstallsAndShowsTheMessage()
    {
        using (Install install = new Install())
        {
            Process p = install.Start("mono", "TotalSecureMessagingServiceInstallerStub.exe install");
            Assert.Equal(1, CloseDialogsUntilExit(p, "ZenmeZa TeamMessenger Server"));
            Assert.Equal("Installed SmartsIntegratorManagementService.ProjectInstaller",
                File.ReadAllText(Path.Combine(install.Folder, "ZenmeZaTeamMessengerServer.InstallLog")).Trim());
        }
    }

    [Fact]
    public void ServiceInstallerStubUninstalls()
    {
        using (Install install = new Install())
        {
            string output;
            Assert.Equal(0, install.Run("mono", "TotalSecureMessagingServiceInstallerStub.exe uninstall", out output));
            Assert.Equal("Uninstalled SmartsIntegratorManagementService.ProjectInstaller",
                File.ReadAllText(Path.Combine(install.Folder, "ZenmeZaTeamMessengerServer.InstallLog")).Trim());
        }
    }

    [Fact]
    public void InstallationLogicMakesTheDataFolders()
    {
        using (Install install = new Install())
        {
            string target = Path.Combine(install.Folder, "target");
            Process p = install.Start("mono", "InstallUtil.bin /i /targetDir=" + target + " TotalSecureMessagingInstallationLogic.dll");
            // one message box for each folder's ACL and one for the registry's, which Mono can't set
            Assert.Equal(6, CloseDialogsUntilExit(p));
            foreach (string folder in new[] { "Media", "Log", "TransportConfig", "Files", "Contacts" })
                Assert.True(Directory.Exists(Path.Combine(target, folder)), folder);
        }
    }
}
