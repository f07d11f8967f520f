/*
 * An in-memory data access layer that keeps contacts, queued events, conversations and sent files
 * in lists and hashtables. Only contacts, and the contents of large files, are written to folders
 * under the application base directory. The constructor loads every serialized contact from the
 * Contacts folder, clears leftover files from the Files folder and builds the lookup hash. Senders
 * queue EventObject entries, which GetUserEvents later hands to each recipient one at a time,
 * using system versions to drop events the caller has already seen. Housekeep runs on each
 * TerminateConversation and ages out events and conversations, then drops files whose conversation
 * is no longer referenced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SollaTo;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace TotalSecureMessagingServerLogic
{
    /// <summary>
    /// data access layer concrete class to be used if the config file has no DAL specified.
    /// </summary>
    public class BasicDAL: DALBase
    {
        /// <summary>
        /// Data access layer - Summary description for BasicDAL.
        /// Mostly used for testing
        /// </summary>
        private List<ContactInfo> m_contacts = new List<ContactInfo>();
        /// <summary>
        /// Maps each contact's Windows id, party name and email to the same ContactInfo, so
        /// LookupProfile answers for any of the three. It is rebuilt from m_contacts after every
        /// change rather than patched.
        /// </summary>
        private Hashtable m_contactHash = new Hashtable();

        /// <summary>
        /// Holds pending deliveries in arrival order. GetUserEvents scans from the front, so each
        /// recipient receives its oldest undelivered event first.
        /// </summary>
        private List<EventObject> m_events = new List<EventObject>();
        /// <summary>
        /// Holds files added by SendFile. LookupFile searches it linearly by id, and Housekeep
        /// prunes it.
        /// </summary>
        private List<FileObject> m_files = new List<FileObject>();
        /// <summary>
        /// Maps a conversation id to its ConversationObject. Entries are created lazily by
        /// AddUserToConversation.
        /// </summary>
        private Hashtable m_conversations = new Hashtable();

        /// <summary>
        /// Per-conversation state: the participants, each listed once; the logged text that
        /// GetConversationSoFar joins; and a timestamp refreshed on every touch so Housekeep can
        /// expire idle conversations.
        /// </summary>
        internal class ConversationObject
        {
            public string conversationId;
            public long sysVersion;
            public List<string> users = new List<string>();
            public DateTime timestamp = DateTime.Now;
            public List<string> conversationText = new List<string>();
        }
        /// <summary>
        /// One queued delivery. The meaning of Message1 to Message3 depends on eventType: for a
        /// media file they are sender, file name and contents; for a session they are inviter,
        /// conversation id and text.
        /// </summary>
        internal class EventObject
        {
            public string conversationId;
            public long sysVersion;
            public string recipient;
            public int eventType;
            public string Message1;
            public string Message2;
            public string Message3;
            public string parties;
            public DateTime timestamp;
        }
        /// <summary>
        /// SendFile sets either fileContents, for content under 10000 bytes, or tempFile, never
        /// both. LookupFile and Housekeep branch on whether fileContents is null.
        /// </summary>
        internal class FileObject
        {
            public string conversationId;
            public string fileId;
            public long sysVersion;
            public string fileName;
            public int fileType;
            public byte[] fileContents; //small

            //Files are stored on disk and only loaded into memory when being sent.
            public string tempFile;
        }

        /// <summary>
        /// Each file in Contacts must hold one binary-serialized ContactInfo. The Files folder is
        /// emptied because the temp paths pointing into it lived only in m_files and are gone after
        /// a restart. Both folders must already exist, or Directory.GetFiles throws.
        /// </summary>
        public BasicDAL()
        {
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Contacts");
            foreach (string fname in Directory.GetFiles(path))
            {
                FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read);
                BinaryFormatter bf = new BinaryFormatter();
                ContactInfo info = bf.Deserialize(fs) as ContactInfo;
                fs.Close();
                m_contacts.Add(info);
            }

            // Tidy up temp filenames
            string filesPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Files");
            foreach (string fname in Directory.GetFiles(filesPath))
            {
                // A file that cannot be deleted is left in place rather than aborting
                // construction.
                try { File.Delete(fname); }
                catch { };
            }

            // Runs after loading so that lookups see every stored contact.
            PopulateContactHash();
        }

        /// <summary>
        /// Find profile details for a user based on domain or Windows id
        /// </summary>
        /// <param name="token"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public override ContactInfo LookupProfile(string token, string userId)
        {
            // The token is ignored. userId may be a Windows id, party name or email, and an
            // unknown value yields null.
            return m_contactHash[userId] as ContactInfo;
        }

        /// <summary>
        /// Change a user's profile
        /// </summary>
        /// <param name="user"></param>
        public override void SaveUser(ContactInfo user)
        {
            // Under the instance lock, replaces the first contact with the same Windows id or
            // appends a new one, rebuilds the hash, then rewrites that contact's file.
            lock (this)
            {
                bool found = false;
                for (int i = 0; i < m_contacts.Count; i++)
                {
                    if (m_contacts[i].windowsID == user.windowsID)
                    {
                        m_contacts[i] = user;
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    m_contacts.Add(user);
                }

                PopulateContactHash();

                // Store info on disk
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Contacts");
                // The file name is the Base64 of the UTF-16 Windows id with '/' replaced by '_',
                // because '/' cannot appear in a file name. DeleteContact derives the same name.
                // For example, the id "A" gives bytes 41 00 and the name "QQA=".
                string fname = Convert.ToBase64String(Encoding.Unicode.GetBytes(user.windowsID)).Replace('/', '_');
                BinaryFormatter bf = new BinaryFormatter();
                FileStream fs = File.OpenWrite(System.IO.Path.Combine(path, fname + ".ctc"));
                bf.Serialize(fs, user);
                // OpenWrite does not truncate, so the length is cut back to the written position.
                // Otherwise a shorter record would leave stale bytes from a longer earlier one.
                fs.SetLength(fs.Position);
                fs.Close();
            }
        }

        /// <summary>
        /// Clears and refills the hash from the list. If two contacts share a key, the later one in
        /// the list wins.
        /// </summary>
        private void PopulateContactHash()
        {
            lock (this)
            {
                m_contactHash.Clear();
                foreach (ContactInfo u in m_contacts)
                {
                    m_contactHash[u.windowsID] = u;
                    m_contactHash[u.partyName] = u;
                    m_contactHash[u.email] = u;
                }
            }
        }

        /// <summary>
        /// Add a user to a conversation
        /// </summary>
        /// <param name="conversationId"></param>
        /// <param name="userId"></param>
        public override void AddUserToConversation(string conversationId, string userId, long systemVersion)
        {
            // Creates the conversation on first use, then refreshes its timestamp and version, and
            // adds the user only if not already present.
            ConversationObject obj = m_conversations[conversationId] as ConversationObject;
            if (obj == null)
            {
                obj = new ConversationObject();
                obj.conversationId = conversationId;
                m_conversations[conversationId] = obj;
            }
            obj.timestamp = DateTime.Now;
            obj.sysVersion = systemVersion;
            if (obj.users.IndexOf(userId) < 0)
            {
                obj.users.Add(userId);
            }
        }

        /// <summary>
        /// Send media file to a user
        /// </summary>
        /// <param name="conversationId"></param>
        /// <param name="fileName"></param>
        /// <param name="recipient"></param>
        public override void SendMediaFile(string conversationId, string fileName, string recipient, string sender, string fileContents, long systemVersion, string partyString)
        {
            // Queues a media-file event for one recipient. The file contents travel as a string
            // inside the event, not through m_files.
            EventObject eo = new EventObject();
            eo.conversationId = conversationId;
            eo.sysVersion = systemVersion;
            eo.recipient = recipient;
            eo.eventType = (int)RENTELIOEventType.MediaFile;
            eo.Message1 = sender;
            eo.Message2 = fileName;
            eo.Message3 = fileContents;
            eo.parties = partyString;
            eo.timestamp = DateTime.Now;
            m_events.Add(eo);
        }

        /// <summary>
        /// Send file to a user
        /// </summary>
        /// <param name="conversationId"></param>
        /// <param name="recipient"></param>
        /// <param name="fileName"></param>
        /// <param name="fileContents"></param>
        public override void SendFile(string conversationId, string fileName, string guid, byte[] fileContents, long systemVersion)
        {
            // Nothing is queued for any recipient here. The content can only be fetched later
            // through LookupFile with the same guid, and Housekeep keeps it only while its
            // conversation is still referenced.
            FileObject fo = new FileObject();

            // Small files are stored in memory, large ones on disk
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Files");
            // Contents under 10000 bytes stay in memory. Contents of 10000 bytes or more go to a
            // file in the Files folder named by the guid.
            if (fileContents.Length < 10000)
            {
                fo.fileContents = fileContents;
            }
            else
            {
                // The base path ends in exactly one separator, so the prefix test cannot match a
                // sibling folder such as "FilesX". A guid like "..\x" resolves outside and is
                // rejected. An empty guid resolves to the folder itself and fails the length test.
                string basePath = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                string tempFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, guid));
                if (!tempFile.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) || tempFile.Length == basePath.Length)
                {
                    throw new ArgumentException("Invalid file id", "guid");
                }
                // The assignment inside the call records the path, so LookupFile can read it back
                // and Housekeep can delete it.
                File.WriteAllBytes(fo.tempFile = tempFile, fileContents);
            }

            fo.sysVersion = systemVersion;
            fo.fileType = (int)RENTELIOEventType.File;
            fo.fileId = guid;
            fo.fileName = fileName;
            fo.conversationId = conversationId;
            m_files.Add(fo);
        }

        /// <summary>
        /// Sends a text to a user for a conversation
        /// </summary>
        /// <param name="conversationId"></param>
        /// <param name="recipient"></param>
        /// <param name="text"></param>
        public override void SendText(string conversationId, string recipient, string text, string partial, long systemVersion, string partyString)
        {
            // Message1 carries the conversation id, Message2 the text and Message3 the partial
            // marker.
            EventObject eo = new EventObject();
            eo.conversationId = conversationId;
            eo.recipient = recipient;
            eo.Message1 = conversationId;
            eo.Message2 = text;
            eo.Message3 = partial;
            eo.parties = partyString;
            eo.sysVersion = systemVersion;
            eo.eventType = (int)RENTELIOEventType.Text;
            eo.timestamp = DateTime.Now;

            // Drops at most one earlier event for the same conversation and recipient whose
            // Message3 is "partial" in any case, so an in-progress text is replaced by the newer
            // one. Breaking right after the removal stops the enumeration from continuing over the
            // changed list.
            foreach (var ev in m_events)
            {
                if (ev.conversationId == conversationId && ev.recipient == recipient && ev.Message3 != null && ev.Message3.ToLower() == "partial")
                {
                    m_events.Remove(ev);
                    break;
                }
            }
            m_events.Add(eo);
        }

        /// <summary>
        /// Append text to conversation log
        /// </summary>
        /// <param name="conversationId"></param>
        /// <param name="text"></param>
        /// <param name="from"></param>
        public override void LogText(string conversationId, string text, string from, string parties)
        {
            // Text is appended only to an existing conversation; unknown ids are ignored. The
            // sender is added as a participant if missing.
            ConversationObject conv = m_conversations[conversationId] as ConversationObject;
            if (conv != null)
            {
                conv.timestamp = DateTime.Now;
                conv.conversationText.Add(text);
                if (conv.users.IndexOf(from) < 0)
                {
                    conv.users.Add(from);
                }
            }
        }

        /// <summary>
        /// Queues a session invitation for one recipient, with the conversation id repeated in
        /// Message2.
        /// </summary>
        public override void AddSession(string convId, string inviter, string recipient, 
                                        string text, long sysVer, string parties)
        {
            EventObject eo = new EventObject();
            eo.conversationId = convId;
            eo.sysVersion = sysVer;
            eo.recipient = recipient;
            eo.eventType = (int)RENTELIOEventType.CreateSession;
            eo.Message1 = inviter;
            eo.Message2 = convId;
            eo.Message3 = text;
            eo.parties = parties;
            eo.timestamp = DateTime.Now;
            m_events.Add(eo);
        }

        /// <summary>
        /// Joins the logged fragments with no separator, so any spacing or line breaks must already
        /// be in each text. An unknown conversation yields an empty string.
        /// </summary>
        public override string GetConversationSoFar(string conversationId)
        {
            ConversationObject conv = m_conversations[conversationId] as ConversationObject;
            if (conv != null)
                return String.Concat(conv.conversationText.ToArray());
            else
                return "";
        }

        /// <summary>
        /// Remove user from conversation
        /// </summary>
        /// <param name="conversationId"></param>
        /// <param name="userId"></param>
        public override void TerminateConversation(string conversationId, string userId, long systemVersion)
        {
            // Removes the user but keeps the conversation even when it becomes empty. The
            // Housekeep call below then discards conversations that have no users.
            ConversationObject obj = m_conversations[conversationId] as ConversationObject;
            if (obj != null)
            {
                obj.timestamp = DateTime.Now;
                obj.sysVersion = systemVersion;
                obj.users.Remove(userId);
            }

            // Tidy up periodically
            Housekeep();
        }

        /// <summary>
        /// Find all a conversation's parties
        /// </summary>
        /// <param name="conversationId"></param>
        /// <returns></returns>
        public override ContactInfo[] EnumConversationParties(string conversationId)
        {
            // Users with no matching profile are left out, so the array may be shorter than the
            // participant list.
            ConversationObject obj = m_conversations[conversationId] as ConversationObject;
            List<ContactInfo> parties = new List<ContactInfo>();
            if (obj != null)
            {
                foreach (string userId in obj.users)
                {
                    ContactInfo profile = LookupProfile(null, userId);
                    if (profile != null)
                    {
                        parties.Add(profile);
                    }
                }
            }
            return parties.ToArray();
        }

        /// <summary>
        /// List known contacts
        /// </summary>
        /// <returns></returns>
        public override ContactInfo[] EnumContacts()
        {
            // Returns a new array, so callers cannot add or remove stored contacts through it.
            return m_contacts.ToArray();
        }


        /// <summary>
        /// Under the lock, removes the first contact with this Windows id, rebuilds the hash and
        /// deletes the file whose name is derived exactly as in SaveUser.
        /// </summary>
        public override void DeleteContact(string userId)
        {
            lock (this)
            {
                for (int i = 0; i < m_contacts.Count; i++)
                {
                    if (m_contacts[i].windowsID == userId)
                    {
                        m_contacts.RemoveAt(i);
                        break;
                    }
                }

                PopulateContactHash();

                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Contacts");
                string fname = Convert.ToBase64String(Encoding.Unicode.GetBytes(userId)).Replace('/', '_');
                File.Delete(System.IO.Path.Combine(path, fname + ".ctc"));
            }
        }


        /// <summary>
        /// Receive all of a user's undelivered events
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public override ServerResponse GetUserEvents(string userId, string status, long sysVersion, out string parties)
        {
            // Walks the queue for this recipient. Events whose version is at or below sysVersion
            // count as already seen and are removed, and the first newer one is returned but left
            // queued. Example: with queued versions 3, 5 and 7 and sysVersion 5, events 3 and 5
            // are removed and 7 is returned. Null means there is nothing new, and parties then
            // stays "".
            ServerResponse resp = null;
            parties = "";
            List<EventObject> eventsToRemove = null;
            foreach (EventObject eo in m_events)
            {
                if (eo.recipient == userId)
                {
                    if (eo.sysVersion <= sysVersion)
                    {
                        if (eventsToRemove == null)
                        {
                            eventsToRemove = new List<EventObject>();
                        }
                        eventsToRemove.Add(eo);
                    }
                    else
                    {
                        resp = new ServerResponse();
                        resp.MessageBody1 = eo.Message1;
                        resp.MessageBody2 = eo.Message2;
                        resp.MessageBody3 = eo.Message3;
                        resp.MessageRecipient = eo.recipient;
                        resp.MessageType = eo.eventType;
                        parties = eo.parties;
                        resp.SystemVersion = eo.sysVersion;
                        break;
                    }
                }
            }
            // Removal waits until after the loop because changing m_events while enumerating it
            // would throw.
            if (eventsToRemove != null)
            {
                foreach (EventObject eo in eventsToRemove)
                {
                    m_events.Remove(eo);
                }
            }
            return resp;
        }

        /// <summary>
        /// Put an event on a queue to pick up later
        /// </summary>
        /// <param name="resp"></param>
        public override void QueueUserEvent(ServerResponse resp, string partyNames, long sysVersion)
        {
            // The conversation id stays null, so these events never keep files alive during
            // Housekeep. The parties string is each party's Windows id followed by ';'; for
            // example, ids a and b give "a;b;".
            EventObject eo = new EventObject();
            eo.conversationId = null;
            eo.eventType = resp.MessageType;
            eo.Message1 = resp.MessageBody1;
            eo.Message2 = resp.MessageBody2;
            eo.Message3 = resp.MessageBody3;
            eo.recipient = resp.MessageRecipient;
            eo.sysVersion = sysVersion;
            eo.timestamp = DateTime.Now;

            string parties = "";
            foreach (PartyInfo ci in resp.Parties)
            {
                parties += ci.windowsID + ";";
            }
            eo.parties = parties;
            m_events.Add(eo);
        }

        /// <summary>
        /// Returns the first file with this guid, reading on-disk content back on every call.
        /// Returns null when no file matches.
        /// </summary>
        public override byte[] LookupFile(string guid)
        {
            foreach (FileObject fo in m_files)
            {
                if (fo.fileId == guid)
                {
                    byte[] fileContents;
                    if (fo.fileContents != null)
                    {
                        fileContents = fo.fileContents;
                    }
                    else
                    {
                        fileContents = File.ReadAllBytes(fo.tempFile);
                    }

                    return fileContents;
                }
            }
            return null;
        }


        // Tidies up conversations, events and files
        public override void Housekeep()
        {
            Hashtable indexedConvs = new Hashtable();
            // Events and conversations untouched for more than one day are discarded.
            DateTime keepTime = DateTime.Now.AddDays(-1);

            int numEv = 0;
            // Iterates over a copy so that entries can be removed from m_events inside the loop.
            foreach (EventObject eo in new ArrayList(m_events))
            {
                // Besides age, this trims the queue from the front down to 100000 kept events.
                // m_events.Count shrinks with each removal, so the test stays true only while the
                // excess remains. Example: with 100005 fresh events, the first five are removed
                // and the rest are kept.
                if (eo.timestamp < keepTime || numEv < m_events.Count - 100000)
                {
                    m_events.Remove(eo);
                }
                else
                {
                    if (eo.conversationId != null)
                    {
                        indexedConvs[eo.conversationId] = true;
                    }
                    numEv++;
                }
            }
            foreach (ConversationObject conv in new ArrayList(m_conversations.Values))
            {
                if (conv.users.Count == 0 || conv.timestamp < keepTime)
                {
                    m_conversations.Remove(conv.conversationId);
                }
                else
                {
                    // indexedConvs ends up holding every conversation id referenced by a surviving
                    // event or a surviving conversation.
                    indexedConvs[conv.conversationId] = true;
                }
            }
            foreach (FileObject fo in new ArrayList(m_files))
            {
                // Drops a file whose conversation is in neither set, deleting its temp file when
                // the content was stored on disk.
                if (indexedConvs[fo.conversationId] == null)
                {
                    if (fo.fileContents == null)
                    {
                        try { File.Delete(fo.tempFile); }
                        catch { };
                    }
                    m_files.Remove(fo);
                }
            }
        }
    }
}
