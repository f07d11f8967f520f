using System;
using System.Collections;
using System.IO;
using RENTELIOBranding;
using RENTELIOTransport;

namespace ClientExample
{
    /// <summary>
    /// The client libraries as a messenger client uses them: a transport profile, its
    /// configuration file, a connection, two users, a conversation and a poll.
    /// Usage: ClientExample.exe [server URL, default http://localhost:8080/RENTELIO]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            Hashtable props = new Hashtable();
            props["URL"] = args.Length > 0 ? args[0] : "http://localhost:8080/RENTELIO";
            CommsProfiles.TransportConfigObject profile = CommsProfiles.GetProfileConfigurationObject("HTTP", props);
            if (profile.GetErrorDesc() != "")
            {
                Console.Error.WriteLine(profile.GetErrorDesc());
                return 1;
            }
            string configFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TransportConfig");
            Directory.CreateDirectory(configFolder);
            File.WriteAllText(Path.Combine(configFolder, "Transport.Config"), CommsProfiles.GetProfileConfigurationFile("HTTP", profile.GetAsHash()));

            IServerInterface server = new ClientConnectionHelper().GetConnection(null, null);
            foreach (string user in new[] { "alice", "bob" })
            {
                SollaTo.ContactInfo info = new SollaTo.ContactInfo();
                info.windowsID = user;
                info.partyName = char.ToUpper(user[0]) + user.Substring(1);
                info.email = user + "@example.org";
                server.SaveUser(user, info);
            }

            SollaTo.PartyInfo[] parties;
            string conversation = server.InitiateConnection(out parties, "alice", "bob");
            server.SendText("alice", 0, conversation, "Hello Bob", false);
            Console.WriteLine("conversation " + conversation);

            long version = 0;
            for (int i = 0; i < 3; i++)
            {
                SollaTo.ServerResponse reply = server.PollServer("bob", "Online", version);
                version = reply.SystemVersion;
                Console.WriteLine("event " + reply.MessageType + ": " + reply.MessageBody1 + " | " + reply.MessageBody2);
            }
            Console.WriteLine("status icon for Online: " + BrandHelper.GetStatusIcon("Online").Size);
            return 0;
        }
    }
}
