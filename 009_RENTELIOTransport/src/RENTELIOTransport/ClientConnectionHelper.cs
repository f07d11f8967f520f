using System;
using System.Collections.Generic;
using System.Collections;
using Microsoft.ServiceModel.Samples;
using System.IO;
using System.ServiceModel;


namespace RENTELIOTransport
{
    /// <summary>
    /// The table is static, so every instance shares the one cached connection stored under a fixed
    /// key.
    /// </summary>
    public class ClientConnectionHelper
    {
        private static Hashtable m_connections = new Hashtable();

        /// <summary>
        /// token is not used. A cached channel is returned as is. Otherwise a new one is built from
        /// TransportConfig\Transport.Config under the application base directory and replaces the
        /// cache entry.
        /// </summary>
        public IServerInterface GetConnection(string token)
        {
            const string KEY = "SINGLETON";

            lock (this)
            {
                if (m_connections[KEY] is IServerInterface)
                    return (m_connections[KEY] as IServerInterface);
            }

            // open up config file and create channel using it 
            string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"TransportConfig\Transport.Config");
            if (!File.Exists(configFile))
                throw new ApplicationException("Error - invalid Transport settings");

            CustomClientChannel<IServerInterface> clientChannel = new
                CustomClientChannel<IServerInterface>(configFile);

            IServerInterface connection = clientChannel.CreateChannel();
            m_connections[KEY] = connection;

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

        public static string GenerateConfig(string transportProps)
        {
            return "";
        }
    }
}
