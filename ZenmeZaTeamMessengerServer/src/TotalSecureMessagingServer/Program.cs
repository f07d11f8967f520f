/*
 * Hosts the server's HTTP and TCP endpoints as WCF services, run either as a Windows service or,
 * with a single "console" argument, in the foreground. OnStart reads both ports from a
 * LocalMachine registry key and opens a ServiceHost for each port that parses as an integer,
 * adding a RefusalFaults behavior to each. OnStop closes whichever hosts are open and clears their
 * fields, so a later start can open them again.
 */
using SmartsIntegratorManagementService;
using System;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using TotalSecureMessaging.ServerLogic;
namespace TotalSecureMessagingServer
{
    class Program
    {
        static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new RENTELIOService()
            };
            // The check needs exactly one argument matching "console" in any case, so "Console"
            // qualifies but "console extra" does not.
            if (args.Length == 1 && args[0].ToLower() == "console")
            {
                (new RENTELIOService()).Start();
                // Open returns without blocking, so this sleep keeps the process and its hosts
                // alive for 100,000,000 ms, about 27.8 hours.
                Thread.Sleep(100000000); 
                return;
            }
            ServiceBase.Run(ServicesToRun);
        }
    }
    class RENTELIOService : ServiceBase
    {
        ServiceHost m_httpHost;
        ServiceHost m_tcpHost;
        private System.ComponentModel.IContainer components;
        public RENTELIOService()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Lets console mode reach the protected OnStart.
        /// </summary>
        public void Start()
        {
            OnStart(new string[0]);
        }
        protected override void OnStart(string[] args)
        {
            Microsoft.Win32.RegistryKey key;
            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\TelbeVel");
            // A missing key fails the start before any host is created.
            if ( key == null)
            {
                throw new ApplicationException("Error - no transport properties have been set.  Run the Total Secure Messaging Server configuration utility.");
            }
            string httpPort = key.GetValue("TransportSettings") as string;
            string tcpPort = key.GetValue("TransportSettings2") as string;
            key.Close();
            int temp = 0;
            // A port value that is missing or not an integer skips that transport without error,
            // so if both are skipped the service starts with no host open.
            if (httpPort != null && int.TryParse(httpPort, out temp))
            {               
                m_httpHost =
                  new ServiceHost(typeof(TotalSecureMessaging.ServerLogic.ServerTransportHTTPImpl), new Uri("http://" + Environment.MachineName + ":" + httpPort + "/RENTELIO"));
                m_httpHost.Description.Behaviors.Add(new RefusalFaults());
                m_httpHost.Open();
            }
            if (tcpPort != null && int.TryParse(tcpPort, out temp))
            {
                m_tcpHost =
                  new ServiceHost(typeof(TotalSecureMessaging.ServerLogic.ServerTransportTCPImpl), new Uri("net.tcp://" + Environment.MachineName + ":" + tcpPort + "/RENTELIO"));
                m_tcpHost.Description.Behaviors.Add(new RefusalFaults());
                // No stop follows a failed start, so if this Open throws, both hosts are closed here.
                try
                {
                    m_tcpHost.Open();
                }
                catch
                {
                    m_tcpHost.Abort();
                    m_tcpHost = null;
                    OnStop();
                    throw;
                }
            }
        }
        protected override void OnStop()
        {
            // The null checks let OnStop run after a partial start, when only the HTTP host was
            // opened.
            if (m_httpHost != null)
            {
                m_httpHost.Close();
                m_httpHost = null;
            }
            if (m_tcpHost != null)
            {
                m_tcpHost.Close();
                m_tcpHost = null;
            }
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
            components = new System.ComponentModel.Container();
            this.ServiceName = "RENTELIOService";
        }
    }
}
