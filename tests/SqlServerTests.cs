using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using TotalSecureMessagingServerLogic;
using Xunit;

/// <summary>The SQL Server stand-in of stubs/, on a loopback port, with the shipped schema.</summary>
public sealed class SqlServerStandIn : IDisposable
{
    static readonly string Root = Path.GetFullPath(Path.Combine(Install.Output, ".."));
    readonly string m_database = Path.GetTempFileName();
    readonly Process m_process;
    public readonly int Port = ServerProcess.FreePort();

    public SqlServerStandIn()
    {
        ProcessStartInfo psi = new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" \"{2}\" {3}",
            Path.Combine(Root, "stubs", "sqlserver_standin.py"),
            Path.Combine(Root, "TotalSecureMessagingServerLogic", "sql", "TeamMessenger.sql"), m_database, Port));
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        m_process = Process.Start(psi);
        m_process.StandardOutput.ReadLine();
    }

    // Enlist=false: Mono's net.tcp client leaves an ambient transaction on the test thread, and
    // the stand-in answers no DTC requests.
    public string ConnectionString
    {
        get { return "Server=127.0.0.1," + Port + ";Database=TeamMessenger;User Id=messenger;Password=secret;Encrypt=false;Enlist=false"; }
    }

    public void Dispose()
    {
        // WaitForExit after Kill lets the process exit before its database file is deleted.
        m_process.Kill();
        m_process.WaitForExit();
        File.Delete(m_database);
    }
}

public class SqlServerTests
{
    [Fact]
    public void ServerRunsThroughSqlServerDal()
    {
        using (SqlServerStandIn sql = new SqlServerStandIn())
        using (ServerProcess server = new ServerProcess(sql.ConnectionString).Start())
        {
            ServerInterfaceClient c = server.Http();
            c.Register("ann", "Ann");
            c.Register("bob", "Bob");
            c.Register("cat", "Cat");
            Assert.Equal("bob", c.LookupProfile("ann", "Bob").windowsID);
            Assert.Equal(3, c.EnumContacts("ann").Length);
            // With the SQL DAL, profiles must not also be written as contact files.
            Assert.Empty(Directory.GetFiles(Path.Combine(server.Folder, "Contacts")));

            SollaTo.PartyInfo[] parties;
            string conv = c.InitiateConnection(out parties, "ann", "bob");
            c.SendText("ann", 0, conv, "hello", false);
            c.AddUserToConversation("ann", conv, "cat");
            // 30000 bytes cycling 0 to 255.
            byte[] data = Enumerable.Range(0, 30000).Select(i => (byte)i).ToArray();
            c.SendFile("ann", conv, "big.bin", data);

            // Bob's five responses in order: session start, one not checked here, text, party
            // change with cat, file.
            SollaTo.ServerResponse[] bob = c.Poll("bob", 5);
            Assert.Equal(1, bob[0].MessageType);
            Assert.Equal(new[] { "ann", "bob" }, bob[0].Parties.Select(p => p.windowsID));
            Assert.StartsWith("hello [", bob[2].MessageBody2);
            Assert.Equal(new[] { "ann", "bob", "cat" }, bob[3].Parties.Select(p => p.windowsID));
            // The file notice carries the GUID between the first '(' and the next ','.
            string guid = bob[4].MessageBody2.Split('(', ',')[1];
            Assert.Equal(data, c.GetFile("bob", guid));

            // Cat's first response carries the history so far in MessageBody3, one line per entry.
            string[] soFar = c.Poll("cat", 1)[0].MessageBody3.Split('\n');
            Assert.StartsWith("Ann has started a messaging session. [", soFar[0]);
            Assert.StartsWith("hello [", soFar[1]);

            // Deletes through a separate DAL behind the server's back; the count below drops only
            // if the server re-reads SQL.
            SQLServerDAL dal = new SQLServerDAL(sql.ConnectionString);
            dal.DeleteContact("cat");
            Assert.Null(dal.LookupProfile(null, "cat"));
            Assert.Equal(2, c.EnumContacts("ann").Length);
        }
    }

    [Fact]
    public void ConversationSoFarJoinsTheLoggedLinesWithNewlines()
    {
        using (SqlServerStandIn sql = new SqlServerStandIn())
        {
            SQLServerDAL dal = new SQLServerDAL(sql.ConnectionString);
            Assert.Equal("", dal.GetConversationSoFar("c1"));
            dal.AddUserToConversation("c1", "ann", 1);
            dal.LogText("c1", "first", "ann", "Ann;");
            dal.LogText("c1", "second", "bob", "Ann;");
            // Every line, the last included, ends with a newline; an empty conversation gives "".
            Assert.Equal("first" + Environment.NewLine + "second" + Environment.NewLine, dal.GetConversationSoFar("c1"));
        }
    }

    [Fact]
    public void ReadStringTrimsAndTurnsNullIntoEmpty()
    {
        DataTable table = new DataTable();
        table.Columns.Add("Text", typeof(string));
        table.Columns.Add("Ref", typeof(Guid));
        Guid guid = Guid.NewGuid();
        table.Rows.Add("  padded \t", guid);
        table.Rows.Add(DBNull.Value, DBNull.Value);
        // Skips the constructor, so no connection string is needed; ReadString must not rely on
        // constructor-set fields.
        SQLServerDAL dal = (SQLServerDAL)FormatterServices.GetUninitializedObject(typeof(SQLServerDAL));
        using (IDataReader reader = table.CreateDataReader())
        {
            reader.Read();
            Assert.Equal("padded", dal.ReadString(reader, "Text"));
            Assert.Equal(guid.ToString(), dal.ReadString(reader, "Ref"));
            reader.Read();
            Assert.Equal("", dal.ReadString(reader, "Text"));
            Assert.Equal("", dal.ReadString(reader, "Ref"));
        }
    }
}
