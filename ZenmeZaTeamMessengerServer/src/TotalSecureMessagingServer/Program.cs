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
            // Passing "console" runs the service in this process instead of through the service
            // control manager; the array above is then built but not used.
            if (args.Length == 1 && args[0].ToLower() == "console")
            {
                (new RENTELIOService()).Start();
                // Keeps the process alive after OnStart returns, since the hosts only serve while
                // the process runs; the wait is finite, so console mode eventually exits.
                Thread.Sleep(100000000); 
                return;
            }
            ServiceBase.Run(ServicesToRun);
        }
    }
    class RENTELIOService : ServiceBase
    {
        ServiceHost m_sh1;
        ServiceHost m_sh2;
        private System.ComponentModel.IContainer components;
        public RENTELIOService()
        {
            InitializeComponent();
        }
        public void Start()
        {
            OnStart(new string[0]);
        }
        protected override void OnStart(string[] args)
        {
            Microsoft.Win32.RegistryKey key;
            // A missing key aborts the start with a message pointing to the configuration utility.
            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\TelbeVel");
            if ( key == null)
            {
                throw new ApplicationException("Error - no transport properties have been set.  Run the Total Secure Messaging Server configuration utility.");
            }
            string transSettings = key.GetValue("TransportSettings") as string;
            string transSettings2 = key.GetValue("TransportSettings2") as string;
            key.Close();
            int temp = 0;
            // Each endpoint opens only when its value is present and parses as an integer;
            // otherwise that host stays null and is skipped in OnStop.
            if (transSettings != null && int.TryParse(transSettings, out temp))
            {               
                m_sh1 =
                  new ServiceHost(typeof(TotalSecureMessaging.ServerLogic.ServerTransportHTTPImpl), new Uri("http://" + Environment.MachineName + ":" + transSettings + "/RENTELIO"));
                m_sh1.Description.Behaviors.Add(new RefusalFaults());
                m_sh1.Open();
            }
            if (transSettings2 != null && int.TryParse(transSettings2, out temp))
            {
                m_sh2 =
                  new ServiceHost(typeof(TotalSecureMessaging.ServerLogic.ServerTransportTCPImpl), new Uri("net.tcp://" + Environment.MachineName + ":" + transSettings2 + "/RENTELIO"));
                m_sh2.Description.Behaviors.Add(new RefusalFaults());
                // No stop follows a failed start, so if this Open throws, both hosts are closed here.
                try
                {
                    m_sh2.Open();
                }
                catch
                {
                    m_sh2.Abort();
                    m_sh2 = null;
                    OnStop();
                    throw;
                }
            }
        }
        protected override void OnStop()
        {
            // Hosts are nulled after closing so a repeated stop does not close them twice.
            if (m_sh1 != null)
            {
                m_sh1.Close();
                m_sh1 = null;
            }
            if (m_sh2 != null)
            {
                m_sh2.Close();
                m_sh2 = null;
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
