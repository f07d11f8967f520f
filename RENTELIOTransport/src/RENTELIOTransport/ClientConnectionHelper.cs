using System;
using System.Collections.Generic;
using System.Collections;
using Microsoft.ServiceModel.Samples;
using System.IO;
using System.ServiceModel;


namespace RENTELIOTransport
{
    /// <summary>
    /// The table is static, so every instance shares the cached connections: one per transport
    /// properties, and one under a fixed key for the configuration file.
    /// </summary>
    public class ClientConnectionHelper
    {
        private static Hashtable m_connections = new Hashtable();

        /// <summary>
        /// token is not used. A cached channel is returned as is, one per transport properties.
        /// Otherwise a new one is built from the configuration that GenerateConfig gives for the
        /// transport properties or, when they are empty, from TransportConfig\Transport.Config under
        /// the application base directory, and cached, unless a concurrent call cached one first.
        /// </summary>
        public IServerInterface GetConnection(string token, string transportProps)
        {
            string key = String.IsNullOrEmpty(transportProps) ? "SINGLETON" : transportProps;

            lock (m_connections)
            {
                if (m_connections[key] is IServerInterface)
                    return (m_connections[key] as IServerInterface);
            }

            // open up config file and create channel using it 
            string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"TransportConfig\Transport.Config");
            if (!String.IsNullOrEmpty(transportProps))
            {
                configFile = Path.GetTempFileName();
                File.WriteAllText(configFile, GenerateConfig(transportProps));
            }
            if (!File.Exists(configFile))
                throw new ApplicationException("Error - invalid Transport settings");

            CustomClientChannel<IServerInterface> clientChannel = new
                CustomClientChannel<IServerInterface>(configFile);
            if (!String.IsNullOrEmpty(transportProps))
                File.Delete(configFile);

            // The generated proxy over the channel's endpoint: callers find its methods, Close
            // among them, by reflection on its type, which a bare channel under Mono does not
            // reliably give.
            IServerInterface connection = new ServerInterfaceClient(clientChannel.Endpoint.Binding, clientChannel.Endpoint.Address);
            lock (m_connections)
            {
                // Another caller may have cached one meanwhile: that one is kept, and this one,
                // never opened, is dropped.
                if (m_connections[key] is IServerInterface)
                {
                    ((ICommunicationObject)connection).Abort();
                    return (m_connections[key] as IServerInterface);
                }
                m_connections[key] = connection;
            }

            return connection;
        }

        /// <summary>
        /// Close is looked up by reflection because the interface does not declare it. Errors while
        /// closing are ignored so the entry is still removed. A null connection clears every entry.
        /// </summary>
        public void RevokeConnection(IServerInterface connection)
        {
            lock (m_connections)
            {
                try
                {
                    if (connection != null)
                    {
                        System.Reflection.MethodInfo mi;
                        if ((mi = connection.GetType().GetMethod("Close")) != null)
                            mi.Invoke(connection, new object[] { });
                    }
                } catch
                {
                }

                // remove any entries which match the given connection
                foreach (DictionaryEntry entry in new ArrayList(m_connections))
                {
                    // The loop walks a copy so entries can be removed during it.
                    if (entry.Value as IServerInterface == connection || connection == null)
                        m_connections.Remove(entry.Key);
                }
            }
        }

        /// <summary>
        /// transportProps is the server's endpoint URL; its scheme picks the TCP or HTTP profile.
        /// </summary>
        public static string GenerateConfig(string transportProps)
        {
            Hashtable props = new Hashtable();
            props["URL"] = transportProps;
            return CommsProfiles.GetProfileConfigurationFile(transportProps.StartsWith("net.tcp://") ? "TCP" : "HTTP", props);
        }
    }
}
