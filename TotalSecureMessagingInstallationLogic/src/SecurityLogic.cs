/*
 * Prepares an installed application at setup time. Install reads the target directory from the
 * install context and creates five data folders under it. It writes a read-and-execute rule for
 * the world SID onto each folder. Then, if the current firewall profile is enabled, it authorizes
 * the server executable and opens TCP port 96. Finally it grants the world SID full control on one
 * registry key under HKEY_CLASSES_ROOT. The authorizing and port-opening methods share a firewall
 * manager COM object cached in a static field, and errors in the folder, firewall and registry
 * steps are shown in message boxes or swallowed rather than rethrown.
 */
using Microsoft.Win32;
using System.IO;
using System;
using System.Collections;
using System.Collections.Generic;

using System.ComponentModel;
using System.Configuration;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security.Principal;

using System.Threading;
using System.Runtime.InteropServices;


using NetFwTypeLib;


namespace TotalSecureMessagingInstallationLogic
{
    [RunInstallerAttribute(true)]
    public class SecurityLogic : System.Configuration.Install.Installer

    {

            /// <summary>
            /// CreateFirewallManager activates the firewall manager COM object from this CLSID,
            /// while the two ProgIDs are resolved again each time a new rule object is created.
            /// </summary>
            private const string CLSID_FIREWALL_MANAGER = "{304CE942-6E39-40D8-943A-B913C40C9CD4}";
            private const string PROGID_AUTHORIZED_APPLICATION = "HNetCfg.FwAuthorizedApplication";
            private const string PROGID_OPEN_PORT = "HNetCfg.FWOpenPort";

        #region Implementation


            //
            // INetFwMgr singleton. 
            // 
        
            private static NetFwTypeLib.INetFwMgr sm_fm = null;

        

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // If the setup passes no targetDir parameter, this is null and Path.Combine in
            // InstallLogic throws before any folder is touched.
            String targetDir = Context.Parameters["targetDir"];
          
            InstallLogic(targetDir);

            //'Setting permission on registry enties for CLSIDs and App Ids

            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);


