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
           RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\ZenmeZaTeamMessengerServer");
           if (key == null) { return false; }

           string acceptUnauthLogins = key.GetValue("ExpectSecurity") as string;
           key.Close();
           if (acceptUnauthLogins == null) { return false; }

           acceptUnauthLogins = acceptUnauthLogins.ToLower();
           if ((acceptUnauthLogins == null) || (acceptUnauthLogins == "") || (acceptUnauthLogins == "no") || (acceptUnauthLogins == "n") || (acceptUnauthLogins == "f") || (acceptUnauthLogins == "0") || (acceptUnauthLogins == "false"))
           {
              return false;
           }

           return true;
       }       

   }
}
