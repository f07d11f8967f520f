using System;
using System.Windows.Forms;

namespace TotalSecureMessagingServer
{
    /// <summary>
    /// Dialog shown by ProjectInstaller.Install once the service has been installed.
    /// </summary>
    public class InstallationMessage : Form
    {
        public InstallationMessage()
        {
            Label label = new Label();
            label.Text = "The ZenmeZa TeamMessenger Server service has been installed.";
            label.Dock = DockStyle.Fill;
            Button ok = new Button();
            ok.Text = "OK";
            ok.Dock = DockStyle.Bottom;
            ok.Click += delegate { Close(); };
            Text = "ZenmeZa TeamMessenger Server";
            // The Fill label must be added first: docking lays out the button at the bottom, then
            // the label fills the rest.
            Controls.Add(label);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
