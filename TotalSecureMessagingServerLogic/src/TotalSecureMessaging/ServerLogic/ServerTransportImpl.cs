using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml.Serialization;
using SollaTo;
using System.Web;

namespace TotalSecureMessaging.ServerLogic
{
    [ServiceBehavior(IncludeExceptionDetailInFaults = false,
        InstanceContextMode = InstanceContextMode.PerCall,
        ConcurrencyMode = ConcurrencyMode.Multiple, Namespace = "http://RENTELIO.com/")]
    public class ServerTransportImpl : IServerInterface
    {
        static ServerLogic m_logic;
        static object m_logicLock = new object();
        
        /// <summary>
        /// Server which runs as a WCF web or tcp service. Access data is via a DAL module.
        /// </summary>
        public ServerTransportImpl()
        {
            Microsoft.Win32.RegistryKey settingsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\ZenmeZaTeamMessengerServer");
            if (settingsKey == null)
                throw new ApplicationException("Error - no connection string property has been set.  Run the Total Secure Messaging Server configuration utility.");
            string conString = settingsKey.GetValue("ConnectionString") as string;
            settingsKey.Close();
            if (conString == null)
                throw new ApplicationException("Error - no connection string property has been set.  Run the Total Secure Messaging Server configuration utility.");
            // Calls run concurrently, so only the first of them makes the one ServerLogic.
            lock (m_logicLock)
            {
                if (m_logic == null)
                {
                    m_logic = new ServerLogic(conString);
                    System.Threading.Thread poller = new System.Threading.Thread(RemotePoll);
                    poller.IsBackground = true;
                    poller.Start();
                }
            }
        }

        /// <summary>
        /// Pulls statuses, events and files from the servers of external contacts, one poll at a
        /// time, every few seconds.
        /// </summary>
        static void RemotePoll()
        {
            while (true)
            {
                try
                {
                    m_logic.DoRemotePoll();
                }
                catch { }
                System.Threading.Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Find profile details for a user based on email or windows id
        /// </summary>
        /// <param name="token"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public ContactInfo LookupProfile(string token, string userId)
        {
            return m_logic.LookupProfile(token, userId);
        }

        /// <summary>
        /// Add user to a conversation
        /// </summary>
        /// <param name="token"></param>
        /// <param name="conversationId"></param>
        public string AddUserToConversation(string token, string conversationId, string userId)
        {
            return m_logic.AddUserToConversation(token, conversationId, userId);
        }

        /// <summary>
        /// Send file to a conversation
        /// </summary>
        /// <param name="token"></param>
        /// <param name="conversationId"></param>
        /// <param name="fileName"></param>
        public string SendMediaFile(string token, string conversationId, string fileName, byte[] fileContents)
        {
            m_logic.SendMediaFile(token, conversationId, fileName, fileContents);
            return "";
        }

        /// <summary>
        /// Send file to a conversation
        /// </summary>
        /// <param name="token"></param>
        /// <param name="conversationId"></param>
        /// <param name="fileName"></param>
        public string SendFile(string token, string conversationId, string fileName, byte[] fileContents)
        {
            m_logic.SendFile(token, conversationId, fileName, fileContents);
            return "";
        }

        /// <summary>
        /// Send text to a conversation
        /// </summary>
        /// <param name="token"></param>
        /// <param name="conversationId"></param>
        /// <param name="text"></param>
        public string SendText(string token, long sysVersion, string conversationId, string text, bool partial)
        {
            m_logic.SendText(token, sysVersion, conversationId, text, partial);
            return "";
        }

        /// <summary>
        /// Remove a user from a conversation
        /// </summary>
        /// <param name="token"></param>
        /// <param name="conversationId"></param>
        public void TerminateConversation(string token, string conversationId)
        {
            m_logic.TerminateConversation(token, conversationId);
        }

        /// <summary>
        /// List contacts
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public ContactInfo[] EnumContacts(string token)
        {
            return m_logic.EnumContacts(token);
        }

        /// <summary>
        /// delete a contact
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public void DeleteUser(string token, ContactInfo user)
        {
            m_logic.DeleteUser(token, user);
        }
        /// <summary>
        /// Set contact's new details
        /// </summary>
        /// <param name="token"></param>
        /// <param name="user"></param>
        public void SaveUser(string token, ContactInfo user)
        {
            m_logic.SaveUser(token, user);
        }

        public void AddRemoteContact(string token, string email, string organisation, string transportProps)
        {
            m_logic.AddRemoteContact(token, email, organisation, transportProps);
        }
        /// <summary>
        /// first thing to call to get all participant details for a new conversation.
        /// Fails if any of the parties are unknown.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="parties"></param>
        public string InitiateConnection(string token,
            string user, out PartyInfo[] parties)
        {
            return m_logic.InitiateConnection(token,
                user, out parties);
        }

        /// <summary>
        /// Main polling loop. Call after a send or after a suitable timeout if nothing has happened
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public ServerResponse PollServer(string token, string status, long sysVersion)
        {
            return m_logic.PollServer(token, status, sysVersion);
        }

        /// <summary>
        /// Reassembles split file
        /// </summary>
        /// <param name="token"></param>
        /// <param name="guid"></param>
        /// <returns></returns>
        public byte[] GetFile(string token, string guid)
        {
            return m_logic.GetFile(token, guid);
        }
    }

    /// <summary>
    /// Sends the service's own refusals to the client as their message alone, and any other error
    /// as WCF's generic fault, so no exception type or stack trace leaves the server. The host adds
    /// it to its service description before opening.
    /// </summary>
    public class RefusalFaults : IServiceBehavior, IErrorHandler
    {
        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
        {
        }

        public void Validate(ServiceDescription description, ServiceHostBase host)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers)
                dispatcher.ErrorHandlers.Add(this);
        }

        public bool HandleError(Exception error)
        {
            return false;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            if (error is ApplicationException || error is System.Security.SecurityException || error is InvalidOperationException)
                fault = Message.CreateMessage(version, new FaultCode("Sender"), error.Message, null);
        }
    }

    /// <summary>
    /// TCP based server transport implementation
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = false,
        InstanceContextMode = InstanceContextMode.PerCall,
        ConcurrencyMode = ConcurrencyMode.Multiple, Namespace = "http://RENTELIO.com/")]
    public class ServerTransportTCPImpl : ServerTransportImpl
    {
        public ServerTransportTCPImpl()
        {
        }
    }

    /// <summary>
    /// HTTP based server transport implementation
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = false,
        InstanceContextMode = InstanceContextMode.PerCall,
        ConcurrencyMode = ConcurrencyMode.Multiple, Namespace = "http://RENTELIO.com/")]
    public class ServerTransportHTTPImpl : ServerTransportImpl
    {
        public ServerTransportHTTPImpl()
        {
        }
    }
}
