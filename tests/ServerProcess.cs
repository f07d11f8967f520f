using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A copy of the build output (the install layout) in a temporary folder, with its own registry
/// folder, and the programs in it run under Mono the way their users start them.
/// </summary>
public class Install : IDisposable
{
    /// <summary>
    /// The bin folder two levels above the test's base directory, i.e. the install layout.
    /// </summary>
    public static readonly string Output = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin"));
    /// <summary>
    /// A fresh folder per instance, so tests never share files or registry values.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "tmsrv-" + Guid.NewGuid().ToString("N"));

    public Install()
    {
        Copy(Output, Folder);
    }

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(from))
            Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    /// <summary>Sets HKLM\keyPath\name as Mono keeps it under MONO_REGISTRY_PATH.</summary>
    public void SetRegistry(string keyPath, string name, string value)
    {
        // Mono's file registry keeps each key as a lower-case folder holding values.xml, hence the
        // lower-casing and forward slashes.
        string dir = Path.Combine(Folder, "registry", "LocalMachine", keyPath.ToLowerInvariant().Replace('\\', '/'));
        string file = Path.Combine(dir, "values.xml");
        Directory.CreateDirectory(dir);
        XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
        // Drops any earlier value of that name, so the file holds one entry per name.
        values.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
        values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value));
        values.Save(file);
    }

    public Process Start(string program, string arguments)
    {
        ProcessStartInfo psi = new ProcessStartInfo(program, arguments);
        psi.WorkingDirectory = Folder;
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        // Mono reads the registry from this copy, so each program sees only this install's
        // settings.
        psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
        // Lets Mono resolve Windows-style paths, with backslashes and differing case, on Linux.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        Process p = Process.Start(psi);
        return p;
    }

    /// <summary>Runs a program to its end and returns its exit code and everything it printed.</summary>
    public int Run(string program, string arguments, out string output, int timeoutMs = 60000)
    {
        Process p = Start(program, arguments);
        // Stderr is drained in the background while stdout is read. Reading one after the other
        // could block once the unread pipe fills.
        var err = p.StandardError.ReadToEndAsync();
        output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(timeoutMs), program + " " + arguments + " did not end");
        output += err.Result;
        return p.ExitCode;
    }

    public virtual void Dispose()
    {
        // Cleanup failures are ignored so Dispose never throws.
        try { Directory.Delete(Folder, true); } catch { }
    }
}

/// <summary>The server exe started in console mode (or under mono-service) on loopback ports.</summary>
public class ServerProcess : Install
{
    /// <summary>
    /// The port is released again before the server binds it, so it was only free a moment ago.
    /// </summary>
    public readonly int HttpPort = FreePort();
    public readonly int TcpPort = FreePort();
    Process m_process;

    public ServerProcess(string connectionString = "")
    {
        // The ports are stored as strings, as the server reads them.
        SetRegistry(@"Software\TelbeVel", "TransportSettings", HttpPort.ToString());
        SetRegistry(@"Software\TelbeVel", "TransportSettings2", TcpPort.ToString());
        SetRegistry(@"Software\ZenmeZaTeamMessengerServer", "ConnectionString", connectionString);
    }

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public ServerProcess Start(bool service = false)
    {
        m_process = service
            ? Start("mono-service", "--no-daemon -l:" + Path.Combine(Folder, "service.lock") + " ZenmeZaTeamMessengerServer.exe")
            : Start("mono", "ZenmeZaTeamMessengerServer.exe console");
        // Waits up to 300 × 100 ms = 30 s for both ports to accept connections.
        for (int i = 0; i < 300 && !(Listening(HttpPort) && Listening(TcpPort)); i++)
        {
            if (m_process.HasExited)
                throw new Exception("server ended: " + m_process.StandardError.ReadToEnd() + m_process.StandardOutput.ReadToEnd());
            Thread.Sleep(100);
        }
        Assert.True(Listening(TcpPort), "server is not listening");
        return this;
    }

    static bool Listening(int port)
    {
        // A connect that succeeds means something listens on the port.
        try { using (new TcpClient("127.0.0.1", port)) return true; }
        catch (SocketException) { return false; }
    }

    public void Stop()
    {
        if (m_process != null && !m_process.HasExited)
        {
            m_process.Kill();
            m_process.WaitForExit();
        }
        m_process = null;
    }

    public string Url { get { return "http://localhost:" + HttpPort + "/RENTELIO"; } }

    public ServerInterfaceClient Http()
    {
        BasicHttpBinding binding = new BasicHttpBinding();
        // 5,000,000 bytes leaves room for the file test's 30,000 bytes once encoded.
        binding.MaxReceivedMessageSize = 5000000;
        binding.ReaderQuotas.MaxArrayLength = 5000000;
        return new ServerInterfaceClient(binding, new EndpointAddress(Url));
    }

    public ServerInterfaceClient Tcp()
    {
        // net.tcp would otherwise default to Windows transport security.
        NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
        binding.MaxReceivedMessageSize = 5000000;
        binding.ReaderQuotas.MaxArrayLength = 5000000;
        return new ServerInterfaceClient(binding, new EndpointAddress("net.tcp://localhost:" + TcpPort + "/RENTELIO"));
    }

    public override void Dispose()
    {
        // The server is stopped first so it no longer writes into the folder while it is deleted.
        Stop();
        base.Dispose();
    }
}

public static class Client
{
    public static SollaTo.ContactInfo Register(this IServerInterface c, string id, string name)
    {
        SollaTo.ContactInfo user = new SollaTo.ContactInfo();
        user.windowsID = id;
        user.partyName = name;
        // The email is derived from the id, so lookups by email find the user.
        user.email = id + "@example.org";
        c.SaveUser(id, user);
        return user;
    }

    /// <summary>Polls count times as token, each time from the version of the reply before.</summary>
    public static SollaTo.ServerResponse[] Poll(this IServerInterface c, string token, int count, long version = 0)
    {
        SollaTo.ServerResponse[] replies = new SollaTo.ServerResponse[count];
        for (int i = 0; i < count; i++)
        {
            // Each reply's SystemVersion is sent back with the next poll, so every poll asks for
            // the event after the last one seen.
            replies[i] = c.PollServer(token, "Online", version);
            version = replies[i].SystemVersion;
        }
        return replies;
    }
}
