/*
 * Turns a transport profile name and a table of properties into WCF client configuration XML, and
 * supplies per-profile objects that hold, normalise and check the server URL. Each of the two
 * profiles, HTTP and TCP, has a config object whose URL setter forces the matching scheme, whose
 * GetAsHash yields a table keyed by the same property names the constructor reads, and whose
 * GetErrorDesc reports a bad URL. GetProfileConfigurationFile picks one of two fixed XML templates
 * by profile name, then fills its %Name% placeholders, first from the property table and then from
 * the current user and the URL's scheme. Profile names are matched exactly and case-sensitively,
 * and an unknown name yields a plain base object or an empty configuration.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;

namespace RENTELIOTransport
{
    /// <summary>
    /// Encapsulates available transport profiles
    /// </summary>
    public class CommsProfiles
    {
        #region Basic Binding
        /// <summary>
        /// Base object returned for an unknown profile: it holds no properties, so GetAsHash gives
        /// an empty table and GetErrorDesc an empty string.
        /// </summary>
        public class TransportConfigObject
        {
            public virtual Hashtable GetAsHash()
            {
                return new Hashtable();
            }

            /// <summary>
            /// An empty string means the settings are valid; the subclasses return a message
            /// otherwise.
            /// </summary>
            public virtual string GetErrorDesc()
            {
                return "";
            }
        }

        public class BasicHTTPTransportConfigObject : TransportConfigObject
        {
            string m_url = "";

            /// <summary>
            /// Only a string under "URL" is taken, and it goes through the URL setter so it is
            /// normalised; a missing or non-string value leaves m_url empty, which GetErrorDesc
            /// then reports as invalid.
            /// </summary>
            public BasicHTTPTransportConfigObject(System.Collections.IDictionary properties)
            {
                // read the URL from the properties if it is set, otherwise just use the default
                if (properties[PROP_URL] is string)
                {
                    URL = (string)properties[PROP_URL];
                }
            }

            [Description("The URL of the TotalSecureMessaging Server (in the form http[s]://serverName[:port][/folder])")]
            [Category("Basic HTTP Binding Properties"), Browsable(true)]
            public string URL
            {
                get { return m_url; }
                set
                {
                    if (!value.StartsWith("http"))
                        m_url = "http://" + value;
                    else
                        m_url = value;

                    m_url = m_url.Replace("http://net.tcp://", "http://");
                }
            }

            public override System.Collections.Hashtable GetAsHash()
            {
                Hashtable props = new Hashtable();
                // Stored under the same key the constructor reads, so this table passed back to
                // the constructor gives an object with the same URL.
                props[PROP_URL] = URL;
                props[PROP_RENTELIO_TRANSPORT_TYPE] = "Basic HTTP";

                return props;
            }

            public override string GetErrorDesc()
            {
                // Catches a value the setter kept because it starts with "http" without being
                // either scheme, such as "httpserver", as well as the empty default.
                if (!URL.StartsWith("http://") && !URL.StartsWith("https://"))
                    return "Invalid URL - the URL must start with http:// or https://";
                else
                    return "";
            }
        }

        public class BasicTCPTransportConfigObject : TransportConfigObject
        {
            string m_url = "";

            /// <summary>
            /// Same rule as the HTTP object: only a string under "URL" is taken, through the
            /// setter, and otherwise the empty default stays.
            /// </summary>
            public BasicTCPTransportConfigObject(System.Collections.IDictionary properties)
            {
                // read the URL from the properties if it is set, otherwise just use the default
                if (properties[PROP_URL] is string)
                {
                    URL = (string)properties[PROP_URL];
                }
            }

            [Browsable(true)]
            [Category("Basic TCP Binding Properties")]
            [Description("The URL of the TotalSecureMessaging Server (in the form net.tcp://serverName[:port][/folder])")]
            public string URL
            {
                get { return m_url; }
                set 
                {
                    if (!value.StartsWith("net.tcp://"))
                        m_url = "net.tcp://" + value;
                    else
                        m_url = value;

                    m_url = m_url.Replace("net.tcp://http://", "net.tcp://");
                }
            }

            public override System.Collections.Hashtable GetAsHash()
            {
                Hashtable props = new Hashtable();
                props[PROP_URL] = URL;
                props[PROP_RENTELIO_TRANSPORT_TYPE] = "Basic TCP";

                return props;
            }

            public override string GetErrorDesc()
            {
                if (!URL.StartsWith("net.tcp://"))
                    return "Invalid URL - the URL must start with net.tcp://";
                else
                    return "";
            }
        }
        #endregion

        #region Names of profile properties
        /// <summary>
        /// A property's key becomes the placeholder name in the templates, so the entry under "URL"
        /// fills %URL%.
        /// </summary>
        private const string PROP_URL = "URL";
        private const string PROP_RENTELIO_TRANSPORT_TYPE = "TransportType";
        #endregion

        #region Names of supported transports
        private const string PROFILE_NAME_BASIC_HTTP = "HTTP";
        private const string PROFILE_NAME_BASIC_TCP = "TCP";
        #endregion

        #region Method: EnumProfileNames
        /// <summary>
        /// The names that GetProfileConfigurationObject and GetProfileConfigurationFile accept,
        /// HTTP first.
        /// </summary>
        public static string[] EnumProfileNames()
        {
            return new string[] { PROFILE_NAME_BASIC_HTTP, PROFILE_NAME_BASIC_TCP };
        }
        #endregion

        #region Method: GetProfileConfigurationObject
        /// <summary>
        /// Exact, case-sensitive match; "http" or any other name falls through to the base object,
        /// which has no URL and reports no error.
        /// </summary>
        public static TransportConfigObject GetProfileConfigurationObject(string profileName, System.Collections.IDictionary props)
        {
            if (profileName == PROFILE_NAME_BASIC_HTTP)
            {
                return new BasicHTTPTransportConfigObject(props);
            }
            else if (profileName == PROFILE_NAME_BASIC_TCP)
            {
                return new BasicTCPTransportConfigObject(props);
            }

            return new TransportConfigObject();
        }
        #endregion

        #region Method: GetProfileConfigurationFile
        /// <summary>
        /// Returns the XML text itself, not a path. An unknown profile leaves config empty, so
        /// every replacement below changes nothing and an empty string is returned.
        /// </summary>
        public static string GetProfileConfigurationFile(string profileName, System.Collections.IDictionary props)
        {
            string config = "";

            if (profileName == PROFILE_NAME_BASIC_HTTP)
            {
                // Only this template carries %SecurityMode%, which is filled after the property
                // loop from the scheme of the URL.
                config = MakeString(new string[] {
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>",                                
                    "<configuration>",
                    "   <system.serviceModel>",
                    "       <bindings>",
                    "           <basicHttpBinding>",
                    "               <binding name=\"basicHttpBinding_IServerInterface\" closeTimeout=\"00:01:00\"",
                    "               openTimeout=\"00:01:00\" receiveTimeout=\"00:10:00\" sendTimeout=\"00:01:00\"",
                    "               allowCookies=\"false\" bypassProxyOnLocal=\"false\" hostNameComparisonMode=\"StrongWildcard\"",
                    "               maxBufferSize=\"5000000\" maxBufferPoolSize=\"20000000\" maxReceivedMessageSize=\"5000000\"",
                    "               messageEncoding=\"Text\" textEncoding=\"utf-8\" transferMode=\"Buffered\"",
                    "               useDefaultWebProxy=\"true\">",
                    "                  <readerQuotas maxDepth=\"32\" maxStringContentLength=\"1000000\" maxArrayLength=\"5000000\"",
                    "                   maxBytesPerRead=\"4096\" maxNameTableCharCount=\"16384\" />",
                    "                  <security mode=\"%SecurityMode%\">",
                    "                   <transport clientCredentialType=\"None\" proxyCredentialType=\"None\" realm=\"\" />",
                    "                   <message clientCredentialType=\"UserName\" algorithmSuite=\"Default\" />",
                    "                 </security>",
                    "               </binding>",
                    "           </basicHttpBinding>",
                    "       </bindings>",
                    "       <client>",
                    "           <endpoint address=\"%URL%\" binding=\"basicHttpBinding\"",
                    "           bindingConfiguration=\"basicHttpBinding_IServerInterface\" contract=\"IServerInterface\"",
                    "           name=\"basicHttpBinding_IServerInterface\" />",
                    "       </client>",
                    "   </system.serviceModel>",
                    "</configuration>"
                });
            }
            else if (profileName == PROFILE_NAME_BASIC_TCP)
            {
                // Uses Windows credentials with transport security and names the service identity
                // by %CurrentUser%, which is filled after the property loop.
                config = MakeString(new string[] {
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                    , "<configuration>"
                    , "   <system.serviceModel>"
                    , "       <bindings>"
                    , "           <netTcpBinding>"
                    , "               <binding name=\"netTcpBinding_IServerInterface\" closeTimeout=\"00:01:00\""
                    , "               openTimeout=\"00:01:00\" receiveTimeout=\"00:10:00\" sendTimeout=\"00:01:00\""
                    , "               transactionFlow=\"false\" transferMode=\"Buffered\" transactionProtocol=\"OleTransactions\""
                    , "               hostNameComparisonMode=\"StrongWildcard\" listenBacklog=\"10\""
                    , "               maxBufferPoolSize=\"20000000\" maxBufferSize=\"5000000\" maxConnections=\"10\""
                    , "               maxReceivedMessageSize=\"5000000\">"
                    , "                  <readerQuotas maxDepth=\"32\" maxStringContentLength=\"1000000\" maxArrayLength=\"5000000\""
                    , "                   maxBytesPerRead=\"4096\" maxNameTableCharCount=\"16384\" />"
                    , "               <reliableSession ordered=\"true\" inactivityTimeout=\"00:10:00\""
                    , "                   enabled=\"false\" />"
                    , "               <security mode=\"Transport\">"
                    , "               <transport clientCredentialType=\"Windows\" protectionLevel=\"EncryptAndSign\" />"
                    , "               <message clientCredentialType=\"Windows\" />"
                    , "               </security>"
                    , "               </binding>"
                    , "           </netTcpBinding>"
                    , "       </bindings>"
                    , "  <client>"
                    , "       <endpoint address=\"%URL%\" binding=\"netTcpBinding\""
                    , "       bindingConfiguration=\"netTcpBinding_IServerInterface\" contract=\"IServerInterface\""
                    , "       name=\"netTcpBinding_IServerInterface\">"
                    , "           <identity>"
                    , "               <userPrincipalName value=\"%CurrentUser%\" />"
                    , "           </identity>"
                    , "       </endpoint>"
                    , "  </client>"
                    , "  </system.serviceModel>"
                    , "</configuration>"
                });
            }

            // Each entry replaces %Key% with its value's text, a null value giving an empty
            // string; keys with no placeholder in the template, such as TransportType, change
            // nothing. This loop runs before the fixed replacements, so an entry keyed CurrentUser
            // or SecurityMode would fill that placeholder first.
            foreach (DictionaryEntry prop in props)
            {
                string val = "";

                if (prop.Value != null)
                    val = prop.Value.ToString();

                if (prop.Key as string == "URL")
                {
                    if (val.IndexOf("/" + Environment.MachineName + ":") >= 0)
                        val = val.Replace("/" + Environment.MachineName + ":", "/localhost:");
                }

                config = config.Replace("%" + prop.Key.ToString() + "%", val);
            }

            // replace any magic strings with the appropraite local values
            config = config.Replace("%CurrentUser%", Environment.UserDomainName + "\\" + Environment.UserName);
            // an https:// server is reached over TLS; a plain http:// one has no transport security
            config = config.Replace("%SecurityMode%", Convert.ToString(props[PROP_URL]).StartsWith("https://") ? "Transport" : "None");

            return config;
        }
        #endregion

        #region Misc functions
        // joins a list of strings together into a single string
        private static string MakeString(string[] subs)
        {
            // Every line, the last one included, is followed by Environment.NewLine, so the result
            // ends with a line break.
            string str = "";
            foreach (string sub in subs)
            {
                str += sub + Environment.NewLine;
            }

            return str;
        }
        #endregion
    }
}
