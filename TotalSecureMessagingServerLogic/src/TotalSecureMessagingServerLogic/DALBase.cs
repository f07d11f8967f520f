/*
 * Declares the storage contract the messaging server codes against. It covers profile and contact
 * lookups, conversation membership and logging, text and file delivery, and a per-user event queue
 * that QueueUserEvent writes and GetUserEvents reads back. Subclasses supply every operation, and
 * the SQL Server subclass keeps its single open connection in the fields here.
 */
using System.Data.SqlClient;
using SollaTo;
namespace TotalSecureMessagingServerLogic
{
    public abstract class DALBase
    {
        /// <summary>
        /// Shared with subclasses: the SQL Server subclass opens it in its constructor and puts a
        /// new instance here whenever it reconnects.
        /// </summary>
        protected SqlConnection m_connection;
        /// <summary>
        /// Kept so that a replacement connection can be opened later; it stays empty until a
        /// subclass sets it.
        /// </summary>
        protected string m_connectionString = "";

        protected DALBase()
        { }

        public abstract void Housekeep();

        public abstract ContactInfo LookupProfile(string token, string userId);

        public abstract void SendMediaFile(string conversationId, string fileName, string recipient, string sender, string fileContents, long systemVersion, string partyString);
        public abstract void SendFile(string conversationId, string fileName, string guid, byte[] fileContents, long systemVersion);
        public abstract void SendText(string conversationId, string recipient, string text, string partial, long systemVersion, string partyString);
        public abstract void LogText(string conversationId, string text, string from, string parties);
        public abstract void AddSession(string convId, string inviter, string recipient, string text, long sysVer, string parties);
        public abstract void AddUserToConversation(string conversationGuid, string userId, long sysVersion);
        public abstract string GetConversationSoFar(string conversationId);
        public abstract void TerminateConversation(string conversationId, string userId, long systemVersion);
        public abstract ContactInfo[] EnumContacts();
        public abstract ContactInfo[] EnumConversationParties(string conversationId);
    
        public abstract void DeleteContact(string userId);
        public abstract void SaveUser(ContactInfo user);
        public abstract ServerResponse GetUserEvents(string userId, string status, long sysVersion, out string parties);
        public abstract void QueueUserEvent(ServerResponse resp, string partyNames, long sysVersion);
        public abstract byte[] LookupFile(string guid);
    }
}
