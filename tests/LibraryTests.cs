using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using RENTELIOTransport;
using TotalSecureMessaging.ServerLogic;
using TotalSecureMessagingServerLogic;
using Xunit;

public class LibraryTests
{
    /// <summary>
    /// Each key must be refused both when checked directly and when stored with SetLicense.
    /// </summary>
    static readonly string[] BadKeys = { "01-5999-0000", "00-ABCDEF", "00-x5999-0000", "00-5000-0000", "00-5999-0000" };

    [Fact]
    public void ExampleClientTalksToARunningServer()
    {
        using (ServerProcess server = new ServerProcess().Start())
        {
            string example = Path.GetFullPath(Path.Combine(Install.Output, "..", "examples", "ClientExample", "bin", "ClientExample.exe"));
            string output;
            Assert.Equal(0, server.Run("mono", "\"" + example + "\" " + server.Url, out output));
            Assert.Contains("event 1: alice;Alice", output);
            Assert.Contains("| Hello Bob [", output);
            Assert.Contains("status icon for Online: {Width=16, Height=16}", output);
        }
    }

    [Fact]
    public void MalformedExpiredOrForgedKeysLeaveTheTrial()
    {
        foreach (string key in BadKeys)
        {
            int users;
            Assert.False(Licensing.IsLicensed(key, out users), key);
            // A refused key still reports the trial's 3 users.
            Assert.Equal(3, users);
        }
        // SetLicense writes to the registry. The finally removes the key under both hives so later
        // tests start without a licence.
        try
        {
            foreach (string key in BadKeys)
            {
                Licensing.SetLicense(key);
                int users;
                string license;
                Assert.False(Licensing.IsLicensed(out users, out license), key);
                Assert.Equal(3, users);
                Assert.Equal("TRIAL", license);
            }
        }
        finally
        {
            // With false, a key that was never created is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\ZenmeZaTeamMessenger", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ZenmeZaTeamMessenger", false);
        }
    }

    [Fact]
    public void ServerConfigurationFollowsTheSecuritySettings()
    {
        string plain = ServerCommsProfiles.GenerateConfigurationFile(false, "None");
        Assert.Contains("<security mode=\"None\"/>", plain);
        Assert.DoesNotContain("serviceCertificate", plain);

        string secure = ServerCommsProfiles.GenerateConfigurationFile(true, "CN=messenger.example.org");
        Assert.Contains("<security mode=\"Message\">", secure);
        Assert.Contains("<serviceCertificate findValue=\"messenger.example.org\"", secure);

        // An empty certificate name with security on must still give well-formed XML.
        foreach (string config in new[] { plain, secure, ServerCommsProfiles.GenerateConfigurationFile(true, "") })
            Assert.Equal("configuration", XDocument.Parse(config).Root.Name.LocalName);
    }

    [Fact]
    public void SecureTransportIsOnlyAnAffirmativeExpectSecurity()
    {
        try
        {
            // without the key: no, and the check creates none
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\ZenmeZaTeamMessengerServer", false);
            // A missing key reads as not secure, and the check must not create the key as a side
            // effect.
            Assert.False(ServerTransport.IsSecureTransport());
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\ZenmeZaTeamMessengerServer"));

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\ZenmeZaTeamMessengerServer"))
            {
                Assert.False(ServerTransport.IsSecureTransport());
                // Only an affirmative value turns security on. Every other spelling, and a key
                // with no value at all, reads as off.
                foreach (string value in new[] { "", "No", "n", "F", "0", "FALSE" })
                {
                    key.SetValue("ExpectSecurity", value);
                    Assert.False(ServerTransport.IsSecureTransport(), value);
                }
                key.SetValue("ExpectSecurity", "Yes");
                Assert.True(ServerTransport.IsSecureTransport());
            }
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\ZenmeZaTeamMessengerServer", false);
        }
    }

    /// <summary>
    /// A null url leaves the URL property out of the table, which is how the missing-URL cases are
    /// built.
    /// </summary>
    static CommsProfiles.TransportConfigObject Profile(string name, string url)
    {
        Hashtable props = new Hashtable();
        if (url != null)
            props["URL"] = url;
        return CommsProfiles.GetProfileConfigurationObject(name, props);
    }

