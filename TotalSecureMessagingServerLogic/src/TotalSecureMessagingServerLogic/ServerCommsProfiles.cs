/*
 * Builds, as one string, a WCF configuration that hosts the same service contract through an HTTP
 * service and a TCP service, each with a metadata endpoint. Only the HTTP security element and the
 * server certificate element depend on the arguments; all other text is fixed. Entries are joined
 * with the platform newline, and several entries already contain embedded newlines.
 */
using System;

namespace TotalSecureMessagingServerLogic
{
    /// <summary>
    /// This class is used to program different bindings and configruations for differenht server transports at runtime
    /// </summary>
    public class ServerCommsProfiles
    {
        /// <summary>
        /// To be used by RENTELIO.Server.exe to setup ServerTransport to host on HTTP or TCP
        /// </summary>
        /// <param name="bSecure"></param>
        /// <param name="certName"></param>
        /// <returns></returns>
        public static string GenerateConfigurationFile(bool bSecure, string certName)
        {
            // Strips a leading "CN=", matched case-sensitively, because the name is used as a
            // FindBySubjectName value. For example, "CN=server1" becomes "server1". certName must
            // not be null, since StartsWith is called on it.
            if (certName.StartsWith("CN="))
            {
                certName = certName.Substring(3);
            }

            // Array order is the XML element order, and an empty entry still becomes a blank line.
            // If bSecure is false, the HTTP binding gets security mode None. If it is true and the
            // certificate name is neither empty nor "None", the binding gets message security with
            // user-name credentials. Otherwise the entry is empty and wsHttpBinding keeps its
            // default security. The certificate element in the HTTP behavior depends only on the
            // name, not on bSecure. The TCP binding gets no security element.
            string[] lines = new string[] {
                   "<?xml version=\"1.0\" encoding=\"utf-8\"?>",
                   "<configuration>",
                   "    <system.serviceModel>",
                   "       <services>",
                   "           <service",
                     "               name=\"TotalSecureMessaging.ServerLogic.ServerTransportHTTPImpl\"",
                     "                    behaviorConfiguration=\"TotalSecureMessagingHTTPBehavior\">",
                     "               <endpoint name=\"wsHttpBinding_IServerInterface\" bindingConfiguration=\"TotalSecureMessagingHTTPBindingConfig\"",
                     "                   address=\"\"",
                     "                   binding=\"wsHttpBinding\"",
                     "                   contract=\"SollaTo.IServerInterface\"/>",
                     "               <endpoint name=\"mexHttpBinding\"",
                     "                   contract=\"IMetadataExchange\"",
                     "                   binding=\"mexHttpBinding\"",
                     "                   address=\"mex\" />",
                   "           </service>",
                   "           <service",
                     "               name=\"TotalSecureMessaging.ServerLogic.ServerTransportTCPImpl\"",
                     "                    behaviorConfiguration=\"TotalSecureMessagingTCPBehavior\">",
                     "               <endpoint name=\"netTcpBinding_IServerInterface\"  bindingConfiguration=\"TotalSecureMessagingTCPBindingConfig\"",
                     "                   address=\"\"",
                     "                   binding=\"netTcpBinding\"",
                     "                   contract=\"SollaTo.IServerInterface\"/>",
                     "               <endpoint name=\"mexTcpBinding\"",
                     "                   contract=\"IMetadataExchange\"",
                     "                   binding=\"customBinding\"",
                     "                   bindingConfiguration=\"custommexTcpBindingConfig\"",
                     "                   address=\"mex\" />",
                   "           </service>",
                   "       </services>",
                   "       <bindings>"+System.Environment.NewLine+ "         <customBinding>",
                   "            <binding name=\"custommexTcpBindingConfig\">",
                   "                <tcpTransport portSharingEnabled=\"true\"/>",
                   "            </binding>",
                   "        </customBinding>",
                   "        <wsHttpBinding>"+System.Environment.NewLine+ "          <binding name=\"TotalSecureMessagingHTTPBindingConfig\" maxBufferPoolSize=\"20000000\" maxReceivedMessageSize=\"5000000\">"+System.Environment.NewLine,
                 !bSecure? "               <security mode=\"None\"/>" : 
                !String.IsNullOrEmpty(certName) && certName != "None" ?"               <security mode=\"Message\"> <message clientCredentialType=\"UserName\" algorithmSuite=\"TripleDes\"/> </security>":"",
                    "               <readerQuotas maxDepth=\"32\" maxStringContentLength=\"1000000\" maxArrayLength=\"5000000\"",
                 "\t                maxBytesPerRead=\"4096\" maxNameTableCharCount=\"16384\" />",
                   "          </binding>"+System.Environment.NewLine+ "        </wsHttpBinding>"+System.Environment.NewLine+ "        <netTcpBinding>"+System.Environment.NewLine+ "          <binding name=\"TotalSecureMessagingTCPBindingConfig\""+System.Environment.NewLine+ "               maxBufferSize=\"5000000\" maxBufferPoolSize=\"20000000\" maxReceivedMessageSize=\"5000000\" maxConnections=\"100\" portSharingEnabled=\"true\">",
                  "               <readerQuotas maxDepth=\"32\" maxStringContentLength=\"1000000\" maxArrayLength=\"5000000\"",
                 "\t                maxBytesPerRead=\"4096\" maxNameTableCharCount=\"16384\" />",

                   "          </binding>"+System.Environment.NewLine+ "        </netTcpBinding>"+System.Environment.NewLine+ "      </bindings>"+System.Environment.NewLine+ "       <behaviors>",
                   "           <serviceBehaviors>",
                   "               <behavior name=\"TotalSecureMessagingHTTPBehavior\" >",
                !String.IsNullOrEmpty(certName) && certName != "None" ? "                 <serviceCredentials><serviceCertificate findValue=\""+certName+"\" storeLocation=\"LocalMachine\" storeName=\"My\" x509FindType=\"FindBySubjectName\" /> </serviceCredentials>" : "",
                   "                   <serviceMetadata httpGetEnabled=\"true\"/>",
                   "               </behavior>",
                   "               <behavior name=\"TotalSecureMessagingTCPBehavior\" >",
                   "                   <serviceMetadata/>",
                   "               </behavior>",
                   "           </serviceBehaviors>",
                   "       </behaviors>",
                   "   </system.serviceModel>",
                   "</configuration>"
            };

            return MakeString(lines);
        }

        /// <summary>
        /// Appends every entry followed by Environment.NewLine, so the result always ends with a
        /// newline, and an empty array yields an empty string.
        /// </summary>
        private static string MakeString(string[] subs)
        {
            string sJoin = "";
            foreach (string s in subs)
            {
                sJoin += s + Environment.NewLine;
            }
            return sJoin;
        }
    }
}
