/*
 * Implements the storage contract on SQL Server by running a named stored procedure for every
 * operation over one connection owned by the instance. Writes go through ExecuteSPStatement, which
 * pairs parameter names with values by position and passes them to ExecuteParameterisedSPQuery.
 * Reads open a data reader through OpenParameterisedSPReader and map each row with the Read
 * helpers, which turn database nulls and unconvertible values into defaults. Use of the connection
 * is serialised by the monitor on this instance: each reading method holds it until its reader is
 * disposed, and the query path holds it for the whole call. Both execution paths retry once, after
 * reconnecting, when SQL Server reports error number 10054 or 64.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading;
using SollaTo;

namespace TotalSecureMessagingServerLogic
{
    // Data Access Layer - concrete implementation of abstract base for MS SQL Server
    public class SQLServerDAL : DALBase
    {
        /// <summary>
        /// A name and value pair that MakeSQLParameter turns into a SqlParameter; it sorts by
        /// sortOrder rather than by name.
        /// </summary>
        public class Parameter : IComparable
        {
            public string Name;
            public object Value;
            public int sortOrder;

            public Parameter(string name, object val)
            {
                Name = name;
                Value = val;
            }

            #region IComparable Members

            /// <summary>
            /// Casts obj to Parameter, so comparing against any other type throws
            /// InvalidCastException; equal sortOrder values compare as 0.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (sortOrder < ((Parameter)obj).sortOrder)
                    return -1;
                if (sortOrder > ((Parameter)obj).sortOrder)
                    return 1;
                return 0;
            }

            #endregion IComparable Members
        }

        /// <summary>
        /// Opens the connection straight away, so a bad connection string or an unreachable server
        /// throws from the constructor; the string is kept so that Reconnect can open a fresh
        /// connection.
        /// </summary>
        public SQLServerDAL(string connStr)
        {
            m_connection = new SqlConnection(connStr);
            m_connectionString = connStr;
            m_connection.Open();
        }

        public override ContactInfo LookupProfile(string token, string userId)
        {
            IDataReader rdr;
            // The monitor stays held until the reader is disposed, because the reader runs over
            // the one shared connection and no other command may use it meanwhile.
            Monitor.Enter(this);
            try
            {
                rdr = OpenParameterisedSPReader("rentelio_spLookupProfile", new Parameter[] { new Parameter("UserId", userId) });

                using (rdr)
                {
                    // Only the first row is used; null means the procedure returned no row for
                    // this user.
                    if (rdr.Read())
                    {
                        ContactInfo rv = new ContactInfo();

                        // Null or missing column values come back as 0, false, an empty string or
                        // an empty array through the Read helpers, never as null.
                        rv.backCol = ReadInt(rdr, "BackColor");
                        rv.foreCol = ReadInt(rdr, "ForeColor");
                        rv.bold = ReadBool(rdr, "Bold");
                        rv.email = ReadString(rdr, "Email");
                        rv.extension = ReadString(rdr, "Extension");
                        rv.font = ReadString(rdr, "Font");
                        rv.image = ReadBinary(rdr, "Image");
                        rv.location = ReadString(rdr, "Location");
                        rv.mobile = ReadString(rdr, "Mobile");
                        rv.partyName = ReadString(rdr, "PartyName");
                        rv.telephone = ReadString(rdr, "Telephone");
                        rv.textSize = ReadInt(rdr, "FontSize");
                        rv.underline = ReadBool(rdr, "Underline");
                        rv.italic = ReadBool(rdr, "Italic");
                        rv.isExternal = ReadBool(rdr, "IsExternal");
                        rv.transportSettings = ReadString(rdr, "TransportSettings");
                        rv.windowsID = ReadString(rdr, "WindowsId");
                        return rv;
                    }
                    else
                        return null;
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Unlike SendFile, the contents arrive here as a string; the column names and values below
        /// must stay in the same order, because they are paired by index.
        /// </summary>
        public override void SendMediaFile(string conversationId, string fileName, string recipient, string sender, string fileContents, long systemVersion, string partyString)
        {
            ExecuteSPStatement(
                 "rentelio_spSendMediaFile",
                 new string[] { "ConversationId", "FileName", "Recipient", "Sender", "FileContents", "SystemVersion", "Parties" },
                 new object[] { conversationId, fileName, recipient, sender, fileContents, systemVersion, partyString });
        }
        /// <summary>
        /// The guid is stored as FileRef, the same parameter name that LookupFile uses to fetch the
        /// bytes back.
        /// </summary>
        public override void SendFile(string conversationId, string fileName, string guid, byte[] fileContents, long systemVersion)
        {
            ExecuteSPStatement(
                 "rentelio_spSendFile",
                 new string[] { "ConversationId", "FileName", "FileRef", "FileContents", "SystemVersion" },
                 new object[] { conversationId, fileName, guid, fileContents, systemVersion });
        }

        public override void SendText(string conversationId, string recipient, string text, string partial, long systemVersion, string partyString)
        {
            ExecuteSPStatement(
                 "rentelio_spSendText",
                 new string[] { "ConversationId", "Recipient", "Text", "PartialString", "SystemVersion", "Parties" },
                 new object[] { conversationId, recipient, text, partial, systemVersion, partyString });
        }

        public override void LogText(string conversationId, string text, string from, string parties)
        {
            ExecuteSPStatement("rentelio_spLogText",
                                new string[] { "ConversationId", "Text", "From", "Parties" },
                                new object[] { conversationId, text, from, parties });
        }

        public override void AddSession(string convId, string inviter, string recipient, string text, long sysVer, string parties)
        {
            ExecuteSPStatement("rentelio_spAddSession",
                                new string[] { "ConversationId", "Inviter", "Recipient", "Text", "SystemVersion", "Parties" },
                                new object[] { convId, inviter, recipient, text, sysVer, parties });
        }

        public override void AddUserToConversation(string conversationGuid, string userId, long sysVersion)
        {
            ExecuteSPStatement("rentelio_spAddUserToConversation",
                                new string[] { "ConversationId", "UserId", "SystemVersion" },
                                new object[] { conversationGuid, userId, sysVersion });
        }

        public override string GetConversationSoFar(string conversationId)
        {
            IDataReader rdr;
            Monitor.Enter(this);
            try
            {
                // The monitor is held while all rows are read; see LookupProfile.
                rdr = OpenParameterisedSPReader("rentelio_spGetLogText", new Parameter[] { new Parameter("ConversationId", conversationId) });
                StringBuilder sb = new StringBuilder();
                using (rdr)
                {
                    // Each row's trimmed Text is followed by Environment.NewLine, so rows "hi" and
                    // "bye " give "hi", newline, "bye", newline; no rows gives an empty string.
                    while (rdr.Read())
                        sb.Append(ReadString(rdr, "Text") + Environment.NewLine);
                }
                return sb.ToString();
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public override void TerminateConversation(string conversationId, string userId, long systemVersion)
        {
            // Only the given user is removed from the conversation; any other parties are left to
            // the stored procedure.
            ExecuteSPStatement("rentelio_spRemoveUserFromConversation",
                                new string[] { "ConversationId", "UserId", "SystemVersion" },
                                new object[] { conversationId, userId, systemVersion });
        }

        public override ContactInfo[] EnumContacts()
        {
            IDataReader rdr;
            Monitor.Enter(this);
            try
            {
                // Runs with no parameters and reads every row; an empty result set gives an empty
                // array, not null.
                rdr = OpenSPReader("rentelio_spLookupProfiles");
                List<ContactInfo> rv = new List<ContactInfo>();
                using (rdr)
                {
                    while (rdr.Read())
                    {
                        ContactInfo c = new ContactInfo();

                        c.backCol = ReadInt(rdr, "BackColor");
                        c.foreCol = ReadInt(rdr, "ForeColor");
                        c.bold = ReadBool(rdr, "Bold");
                        c.email = ReadString(rdr, "Email");
                        c.extension = ReadString(rdr, "Extension");
                        c.font = ReadString(rdr, "Font");
                        c.image = ReadBinary(rdr, "Image");
                        c.location = ReadString(rdr, "Location");
                        c.mobile = ReadString(rdr, "Mobile");
                        c.partyName = ReadString(rdr, "PartyName");
                        c.telephone = ReadString(rdr, "Telephone");
                        c.textSize = ReadInt(rdr, "FontSize");
                        c.underline = ReadBool(rdr, "Underline");
                        c.italic = ReadBool(rdr, "Italic");
                        c.isExternal = ReadBool(rdr, "IsExternal");
                        c.transportSettings = ReadString(rdr, "TransportSettings");
                        c.windowsID = ReadString(rdr, "WindowsId");

                        rv.Add(c);
                    }
                }

                return rv.ToArray();
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public override ContactInfo[] EnumConversationParties(string conversationId)
        {
            IDataReader rdr;
            Monitor.Enter(this);
            try
            {
                // Same column mapping as EnumContacts, but limited to the parties of one
                // conversation.
                rdr = OpenSPReader("rentelio_spGetConversationParties",
                                    new string[] { "ConversationId" },
                                    new object[] { conversationId });

                List<ContactInfo> rv = new List<ContactInfo>();

                using (rdr)
                {
                    while (rdr.Read())
                    {
                        ContactInfo c = new ContactInfo();

                        c.backCol = ReadInt(rdr, "BackColor");
                        c.foreCol = ReadInt(rdr, "ForeColor");
                        c.bold = ReadBool(rdr, "Bold");
                        c.email = ReadString(rdr, "Email");
                        c.extension = ReadString(rdr, "Extension");
                        c.font = ReadString(rdr, "Font");
                        c.image = ReadBinary(rdr, "Image");
                        c.location = ReadString(rdr, "Location");
                        c.mobile = ReadString(rdr, "Mobile");
                        c.partyName = ReadString(rdr, "PartyName");
                        c.telephone = ReadString(rdr, "Telephone");
                        c.textSize = ReadInt(rdr, "FontSize");
                        c.underline = ReadBool(rdr, "Underline");
                        c.italic = ReadBool(rdr, "Italic");
                        c.isExternal = ReadBool(rdr, "IsExternal");
                        c.transportSettings = ReadString(rdr, "TransportSettings");
                        c.windowsID = ReadString(rdr, "WindowsId");

                        rv.Add(c);
                    }
                }
                return rv.ToArray();
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public override void DeleteContact(string userId)
        {
            // A single-element name array, paired with the value array by index like every other
            // write.
            ExecuteSPStatement("rentelio_spDeleteContact", 
                new string[] {"UserId"},
                new object[] {userId});
        }

        public override void SaveUser(ContactInfo user)
        {
            // The 17 names and 17 values are matched by position, so a column added to one array
            // must go at the same index in the other; null fields are sent as DBNull by
            // MakeSQLParameter.
            ExecuteSPStatement(
                "rentelio_spSaveContact",
                new string[] 
                { 
                            "WindowsId",
                            "PartyName",
                            "Font",
                            "FontSize",
                            "BackColor",
                            "ForeColor",
                            "Bold",
                            "Italic",
                            "Underline",
                            "Email",
                            "Telephone",
                            "Extension",
                            "Image",
                            "Location",
                            "Mobile",
                            "IsExternal",
                            "TransportSettings"
                },

                new object[] 
            {
                user.windowsID,
                user.partyName,
                user.font,
                user.textSize,
                user.backCol,
                user.foreCol,
                user.bold,
                user.italic,
                user.underline,
                user.email,
                user.telephone,
                user.extension,
                user.image,
                user.location,
                user.mobile,
                user.isExternal,
                user.transportSettings
            });
        }

        public override ServerResponse GetUserEvents(string userId, string status, long sysVersion, out string parties)
        {
            IDataReader rdr;
            Monitor.Enter(this);
            try
            {
                // Assigned before anything else, so the out parameter is set even when no event is
                // returned or the reader throws.
                parties = "";
                rdr = OpenSPReader(
                    "rentelio_spGetUserEvents",
                    new string[] { "UserId", "Status", "SysVersion" },
                    new object[] { userId, status, sysVersion });

                using (rdr)
                {
                    // Only the first queued row is read per call, and null means no event is
                    // pending.
                    if (rdr.Read())
                    {
                        ServerResponse resp = new ServerResponse();

                        resp.MessageType = ReadInt(rdr, "EventType");
                        resp.MessageBody1 = ReadString(rdr, "Message1");
                        resp.MessageBody2 = ReadString(rdr, "Message2");
                        resp.MessageBody3 = ReadString(rdr, "Message3");
                        resp.MessageRecipient = ReadString(rdr, "MessageRecipient");
                        resp.SystemVersion = ReadLong(rdr, "SystemVersion");
                        parties = ReadString(rdr, "Parties");
                        // Closes the reader before returning; the enclosing using then disposes it
                        // again, which is harmless.
                        rdr.Close();
                        return resp;

                    }
                    else
                        return null;
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public override void QueueUserEvent(ServerResponse resp, string partyNames, long sysVersion)
        {
            // The system version sent is the sysVersion argument, not resp.SystemVersion; the
            // column names match the ones GetUserEvents reads back (EventType, Message1 to
            // Message3, Parties).
            ExecuteSPStatement("rentelio_spQueueUserEvent",
                                new string[] { "MessageRecipient", "EventType", "Parties", "Message1", "Message2", "Message3", "SystemVersion" },
                                new object[] { resp.MessageRecipient, resp.MessageType, partyNames, resp.MessageBody1, resp.MessageBody2, resp.MessageBody3, sysVersion });
        }

        public override byte[] LookupFile(string guid)
        {
            IDataReader rdr;
            Monitor.Enter(this);
            try
            {
                rdr = OpenSPReader("rentelio_spLookupFile", new string[] { "FileRef" }, new object[] { guid });

                using (rdr)
                {
                    // A missing row gives null, while a row whose FileContents is null gives an
                    // empty array, so the two cases can be told apart.
                    if (rdr.Read())
                    {
                        return ReadBinary(rdr, "FileContents");
                    }
                    else
                        return null;
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public override void Housekeep()
        {
            // ExecuteSPStatement takes the same monitor again; Monitor allows the owning thread to
            // re-enter, so this does not block.
            Monitor.Enter(this);
            try
            {
                ExecuteSPStatement("rentelio_spHousekeep", new string[0], new object[0]);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        // Utility functions

        private IDataReader OpenSPReader(string sp)
        {
            // Used by EnumContacts for a procedure that takes no parameters.
            return OpenParameterisedSPReader(sp, new Parameter[0]);
        }

        public IDataReader OpenSPReader(string sp, string[] parameters, object[] vals)
        {
            List<Parameter> prms = new List<Parameter>();

            // Names and values are paired by index: a shorter vals array throws
            // IndexOutOfRangeException, and extra values are ignored.
            for (int i = 0; i < parameters.Length; i++)
                prms.Add(new Parameter(parameters[i], vals[i]));

            return OpenParameterisedSPReader(sp, prms.ToArray());
        }

        /// <summary>
        /// Takes no lock itself; every caller in this class already holds the monitor on this
        /// instance and keeps it until the reader is disposed.
        /// </summary>
        public IDataReader OpenParameterisedSPReader(string sp, Parameter[] parameters)
        {
            for (int i = 0; i < 2; i++)
                {
                    try
                    {
                        SqlCommand cmd = new SqlCommand(sp, m_connection);

                        cmd.CommandType = CommandType.StoredProcedure;

                        foreach (Parameter p in parameters)
                            cmd.Parameters.Add(MakeSQLParameter(p));

                        return cmd.ExecuteReader();
                    }
                    catch (SqlException x)
                    {
                        // On error number 10054 or 64, the first attempt (i is 0) reconnects and
                        // loops, so the command is rebuilt on the new connection; any other error,
                        // or a second failure, is rethrown unchanged.
                        if (x.Number == 10054 || x.Number == 64)
                        {
                            if (i == 0)
                            {
                                Reconnect();
                                continue;
                            }
                        }

                        throw;
                    }
                }
            return null;
        }

        public string ReadString(IDataReader reader, string name)
        {
            // Strings come back trimmed (" abc " gives "abc"); a Guid column is converted with
            // Guid.ToString; DBNull or any other type gives an empty string.
            string s = reader[name] as string;
            if (s == null)
            {
                if (reader[name] is Guid)
                {
                    return ((Guid)reader[name]).ToString();
                }
                else
                    return "";
            }
            else
                return s.Trim();
        }

        public int ReadInt(IDataReader reader, string name)
        {
            try
            {
                // DBNull, a value Convert cannot turn into an int, or a column name the reader
                // lacks all throw inside the try and so give 0.
                return Convert.ToInt32(reader[name]);
            }
            catch { return 0; }
        }

        public long ReadLong(IDataReader reader, string name)
        {
            try
            {
                // Same fallback as ReadInt, with 0 returned for DBNull or any failed conversion.
                return Convert.ToInt64(reader[name]);
            }
            catch { return 0; }
        }

        public byte[] ReadBinary(IDataReader reader, string name)
        {
            // DBNull or any non-byte-array value gives a new empty array, so callers never receive
            // null.
            byte[] rv = reader[name] as byte[];
            if (rv == null)
                return new byte[] { };
            else
                return rv;
        }

        public bool ReadBool(IDataReader reader, string name)
        {
            // Goes through ConvertToBool, so a bit column, an int 1 and the text "Yes" all read as
            // true.
            return ConvertToBool(reader[name]);
        }

        public DateTime ReadDateTime(IDataReader reader, string name)
        {
            // DBNull maps to DateTime.MinValue; any other value that is not a DateTime throws
            // InvalidCastException.
            if (reader[name] == DBNull.Value)
                return DateTime.MinValue;

            return (DateTime)reader[name];
        }

        public object ExecuteSPStatement(string sp, string param1, Object val1)
        {
            // Shortcut for a procedure with exactly one parameter.
            return ExecuteParameterisedSPQuery(sp, new Parameter[] { new Parameter(param1, val1) });
        }

        public object ExecuteSPStatement(string sp, string[] parameters, Object[] vals)
        {
            List<Parameter> prms = new List<Parameter>();

            // Same index pairing as OpenSPReader; empty arrays, as Housekeep passes, run the
            // procedure with no parameters.
            for (int i = 0; i < parameters.Length; i++)
                prms.Add(new Parameter(parameters[i], vals[i]));

            return ExecuteParameterisedSPQuery(sp, prms.ToArray());
        }

        public object ExecuteSPStatement(string sp)
        {
            // Runs the procedure with no parameters.
            return ExecuteParameterisedSPQuery(sp, new Parameter[0]);
        }

        public object ExecuteParameterisedSPQuery(string sp, Parameter[] prms)
        {
            // Monitor.Enter and the lock below both use this instance and are re-entrant, so a
            // caller that already holds the monitor, such as Housekeep, passes straight through.
            Monitor.Enter(this);
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    try
                    {
                        lock(this)
                        {
                            SqlCommand cmd = new SqlCommand(sp, m_connection);

                            cmd.CommandType = CommandType.StoredProcedure;

                            foreach (Parameter p in prms)
                                cmd.Parameters.Add(MakeSQLParameter(p));

                            // ExecuteScalar returns the first column of the first row, or null
                            // when there is none; the write methods in this class discard it.
                            return cmd.ExecuteScalar();
                        }
                    }
                    catch (SqlException x)
                    {
                        // Same single retry as the reader path: a reconnect on the first failure
                        // with 10054 or 64, then a rethrow if the second attempt also fails.
                        if (x.Number == 10054 || x.Number == 64)
                        {
                            if (i == 0)
                            {
                                Reconnect();
                                continue;
                            }
                        }

                        throw;
                    }
                }

                return null;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// The old connection is closed and replaced.
        /// </summary>
        private void Reconnect()
        {
            // The new connection is opened before the old one is disposed, so if Open throws,
            // m_connection is left unchanged and the new exception leaves the caller's catch block
            // in place of the original SqlException.
            SqlConnection conn = new SqlConnection(m_connectionString);
            conn.Open();
            m_connection.Dispose();
            m_connection = conn;
        }

        private SqlParameter MakeSQLParameter(Parameter p)
        {
            // Can't give a parameter a null value
            if (p.Value == null)
                p.Value = DBNull.Value;

            // The caller's Parameter object is modified, so after this call its Value holds
            // DBNull.Value instead of null.
            return new SqlParameter(p.Name, p.Value);
        }

        public static bool ConvertToBool(Object o)
        {
            // An empty string is checked before ToString; DBNull falls through and gives "", which
            // matches none of the true words.
            if (o == null || (o as string) == "")
                return false;

            // Case is ignored: a bit column's "True" becomes "true", and "Y" becomes "y"; both
            // give true, while "0", "no" or any other text gives false.
            string val = o.ToString();
            val = val.ToLower();

            if (val == "1" || val == "y" || val == "yes" || val == "true" || val == "t")
                return true;

            return false;
        }
    }
}
