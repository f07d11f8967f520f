using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// The server exe, started as its user starts it, serving SollaTo.IServerInterface with BasicDAL.
/// </summary>
public class ServerTests
{
    /// <summary>
    /// Message types as the replies carry them. A type of 0 means there is nothing new.
    /// </summary>
    const int CreateSession = 1, Text = 2, MediaFile = 4;

    /// <summary>
    /// Returns the parties' ids joined with ';' and puts the conversation id in the out parameter.
    /// </summary>
    static string Started(IServerInterface c, string from, string to, out string conversation)
    {
        SollaTo.PartyInfo[] parties;
        conversation = c.InitiateConnection(out parties, from, to);
        return string.Join(";", parties.Select(p => p.windowsID));
    }

    [Fact]
    public void RegistersAndLooksUpProfiles()
    {
        using (ServerProcess server = new ServerProcess().Start())
        {
            ServerInterfaceClient c = server.Http();
            c.Register("ann", "Ann Smith");
            c.Register("bob", "Bob Jones");

            Assert.Equal("Ann Smith", c.LookupProfile("ann", "ann").partyName);
            // A profile can be found by id, by display name or by email.
            Assert.Equal("bob", c.LookupProfile("ann", "Bob Jones").windowsID);
            Assert.Equal("bob", c.LookupProfile("ann", "bob@example.org").windowsID);
            Assert.Null(c.LookupProfile("ann", "nobody"));
            Assert.Equal(new[] { "ann", "bob" }, c.EnumContacts("ann").Select(x => x.windowsID).OrderBy(x => x));

            // only ann may change her profile
            SollaTo.ContactInfo forged = c.LookupProfile("bob", "ann");
            // Bob saves Ann's profile under his own id. The server must refuse and keep her name.
            forged.partyName = "Mallory";
            Assert.Contains("Access denied", Assert.ThrowsAny<FaultException>(() => c.SaveUser("bob", forged)).Message);
            Assert.Equal("Ann Smith", c.LookupProfile("ann", "ann").partyName);
        }
    }

    [Fact]
    public void ConversationEventsReachTheOtherPartiesInOrder()
    {
        using (ServerProcess server = new ServerProcess().Start())
        {
            ServerInterfaceClient c = server.Http();
            c.Register("ann", "Ann");
            c.Register("bob", "Bob");
            c.Register("cat", "Cat");

            string conv;
            Assert.Equal("ann;bob", Started(c, "ann", "bob", out conv));
            c.AddUserToConversation("ann", conv, "cat");
            c.SendText("ann", 0, conv, "hello", false);
            // A partial text arrives as "typing..." with MessageBody3 "partial": the line break is
            // dropped and "..." added.
            c.SendText("ann", 0, conv, "typing\r\n", true);

            // Bob's events in order: the session, the start notice, the invite, the final text and
            // the partial text.
            SollaTo.ServerResponse[] bob = c.Poll("bob", 5);
            Assert.Equal(CreateSession, bob[0].MessageType);
            Assert.Equal("ann;Ann", bob[0].MessageBody1);
            Assert.Equal(conv, bob[0].MessageBody2);
            Assert.Equal(new[] { "ann", "bob" }, bob[0].Parties.Select(p => p.windowsID));
            Assert.All(bob.Skip(1), r => Assert.Equal(Text, r.MessageType));
            Assert.All(bob.Skip(1), r => Assert.Equal(conv, r.MessageBody1));
            // Final texts carry a bracketed suffix after the text, which the partial one does not.
            Assert.StartsWith("Ann has started a messaging session. [", bob[1].MessageBody2);
            Assert.StartsWith("Cat has been invited to join the conversation. [", bob[2].MessageBody2);
            Assert.Equal(new[] { "ann", "bob", "cat" }, bob[2].Parties.Select(p => p.windowsID));
            Assert.StartsWith("hello [", bob[3].MessageBody2);
            Assert.Equal("typing...", bob[4].MessageBody2);
            Assert.Equal("partial", bob[4].MessageBody3);

            // a final text replaces the partial one still queued for cat
            c.TerminateConversation("bob", conv);
            // Polling from bob[4]'s version returns only what came after those five events.
            Assert.StartsWith("Bob has left the conversation. [", c.Poll("bob", 1, bob[4].SystemVersion)[0].MessageBody2);
            SollaTo.ServerResponse[] cat = c.Poll("cat", 5);
            Assert.StartsWith("Bob has left the conversation. [", cat[3].MessageBody2);
            // Type 0 here shows cat's queue held only four events, because the partial text was
            // replaced.
            Assert.Equal(0, cat[4].MessageType);

            // the new party gets the conversation so far
            Assert.Equal(CreateSession, cat[0].MessageType);
            Assert.StartsWith("Ann has started a messaging session. [", cat[0].MessageBody3);
        }
    }