            try
            {
                RegistrySecurity rSecurity = new RegistrySecurity();
                // Both inherit flags make the full-control grant apply to subkeys created beneath
                // the key as well as to the key itself.
                RegistryAccessRule rule = new RegistryAccessRule(sid, RegistryRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);

                rSecurity.AddAccessRule(rule);

                // CreateSubKey opens the key when it already exists and creates it otherwise, so
                // the ACL is applied in both cases.
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("CLSID\\{E18FEC31-2EA1-49A2-A7A6-902DC0D1FF05}\\TreatAs"))
                {
                    key.SetAccessControl(rSecurity);
                }

            }
            catch (Exception ex)
            {
                // A failure is only shown to the user, and Install still returns normally.
                MessageBox.Show("Error setting registry permissions on CLSID\\{E18FEC31-2EA1-49A2-A7A6-902DC0D1FF05}\\TreatAs : " + ex.Message);
            }
        }


        // override the Commit Method
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

          
        }

        public void InstallLogic(string targetDir)
        {

            // Each folder is handled by its own call, so a failure on one shows its own message
            // and the remaining folders are still processed.
            SetSecurityNew(System.IO.Path.Combine(targetDir, "Media"));
            SetSecurityNew(System.IO.Path.Combine(targetDir, "Log"));
            SetSecurityNew(System.IO.Path.Combine(targetDir, "TransportConfig"));           
      
            SetSecurityNew(System.IO.Path.Combine(targetDir, "Files"));
            SetSecurityNew(System.IO.Path.Combine(targetDir, "Contacts"));


            // Any exception from COM activation or the profile query is swallowed, so installation
            // continues without firewall rules.
            try
            {
                INetFwMgr fwManager = GetFirewallManager();

                // When the current profile reports the firewall as disabled, neither the
                // application nor the port is registered.
                bool fwEnabled = fwManager.LocalPolicy.CurrentProfile.FirewallEnabled;

                if (fwEnabled)
                {
                    // The executable is expected directly inside targetDir, and the boolean
                    // results of both calls are ignored.
                    AuthorizeApplication(RENTELIOBranding.BrandHelper.GetAppName(), System.IO.Path.Combine(targetDir, "TotalSecureMessagingServer.EXE"), NET_FW_SCOPE_.NET_FW_SCOPE_ALL, NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);

                    GloballyOpenPort("Port 96", 96, NET_FW_SCOPE_.NET_FW_SCOPE_ALL, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP, NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);
                }
            }
            catch
            { }

        }


        //
        // Retrieve the firewall singleton
        //
        private static NetFwTypeLib.INetFwMgr GetFirewallManager()
        {
            if (sm_fm != null)
                return sm_fm;

        
            // Only a non-null manager counts as cached: if activation yields null, the next call
            // tries CreateFirewallManager again.
            sm_fm = CreateFirewallManager();

            return sm_fm;
        }


        //
        // Create the firewall manager through COM
        //
        private static NetFwTypeLib.INetFwMgr CreateFirewallManager()
        {
            Type objectType = Type.GetTypeFromCLSID(new System.Guid(CLSID_FIREWALL_MANAGER));
            // The as cast yields null instead of throwing when the created object does not
            // implement INetFwMgr.
            return Activator.CreateInstance(objectType) as NetFwTypeLib.INetFwMgr;
        }

        //
        // Add an application to the authorized list.
        //
        public bool AuthorizeApplication(string title, string applicationPath, NetFwTypeLib.NET_FW_SCOPE_ scope, NetFwTypeLib.NET_FW_IP_VERSION_ ipVersion)
        {
            Type objectType = Type.GetTypeFromProgID(PROGID_AUTHORIZED_APPLICATION);
            // The rule object is created outside the try, so an activation error propagates to the
            // caller instead of producing false.
            NetFwTypeLib.INetFwAuthorizedApplication auth = Activator.CreateInstance(objectType) as NetFwTypeLib.INetFwAuthorizedApplication;
            auth.Name = title;
            auth.ProcessImageFileName = applicationPath;
            auth.Scope = scope;
            auth.IpVersion = ipVersion;
            auth.Enabled = true;

            NetFwTypeLib.INetFwMgr mgr = GetFirewallManager();
            try
            {
                // Only the Add is guarded, and any exception it throws is turned into a false
                // result.
                mgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(auth);
            }
            catch (Exception ex)
            {

                return false;
            }
            
            return true;
        }
            #endregion

        #region Open Port

            //
            // Add a punched hole to the firewall
            //
        public bool GloballyOpenPort(string title, int portNo, NetFwTypeLib.NET_FW_SCOPE_ scope, NetFwTypeLib.NET_FW_IP_PROTOCOL_ protocol, NetFwTypeLib.NET_FW_IP_VERSION_ ipVersion)
        {
            Type objectType = Type.GetTypeFromProgID(PROGID_OPEN_PORT);
            // Same pattern as AuthorizeApplication, with a fresh port object for each call.
            NetFwTypeLib.INetFwOpenPort port = Activator.CreateInstance(objectType) as NetFwTypeLib.INetFwOpenPort;
            port.Name = title;
            port.Port = portNo;
            port.Scope = scope;
            port.Protocol = protocol;
            port.IpVersion = ipVersion;

            NetFwTypeLib.INetFwMgr mgr = GetFirewallManager();
            try
            {
                // A failed Add returns false, and the exception detail is discarded.
                mgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(port);
            }
            catch (Exception ex)
            {
                
                return false;
            }
            return true;
        }
        #endregion
  

    public void SetSecurityNew(string targetDir)
    {
        SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

        try
        {
            // A missing folder is created first so the ACL can be applied to it.
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            DirectorySecurity ds = new DirectorySecurity();

            // The read-and-execute grant is inherited by files and subfolders through
            // ObjectInherit and ContainerInherit.
            FileSystemAccessRule rule = new FileSystemAccessRule(
                sid,
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None,
                AccessControlType.Allow);

            ds.AddAccessRule(rule);

            Directory.SetAccessControl(targetDir, ds);
        }
        catch (Exception ex)
        {
            // The error is reported to the user and not rethrown, so the caller continues with the
            // next folder.
            MessageBox.Show("Error setting folder permissions on " + targetDir + " : " + ex.Message);
        }
    }
}
}