    [Fact]
    public void ProfilesNormaliseAndCheckTheirUrls()
    {
        Assert.Equal("http://srv:8080/RENTELIO", ((CommsProfiles.BasicHTTPTransportConfigObject)Profile("HTTP", "srv:8080/RENTELIO")).URL);
        Assert.Equal("http://srv:8080", ((CommsProfiles.BasicHTTPTransportConfigObject)Profile("HTTP", "net.tcp://srv:8080")).URL);
        Assert.Equal("net.tcp://srv:8081", ((CommsProfiles.BasicTCPTransportConfigObject)Profile("TCP", "http://srv:8081")).URL);
        Assert.Equal("net.tcp://srv:8081", ((CommsProfiles.BasicTCPTransportConfigObject)Profile("TCP", "srv:8081")).URL);

        Assert.Equal("", Profile("HTTP", "https://srv").GetErrorDesc());
        Assert.Equal("Invalid URL - the URL must start with http:// or https://", Profile("HTTP", "httpsrv").GetErrorDesc());
        Assert.Equal("Invalid URL - the URL must start with http:// or https://", Profile("HTTP", null).GetErrorDesc());
        Assert.Equal("", Profile("TCP", "srv").GetErrorDesc());
        Assert.Equal("Invalid URL - the URL must start with net.tcp://", Profile("TCP", null).GetErrorDesc());

        // An unknown profile name gives an object with no error and no properties, and no
        // configuration file.
        CommsProfiles.TransportConfigObject unknown = Profile("SMTP", "srv");
        Assert.Equal("", unknown.GetErrorDesc());
        Assert.Empty(unknown.GetAsHash());
        Assert.Equal("", CommsProfiles.GetProfileConfigurationFile("SMTP", Profile("HTTP", "srv").GetAsHash()));
        // Assert.Equal compares sequences in order, so the names must come out as HTTP then TCP.
        Assert.Equal(new[] { "HTTP", "TCP" }, CommsProfiles.EnumProfileNames());
    }

    [Fact]
    public void ClientConfigurationFillsTheUrlForLocalhost()
    {
        // The machine's own name must come out as localhost in the endpoint, with no % placeholder
        // left.
        Hashtable props = Profile("HTTP", "http://" + Environment.MachineName + ":8080/RENTELIO").GetAsHash();
        Assert.Equal("Basic HTTP", props["TransportType"]);
        string config = CommsProfiles.GetProfileConfigurationFile("HTTP", props);
        Assert.Contains("<endpoint address=\"http://localhost:8080/RENTELIO\" binding=\"basicHttpBinding\"", config);
        Assert.DoesNotContain("%", config);
        Assert.Equal("configuration", XDocument.Parse(config).Root.Name.LocalName);
        Assert.Contains("<security mode=\"None\">", config);

        // An https URL selects Transport security, while http gives None.
        props["URL"] = "https://elsewhere/RENTELIO";
        Assert.Contains("<security mode=\"Transport\">", CommsProfiles.GetProfileConfigurationFile("HTTP", props));

        props["URL"] = "http://elsewhere:8080/RENTELIO";
        Assert.Contains("address=\"http://elsewhere:8080/RENTELIO\"", CommsProfiles.GetProfileConfigurationFile("HTTP", props));
    }

    [Fact]
    public void ConcurrentCallersShareOneCachedConnection()
    {
        IServerInterface[] connections = new IServerInterface[8];
        // The barrier releases all eight threads at once so their GetConnection calls race. Every
        // caller must get the same instance.
        using (Barrier start = new Barrier(connections.Length))
        {
            Thread[] threads = Enumerable.Range(0, connections.Length).Select(i => new Thread(() =>
            {
                start.SignalAndWait();
                // The connection is never called here, so nothing has to listen on port 1.
                connections[i] = new ClientConnectionHelper().GetConnection(null, "http://localhost:1/RENTELIO");
            })).ToArray();
            foreach (Thread t in threads)
                t.Start();
            foreach (Thread t in threads)
                t.Join();
        }
        try
        {
            Assert.All(connections, c => Assert.Same(connections[0], c));
        }
        finally
        {
            // Clears the shared connection so it does not outlive this test.
            new ClientConnectionHelper().RevokeConnection(null);
        }
    }
}