    [Fact]
    public void UpToDateReplyCarriesEveryonesStatus()
    {
        using (ServerProcess server = new ServerProcess().Start())
        {
            ServerInterfaceClient c = server.Http();
            c.Register("ann", "Ann");
            c.Register("bob", "Bob");
            // Bob's poll sets his status to Busy.
            Assert.Equal(0, c.PollServer("bob", "Busy", 0).MessageType);
            SollaTo.ServerResponse reply = c.PollServer("ann", "Online", 0);
            Assert.Equal(0, reply.MessageType);
            // Each user appears by id and by name, each entry ending in ';'.
            Assert.Contains("bob=Busy;", reply.MessageBody1);
            Assert.Contains("Bob=Busy;", reply.MessageBody1);
            Assert.Contains("ann=Online;", reply.MessageBody1);
        }
    }

    [Fact]
    public void FilesAndMediaFilesReachTheOtherParty()
    {
        using (ServerProcess server = new ServerProcess().Start())
        {
            ServerInterfaceClient c = server.Http();
            c.Register("ann", "Ann");
            c.Register("bob", "Bob");
            string conv;
            Started(c, "ann", "bob", out conv);
            // 30,000 bytes of a repeating pattern, e.g. 0, 7, 14, so any reordering or truncation
            // shows.
            byte[] large = Enumerable.Range(0, 30000).Select(i => (byte)(i * 7)).ToArray();
            c.SendFile("ann", conv, "report.bin", large);
            c.SendMediaFile("ann", conv, "clip.wav", new byte[] { 1, 2, 3 });

            // Bob's events: the session, the start notice, the file notice, the media notice and
            // the media payload.
            SollaTo.ServerResponse[] bob = c.Poll("bob", 5);
            // The guid in the token names the stored file under Files and is the key for GetFile.
            Match token = Regex.Match(bob[2].MessageBody2, @"^Ann : \[Sent file RENTELIOFileToken\(([0-9a-f-]+), report.bin\)\]");
            Assert.True(token.Success, bob[2].MessageBody2);
            string guid = token.Groups[1].Value;
            Assert.True(File.Exists(Path.Combine(server.Folder, "Files", guid)));
            Assert.Equal(large, c.GetFile("bob", guid));

            Assert.StartsWith("Ann : [Sent media file clip.wav]", bob[3].MessageBody2);
            Assert.Equal(MediaFile, bob[4].MessageType);
            Assert.Equal("Ann", bob[4].MessageBody1);
            Assert.Equal("clip.wav", bob[4].MessageBody2);
            // The media bytes travel inline as Base64 in MessageBody3.
            Assert.Equal(Convert.ToBase64String(new byte[] { 1, 2, 3 }), bob[4].MessageBody3);
            // An unknown guid gives null rather than a fault.
            Assert.Null(c.GetFile("bob", Guid.NewGuid().ToString()));
        }
    }

    [Fact]
    public void ServesOverNetTcp()
    {
        using (ServerProcess server = new ServerProcess().Start())
        {
            ServerInterfaceClient c = server.Tcp();
            c.Register("ann", "Ann");
            c.Register("bob", "Bob");
            string conv;
            Started(c, "ann", "bob", out conv);
            c.SendText("ann", 0, conv, "over tcp", false);
            // Index 2 comes after the session and the start notice.
            Assert.StartsWith("over tcp [", c.Poll("bob", 3)[2].MessageBody2);
        }
    }

    [Fact]
    public void StartsAsAServiceUnderMonoService()
    {
        using (ServerProcess server = new ServerProcess().Start(service: true))
        {
            ServerInterfaceClient c = server.Http();
            c.Register("ann", "Ann");
            Assert.Equal("Ann", c.LookupProfile("ann", "ann@example.org").partyName);
        }
    }

    [Fact]
    public void WithoutTheTransportKeyTheStartFailsWithItsMessage()
    {
        using (ServerProcess server = new ServerProcess())
        {
            // Removing the TelbeVel folder removes both port values. It is lower case, as
            // SetRegistry writes it.
            Directory.Delete(Path.Combine(server.Folder, "registry", "LocalMachine", "software", "telbevel"), true);
            string output;
            Assert.NotEqual(0, server.Run("mono", "ZenmeZaTeamMessengerServer.exe console", out output));
            Assert.Contains("Error - no transport properties have been set.", output);
        }
    }

    [Fact]
    public void TrialLicenceRefusesTheFourthUser()
    {
        using (ServerProcess server = new ServerProcess().Start())
        {
            ServerInterfaceClient c = server.Http();
            c.Register("u1", "U1");
            c.Register("u2", "U2");
            c.Register("u3", "U3");
            // Saving an existing user again does not count as a new one, so only the fourth
            // distinct user exceeds the trial's 3.
            c.Register("u3", "U3 renamed");
            FaultException fault = Assert.ThrowsAny<FaultException>(() => c.Register("u4", "U4"));
            Assert.Contains("exceeded your TotalSecureMessaging license", fault.Message);
            Assert.Equal(3, c.EnumContacts("u1").Length);
        }
    }

