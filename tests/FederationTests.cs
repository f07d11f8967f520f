extern alias server;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using TotalSecureMessagingServerLogic;
using Xunit;

/// <summary>
/// Two servers on loopback, each with its own folder, registry and ports, linked over HTTP.
/// </summary>
public class FederationTests
{
    /// <summary>Polls as a client does, from the version of the reply before, until one matches.</summary>
    static SollaTo.ServerResponse PollUntil(IServerInterface c, string token, Func<SollaTo.ServerResponse, bool> match, ref long version, Func<int, string> status)
    {
        // The loop is bounded by 90 seconds, not by a count; i counts the polls so that status can
        // vary from one poll to the next.
        Stopwatch watch = Stopwatch.StartNew();
        for (int i = 0; watch.Elapsed.TotalSeconds < 90; i++)
        {
            SollaTo.ServerResponse reply = c.PollServer(token, status(i), version);
            version = reply.SystemVersion;
            if (match(reply))
                return reply;
        }
        throw new TimeoutException("nothing came for " + token);
    }

    [Fact]
    public void RemoteContactsGetStatusesConversationsAndFiles()
    {
        using (ServerProcess one = new ServerProcess().Start())
        using (ServerProcess two = new ServerProcess().Start())
        {
            // ann and cal live on server one and bob on server two; each side adds the other as a
            // remote contact.
            ServerInterfaceClient ann = one.Http(), bob = two.Http();
            ann.Register("ann", "Ann");
            ann.Register("cal", "Cal");
            bob.Register("bob", "Bob");
            ann.AddRemoteContact("ann", "bob@example.org", "Two Ltd", two.Url);
            bob.AddRemoteContact("bob", "ann@example.org", "One Ltd", one.Url);
            // A contact that server two does not know is refused with a fault naming the address.
            FaultException fault = Assert.ThrowsAny<FaultException>(() => ann.AddRemoteContact("ann", "zed@example.org", "Two Ltd", two.Url));
            Assert.Contains("Unable to locate contact 'zed@example.org'", fault.Message);

            SollaTo.ContactInfo remote = ann.LookupProfile("ann", "bob");
            Assert.True(remote.isExternal);
            Assert.Equal(two.Url, remote.transportSettings);
            Assert.Equal("Two Ltd", remote.location);

            // bob is up to date on his server before anything comes from the other one
            long bobVersion = 0, annVersion = 0;
            PollUntil(bob, "bob", r => r.MessageType == 0 && r.MessageBody1 != "A/B", ref bobVersion, i => "Busy");
            // ann alternates between Online and Away while waiting for bob's Busy to arrive from
            // server two.
            PollUntil(ann, "ann", r => r.MessageBody1 != null && r.MessageBody1.Contains("bob=Busy;"), ref annVersion, i => i % 2 == 0 ? "Online" : "Away");
            // server one polls for ann and cal together; cal, who never polled, keeps his own status
            PollUntil(bob, "bob", r => r.MessageBody1 != null && r.MessageBody1.Contains("cal=Unknown;"), ref bobVersion, i => "Busy");

            SollaTo.PartyInfo[] parties;
            string conv = ann.InitiateConnection(out parties, "ann", "bob");
            // The conversation reaches bob's server as type 1, with its id in MessageBody2 and the
            // parties in the order Ann, Bob.
            SollaTo.ServerResponse session = PollUntil(bob, "bob", r => r.MessageType == 1, ref bobVersion, i => "Busy");
            Assert.Equal(conv, session.MessageBody2);
            Assert.Equal(new[] { "Ann", "Bob" }, session.Parties.Select(p => p.partyName));

            // With a period of 251, which divides no power of two, a chunk lost or repeated at a
            // power-of-two size changes the bytes; the last byte is 19999 % 251 = 170.
            byte[] data = Enumerable.Range(0, 20000).Select(i => (byte)(i % 251)).ToArray();
            ann.SendFile("ann", conv, "plan.bin", data);
            SollaTo.ServerResponse file = PollUntil(bob, "bob", r => r.MessageBody2 != null && r.MessageBody2.Contains("RENTELIOFileToken("), ref bobVersion, i => "Busy");
            // The capture takes the text up to the first comma after "RENTELIOFileToken(".
            string guid = Regex.Match(file.MessageBody2, @"RENTELIOFileToken\(([^,]+),").Groups[1].Value;
            Assert.Equal(data, bob.GetFile("bob", guid));
        }
    }

    [Fact]
    public void TcpProfileGivesItsClientConfiguration()
    {
        string config = RENTELIOTransport.ClientConnectionHelper.GenerateConfig("net.tcp://" + Environment.MachineName + ":8081/RENTELIO");
        Assert.Contains("<endpoint address=\"net.tcp://localhost:8081/RENTELIO\" binding=\"netTcpBinding\"", config);
        Assert.Contains("<userPrincipalName value=\"" + Environment.UserDomainName + "\\" + Environment.UserName + "\" />", config);
        Assert.Contains("binding=\"basicHttpBinding\"", RENTELIOTransport.ClientConnectionHelper.GenerateConfig("http://host:8080/RENTELIO"));
    }

    [Fact]
    public void QueuedRemoteEventsOutliveHousekeeping()
    {
        Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Contacts"));
        Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Files"));
        BasicDAL dal = new BasicDAL();
        // The server alias picks the server assembly's SollaTo types, which share their names with
        // the client types used above.
        server::SollaTo.ServerResponse remote = new server::SollaTo.ServerResponse();
        remote.MessageType = 2;
        remote.MessageRecipient = "bob";
        remote.MessageBody2 = "hello from afar";
        remote.Parties = new server::SollaTo.PartyInfo[0];
        dal.QueueUserEvent(remote, "Ann;Bob", 7);
        dal.Housekeep();

        string parties;
        // Polling from version 6, one below the queued 7, returns the event, which Housekeep did
        // not drop.
        server::SollaTo.ServerResponse queued = dal.GetUserEvents("bob", "Online", 6, out parties);
        Assert.Equal("hello from afar", queued.MessageBody2);
        Assert.Equal(7, queued.SystemVersion);
    }
}
