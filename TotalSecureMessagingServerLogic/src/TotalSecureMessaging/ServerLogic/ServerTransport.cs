/*
 * Reads a machine-wide registry setting to decide whether the server expects transport security. A
 * missing key, a missing or non-string value, or one of a small set of negative spellings all
 * count as off.
 */
namespace TotalSecureMessaging.ServerLogic
{
   using System;
   using System.Data;
   using System.Xml.Serialization;
   using System.Data.SqlClient;

	using System.ServiceModel;
	using System.ServiceModel.Description;
	using System.Security.Principal;
	using System.Security.Permissions;

   using Microsoft.Win32;

   using SollaTo;


   public class ServerTransport
   {
       // returns true if this server is configured for transport security (e.g. HTTPS only)
       public static bool IsSecureTransport()
       {
           // The key is opened under the local machine hive, so every account on the host shares
           // the setting.
           RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\ZenmeZaTeamMessengerServer");
           if (key == null) { return false; }

           string expectSecurity = key.GetValue("ExpectSecurity") as string;
           key.Close();
           if (expectSecurity == null) { return false; }

           expectSecurity = expectSecurity.ToLower();
           // The comparison uses the lowercased text, so "No" or "FALSE" also mean off. Any other
           // non-empty value, such as "yes" or "1", turns security on.
           if ((expectSecurity == null) || (expectSecurity == "") || (expectSecurity == "no") || (expectSecurity == "n") || (expectSecurity == "f") || (expectSecurity == "0") || (expectSecurity == "false"))
           {
              return false;
           }

           return true;
       }       

   }
}