    [Fact]
    public void OnlyListedNonWindowsUsersMayRegister()
    {
        using (ServerProcess server = new ServerProcess())
        {
            // The list is separated by ';'. The id "Ann" is registered with the same case it is
            // listed in.
            server.SetRegistry(@"Software\ZenmeZaTeamMessengerServer", "AllowedNonWindowsAuthUsers", "Ann;bob;");
            server.Start();
            ServerInterfaceClient c = server.Http();
            c.Register("Ann", "Ann");
            // A DOMAIN\name:suffix token whose name is listed may save the profile of that name.
            c.SaveUser(@"DOMAIN\bob:x", new SollaTo.ContactInfo { windowsID = "bob", partyName = "Bob", email = "b" });
            FaultException fault = Assert.ThrowsAny<FaultException>(() => c.Register("eve", "Eve"));
            Assert.Contains("Access denied - user 'eve' is not authenticated", fault.Message);
            // Only the two listed users were stored, and Eve was not.
            Assert.Equal(2, c.EnumContacts("ann").Length);
        }
    }

    [Fact]
    public void AUserGroupNeedsWindowsCredentialsToRegister()
    {
        using (ServerProcess server = new ServerProcess())
        {
            // With a UserGroup set, a bare id without Windows credentials is refused.
            server.SetRegistry(@"Software\ZenmeZaTeamMessengerServer", "UserGroup", "Messenger Users");
            server.Start();
            ServerInterfaceClient c = server.Http();
            FaultException fault = Assert.ThrowsAny<FaultException>(() => c.Register("ann", "Ann"));
            Assert.Contains("Access denied - no mapped credentials were provided", fault.Message);
            Assert.Empty(c.EnumContacts("ann"));
        }
    }

    [Fact]
    public void RefusalsCarryTheirMessages()
    {
        using (ServerProcess server = new ServerProcess().Start())
        {
            ServerInterfaceClient c = server.Http();
            SollaTo.ContactInfo ann = c.Register("ann", "Ann");
            SollaTo.PartyInfo[] parties;
            FaultException unknown = Assert.ThrowsAny<FaultException>(() => c.InitiateConnection(out parties, "ann", "zed"));
            Assert.Contains("Unable to find user 'zed'", unknown.Message);
            // the message alone, without an exception detail and its stack trace
            Assert.IsType<FaultException>(unknown);
            Assert.Contains("Unable to find user 'nobody'", Assert.ThrowsAny<FaultException>(() => c.InitiateConnection(out parties, "nobody", "ann")).Message);
            Assert.Contains("Invalid contact 'zed'", Assert.ThrowsAny<FaultException>(() => c.AddUserToConversation("ann", "conv", "zed")).Message);
            // Deleting needs mapped credentials too, so the profile is still there afterwards.
            Assert.Contains("Access denied - no mapped credentials were provided", Assert.ThrowsAny<FaultException>(() => c.DeleteUser("ann", ann)).Message);
            Assert.NotNull(c.LookupProfile("ann", "ann"));
        }
    }

    [Fact]
    public void ContactsSurviveARestart()
    {
        using (ServerProcess server = new ServerProcess().Start())
        {
            server.Http().Register("ann", "Ann");
            // the Base64 of this id, the name of its file, holds a '/'
            server.Http().Register("张磊", "Zhang Lei");
            // Stop kills the process, so the contacts must come back from disk on the next start.
            server.Stop();
            server.Start();
            // Any token may look up a profile, here "x".
            Assert.Equal("Ann", server.Http().LookupProfile("x", "ann@example.org").partyName);
            Assert.Equal("Zhang Lei", server.Http().LookupProfile("x", "张磊").partyName);
        }
    }

    [Fact]
    public void HousekeepingDropsAConversationEveryoneLeft()
    {
        using (ServerProcess server = new ServerProcess().Start())
        {
            ServerInterfaceClient c = server.Http();
            c.Register("ann", "Ann");
            c.Register("bob", "Bob");
            c.Register("cat", "Cat");
            string conv;
            Started(c, "ann", "bob", out conv);
            c.TerminateConversation("ann", conv);
            c.TerminateConversation("bob", conv);
            // Both parties have left, so adding users starts a new session. Its history must not
            // hold the original start notice.
            c.AddUserToConversation("ann", conv, "cat");
            c.AddUserToConversation("ann", conv, "bob");

            // bob's fifth event: the new session, with only what was said since the drop
            SollaTo.ServerResponse session = c.Poll("bob", 5)[4];
            Assert.Equal(CreateSession, session.MessageType);
            Assert.StartsWith("Cat has been invited to join the conversation. [", session.MessageBody3);
        }
    }
}
