/*
 * Runs the server side of a messaging service: it registers and authorises users, creates
 * conversations, sends text, file and media messages to each party through a data-access layer,
 * and answers client long-polls with either queued events or a snapshot of presence statuses. One
 * counter, m_systemVersion, is incremented under lock(this) for each stored event, and clients
 * poll with the last version they saw so the server can tell whether anything is new. Peer servers
 * are reached through a transport assembly loaded by reflection. DoRemotePoll polls each peer,
 * copies the replies field by field into local types and queues them as local events. Tokens and
 * user IDs are the same string here, because the conversion methods return their argument
 * unchanged.
 */
namespace TotalSecureMessaging.ServerLogic
{
	using SollaTo;
	using TotalSecureMessagingServerLogic;
	using System.Xml.Serialization;

	using System;
	using System.Reflection;
	using System.Collections;
	using Microsoft.Win32;
    using System.Collections.Generic;

    // -------------------------------------------------------
    // 
    //  ServerLogic
    // 
    //  This class does all the server side processing
    // -------------------------------------------------------
    public class ServerLogic
    {
        // --------------------------------
        // Local data
        // --------------------------------
        private string m_connectionString;
        /// <summary>
        /// Event counter shared by every operation. The constructor seeds it with the current
        /// ticks, each data-layer write takes a pre-incremented value so stored events get rising
        /// versions, and pollers compare their last seen version against it.
        /// </summary>
        private long m_systemVersion = 0;
        /// <summary>
        /// Value of m_systemVersion at the last presence change seen by PollServer.
        /// PollServerHelper compares each token's last snapshot version against it to decide
        /// whether a fresh status list is needed.
        /// </summary>
        private long m_lastStatusUpdate = 0;
        /// <summary>
        /// Maps a user id to the sysVersion of that user's last text or new session. It is used to
        /// drop partial texts that are older than one already sent.
        /// </summary>
        private Hashtable m_versionHash = new Hashtable();
        /// <summary>
        /// Presence keyed by user id, and also by display name and email for local users, plus
        /// whatever keys peer servers report. PollServerHelper removes entries older than one
        /// minute.
        /// </summary>
        private Hashtable m_statusHash = new Hashtable();
        /// <summary>
        /// Maps a token to the m_systemVersion at which that token last received a full status
        /// snapshot.
        /// </summary>
        private Hashtable m_statusUpdateHash = new Hashtable();
        /// <summary>
        /// Set once by InitConnection before any other use. Every read and write of conversations,
        /// users and files goes through it.
        /// </summary>
        private DALBase m_dal;
        /// <summary>
        /// Maps a peer's transport settings string to the last SystemVersion that peer reported,
        /// starting at 0L. DoRemotePoll sends it as the version on the next poll.
        /// </summary>
        private Hashtable m_transports = new Hashtable();
        /// <summary>
        /// Maps a transport settings string to the ticks of its last failed poll. A peer is skipped
        /// for five minutes after a failure.
        /// </summary>
        private Hashtable m_transportFails = new Hashtable();
        /// <summary>
        /// Loaded on the first GetConnectionHelper call and reused after that.
        /// </summary>
        private Assembly m_transportAssembly;


        /// <summary>
        /// A presence string paired with the time it was recorded, so entries can be aged out after
        /// one minute.
        /// </summary>
        public class StatusEntry
        {
            public DateTime time;
            public string status;
        }

        // ----------------------
        //  ServerLogic()
        //
        //  Constructor
        // ----------------------
        public ServerLogic(string connString)
        {
            // Must be set before InitConnection, which picks the data layer from it.
            m_connectionString = connString;

            // Creates m_dal, so it has to run before the Housekeep call below.
            InitConnection();

            // init system version to something relatively unlikely to clash with other servers
            m_systemVersion = System.DateTime.Now.Ticks;

            // Startup housekeeping runs through the data layer that was just chosen.
            m_dal.Housekeep();
        }

        private void InitConnection()
        {
           // A non-empty connection string selects the SQL Server data layer; null or "" falls
           // back to BasicDAL.
           if ((m_connectionString != "")&&(m_connectionString != null)){
              m_dal = new TotalSecureMessagingServerLogic.SQLServerDAL(m_connectionString);
           }else{
              m_dal = new TotalSecureMessagingServerLogic.BasicDAL();
           }
        }

        /// <summary>
        /// Runs without taking the lock and passes the token through to the data layer. A null
        /// result means the user is unknown.
        /// </summary>
        public ContactInfo LookupProfile(string token,string userId)
        {
            return m_dal.LookupProfile(token,userId);
        }

        /// <summary>
        /// The steps run in this order: the invitee first gets a new-session record carrying the
        /// conversation so far, then the membership is stored under a fresh version, then every
        /// party, the sender included, gets the invitation notice. lock(this) is re-entrant, so the
        /// nested locking calls do not block. The method throws when the user id is unknown and
        /// otherwise returns "".
        /// </summary>
        public string AddUserToConversation(string token,string conversationId,string userId)
        {
           lock(this){
              // look up user to get appropriate ID
              ContactInfo contact = LookupProfile(token,userId);
              if (contact == null) { throw new ApplicationException("Invalid contact '"+userId+"'"); }

              // send initial messages
              SendNewSession(token,m_systemVersion,conversationId,contact.windowsID);

              // Gives the membership change its own version, later than the one AddSession used.
              m_dal.AddUserToConversation(conversationId, contact.windowsID, ++m_systemVersion);

              // Falls back to the raw id when the profile lookup fails.
              string userDisplayName = GetDisplayUserIdFromUserId(contact.windowsID);
              SendText2(token,m_systemVersion,conversationId,userDisplayName + " has been invited to join the conversation.",false,true);
           }

           return "";
        }

        /// <summary>
        /// Sends every party, the sender included, a "[Sent media file ...]" notice. It then stores
        /// one media record with the base64 file contents for each other party. The sender is
        /// excluded from the records.
        /// </summary>
        public void SendMediaFile(string token,string conversationId,string fileName,byte[] fileContents)
        {
           lock(this){
              // The current parties are read through the locking helper; the nested lock is
              // re-entrant.
              ContactInfo[] parties = GetConversationParties(token,conversationId);

              // Semicolon-joined display names with a trailing separator, e.g. parties Ann and Bob
              // give "Ann;Bob;".
              string partiesConcatenated = "";
              // Starts as the raw token; it is replaced by the sender's display name only if the
              // sender is found among the parties.
              string currentUsername = GetUserIdFromToken(token);
              foreach (ContactInfo info in parties)
              {
                 partiesConcatenated += info.partyName + ";";
                 if (info.windowsID == GetUserIdFromToken(token))
                 {
                    currentUsername = info.partyName;
                 }
              }

              // send2Self is true so the sender also sees the notice.
              SendText2(token,m_systemVersion,conversationId,currentUsername + " : [Sent media file " + fileName + "]" ,false,true);

              foreach (ContactInfo info in parties)
              {
                 if (info.windowsID != GetUserIdFromToken(token))
                 {
                    // Each recipient uses up one version number, so three parties, sender
                    // included, add 2 to m_systemVersion.
                    m_dal.SendMediaFile(conversationId,fileName,info.windowsID,currentUsername,System.Convert.ToBase64String(fileContents),++m_systemVersion,partiesConcatenated);
                 }
              }
           }
        }

        /// <summary>
        /// The contents are stored once under a new GUID, and only a token string naming that GUID
        /// and the file name goes out in the text. DoRemotePoll parses that same token form on a
        /// receiving server, splitting it at the first comma into GUID and file name.
        /// </summary>
        public void SendFile(string token,string conversationId,string fileName,byte[] fileContents)
        {
           lock(this){
              // store the file generating a GUID to identify it
              string guid = Guid.NewGuid().ToString();
              // format a string to send that refers to the file via a token
              string fileToken = "RENTELIOFileToken(" + guid + ", " + fileName + ")";

              // Stored with the current version; this call does not increment the counter.
              m_dal.SendFile(conversationId,fileName,guid,fileContents,m_systemVersion);

              // Sent to every party, the sender included, through SendText2.
              SendText2(token,m_systemVersion,conversationId,GetDisplayUserIdFromToken(token) + " : [Sent file " + fileToken + "]",false,true);
           }
        }

        /// <summary>
        /// Plain send: the text goes to the other parties only, not back to the sender.
        /// </summary>
        public void SendText(string token,long sysVersion,string conversationId,string text,bool partial)
        {
            SendText2(token,sysVersion,conversationId,text,partial,false);
        }


        /// <summary>
        /// Sends text to the conversation's parties, each under its own new version. Partial texts
        /// (in-progress typing) are dropped when the sender already sent something with a higher
        /// version, and only complete texts are written to the conversation log.
        /// </summary>
        public void SendText2(string token,long sysVersion,string conversationId,string text,bool partial, bool send2Self)
        {
           lock(this){
              
              ContactInfo[] parties;
              parties = GetConversationParties(token,conversationId);
              // Example: the stored version for the sender is 50 and a partial text arrives with
              // 48, so it returns and nothing is sent. Complete texts are never dropped here.
              if (partial)
              {
                 object curVersion;
                 curVersion = m_versionHash[GetUserIdFromToken(token)];
                 if ((curVersion is long)&&((long) curVersion > sysVersion))
                 {
                    return;
                 }
              }

              // Overwritten for partial and complete texts alike, even when sysVersion is lower
              // than the stored value.
              m_versionHash[GetUserIdFromToken(token)] = sysVersion;

              if (partial)
              {
                 // Trailing CR/LF characters are stripped before the ellipsis, so "hi\r\n" becomes
                 // "hi...".
                 while ((text.EndsWith("\n"))||(text.EndsWith("\r")))
                 {
                    text = text.Substring(0,text.Length-1);
                 }
                 text = text + "...";
              }
              else
              {
                 // Complete texts get the server's local long time appended in brackets.
                 text = text + " [" + DateTime.Now.ToLongTimeString() + "]";
              }

              string partiesConcatenated = "";
              foreach (ContactInfo info in parties)
              {
                 partiesConcatenated += info.partyName + ";";
              }

              foreach (ContactInfo info in parties)
              {
                 // Each party other than the sender is sent the text; the sender is included only
                 // when send2Self is set.
                 if (send2Self || (info.windowsID != GetUserIdFromToken(token)))
                 {
                    // Every recipient takes a new version; the kind field is "partial" or an empty
                    // string.
                    m_dal.SendText(conversationId,info.windowsID,text,partial?"partial":"",++m_systemVersion,partiesConcatenated);
                 }
              }
              
              // Partial updates never reach the log, so the stored history holds only complete
              // messages.
              if (!partial)
              {
                 m_dal.LogText(conversationId,text,GetUserIdFromToken(token),partiesConcatenated);
              }
           }
        }

        /// <summary>
        /// Stores a session record for one user that carries the conversation history so far. The
        /// sender is identified as "token;displayName". It also records sysVersion as the sender's
        /// last version, which affects later partial-text filtering in SendText2.
        /// </summary>
        public void SendNewSession(string token,long sysVersion,string conversationId,string user)
        {
           lock(this){
              ContactInfo[] parties;

              parties = GetConversationParties(token,conversationId);
              // Set without comparison, like the assignment in SendText2.
              m_versionHash[GetUserIdFromToken(token)] = sysVersion;                
              
              string partiesConcatenated = "";
              foreach (ContactInfo info in parties)
              {
                 partiesConcatenated += info.partyName + ";";
              }

              // Takes the lock again through GetConversationSoFar; re-entrant locking makes this
              // safe within one thread.
              string conversationSoFar = GetConversationSoFar(conversationId);
              // don't send null conversation sofar
              if (conversationSoFar == null) { conversationSoFar = ""; }
              // One new version per session record.
              m_dal.AddSession(conversationId,token + ";" + GetDisplayUserIdFromToken(token),user,conversationSoFar,++m_systemVersion, partiesConcatenated);
           }
        }

        /// <summary>
        /// Returns whatever the data layer holds for the conversation. A null result is turned into
        /// "" only by SendNewSession.
        /// </summary>
        public string GetConversationSoFar(string conversationId)
        {
            lock(this){
              return m_dal.GetConversationSoFar(conversationId);
            }
        }

        /// <summary>
        /// The departure notice is sent before the user is removed, so the leaving user is still a
        /// party and also receives it.
        /// </summary>
        public void TerminateConversation(string token,string conversationId)
        {
           lock(this){

              SendText2(token,m_systemVersion,conversationId,GetDisplayUserIdFromToken(token) + " has left the conversation.",false,true);
              // The removal gets its own version after the notice versions.
              m_dal.TerminateConversation(conversationId, GetUserIdFromToken(token), ++m_systemVersion);
           }
        }

        /// <summary>
        /// Lists every registered contact. The token is not used.
        /// </summary>
        public ContactInfo[] EnumContacts(string token)
        {
           ContactInfo[] retval;
           lock(this){
              retval = m_dal.EnumContacts();
           }
           return retval;
        }

        /// <summary>
        /// Returns the current parties of the conversation. The token is not used.
        /// </summary>
        public ContactInfo[] GetConversationParties(string token,string conversationId)
        {
           ContactInfo[] retval;
           lock(this){
              retval = m_dal.EnumConversationParties(conversationId);
           }
           return retval;
        }

        /// <summary>
        /// Only a caller with a Windows identity in the service security context may delete. The
        /// caller must be in the local Administrators group or TMAdministrators. The role checks
        /// run outside the lock; only the data-layer delete is locked.
        /// </summary>
        public void DeleteUser(string token,ContactInfo user)
        {
           System.Security.Principal.WindowsIdentity id = null;
           if (System.ServiceModel.ServiceSecurityContext.Current != null)
           {
              id = System.ServiceModel.ServiceSecurityContext.Current.WindowsIdentity;
           }
           if (id == null)
           {
              throw new System.Security.SecurityException("Access denied - no mapped credentials were provided");
           }

           // if the user is not in the local windows administrators or TMAdministrators user group then error           
           System.Security.Principal.WindowsPrincipal currentPrincipal = new System.Security.Principal.WindowsPrincipal(id);
           // Either group is enough; the request is refused only when the caller is in neither.
           if ((!currentPrincipal.IsInRole("Administrators"))&&(!currentPrincipal.IsInRole("TMAdministrators")))
           {
              throw new System.Security.SecurityException("Access denied - the current user ('" + id.Name + ") is not a member of group 'Administrators' or 'RENTELIOAdministrators'");
           }

           lock(this){
              m_dal.DeleteContact(user.windowsID);
           }
        }

        /// <summary>
        /// A user id with no stored profile is a new registration and must pass the licence count
        /// and the registry-configured authorisation checks. An existing non-external profile may
        /// be changed only by the user whose token matches its id. Both paths then replace null
        /// fields and save through the data layer.
        /// </summary>
        public void SaveUser(string token,ContactInfo user)
        {
           lock(this){
              // get the existing profile so we can tell whether this is a new registration
              ContactInfo existingProfile = LookupProfile(token,user.windowsID);

              // The registration checks run only when no profile exists yet.
              if (existingProfile == null){
                  // see if we would be exceeding our license...
                  ContactInfo[] alreadyRegistered = EnumContacts(token);
                  int licensedUsers = 0;
                  string errStr;
                  // The licence limit comes from the out value. Example: a limit of 10 with 10
                  // contacts already registered makes the count check below throw.
                  Licensing.IsLicensed(out licensedUsers,out errStr);
                  if (alreadyRegistered.Length >= licensedUsers)
                  {
                      throw new System.InvalidOperationException("You have exceeded your TotalSecureMessaging license entitlement, no more users can be registered.");
                  }

                 // ensure user is actually authorised to register new users
                 using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\ZenmeZaTeamMessengerServer"))
                 if (key != null)
                 {
                     // If the server's registry key has a UserGroup value, a Windows caller in
                     // Administrators or that group is required. If the key is missing, neither
                     // registry check applies.
                     string userGroupName = key.GetValue("UserGroup") as string;
                     if (!String.IsNullOrEmpty(userGroupName))
                     {
                         System.Security.Principal.WindowsIdentity id = null;
                         if (System.ServiceModel.ServiceSecurityContext.Current != null)
                         {
                             id = System.ServiceModel.ServiceSecurityContext.Current.WindowsIdentity;
                         }
                         if (id == null)
                         {
                             throw new System.Security.SecurityException("Access denied - no mapped credentials were provided");
                         }

                         // if the user is not in the local windows administrators or the admin user group then error           
                         System.Security.Principal.WindowsPrincipal currentPrincipal = new System.Security.Principal.WindowsPrincipal(id);
                         if ((!currentPrincipal.IsInRole("Administrators")) && (!currentPrincipal.IsInRole(userGroupName)))
                         {
                             throw new System.Security.SecurityException("Access denied - the current user ('" + id.Name + "') is not a member of group 'Administrators' or '" + userGroupName + "'");
                         }
                     }

                     // Semicolon-separated list of user names allowed to register without Windows
                     // authentication. It is lower-cased and used only when the service security
                     // context has no Windows identity.
                     string allowedNonWindowsAuthUsers = key.GetValue("AllowedNonWindowsAuthUsers") as string;
                     if ((allowedNonWindowsAuthUsers != "") && (allowedNonWindowsAuthUsers != null))
                     {
                         allowedNonWindowsAuthUsers = allowedNonWindowsAuthUsers.ToLower();
                         System.Security.Principal.WindowsIdentity id = null;
                         if (System.ServiceModel.ServiceSecurityContext.Current != null)
                         {
                             id = System.ServiceModel.ServiceSecurityContext.Current.WindowsIdentity;
                         }
                         // With a Windows identity present, this list check is skipped entirely.
                         if (id == null)
                         {
                             // if it's not a windows login then we'll base the check on the token
                            string tmpToken = token.ToLower();
                            // Example: the list "alice;dom\bob;" and the token "DOM\Bob:x" give
                            // "dom\bob", which matches ";dom\bob;". The token "dom\carol" fails
                            // both the full form and "carol" and throws. An entry matches only
                            // when a ";" follows it in the list.
                            bool match = false;

                            // strip off the domain...
                            if (tmpToken.IndexOf(":") >= 0)
                            {
                                tmpToken = tmpToken.Substring(0, tmpToken.IndexOf(":"));
                            }

                            // The first test matches the first entry; the second matches any later
                            // entry bounded by semicolons.
                            if ((allowedNonWindowsAuthUsers.StartsWith(tmpToken+";"))||(allowedNonWindowsAuthUsers.IndexOf(";"+tmpToken+";")>=0))
                            {
                                match = true;
                            }
                            else
                            {
                                // A second try uses only the part after the first backslash, so a
                                // listed bare user name also allows a domain-qualified token.
                                if (tmpToken.IndexOf("\\") >= 0)
                                {
                                    tmpToken = tmpToken.Substring(tmpToken.IndexOf("\\")+1);
                                    if ((allowedNonWindowsAuthUsers.StartsWith(tmpToken + ";")) || (allowedNonWindowsAuthUsers.IndexOf(";" + tmpToken + ";") >= 0))
                                    {
                                        match = true;
                                    }
                                }
                            }
                            // Rejected when neither the full token nor the bare user name is
                            // listed.
                            if (!match)
                            {
                               throw new System.Security.SecurityException("Access denied - user '"+token+"' is not authenticated, nor authorised to register as an ZenmeZa TeamMessenger User.");
                            }

                         }
                     }
                 }
              }
              else if ((!existingProfile.isExternal) && (user.windowsID != GetUserIdFromToken(token)))
              {
                  // only the user may change a profile; an external contact is refreshed by whoever adds it again
                  throw new System.Security.SecurityException("Access denied - user '" + token + "' may not change the profile of '" + user.windowsID + "'");
              }

              // some defensive checks for fields we might erroneously be receiving NULL for
              if (user.image == null) { user.image = new byte[0]; }
              // The null fields are replaced for new and existing profiles alike, so the data
              // layer never receives null here.
              if (user.font  == null) { user.font = ""; }
              if (user.transportSettings == null) { user.transportSettings = ""; }

              // Saves the profile with the fields as supplied by the caller, after the null
              // replacements above.
              m_dal.SaveUser(user);
           }
        }


        /// <summary>
        /// Gets a connection to a peer server for the given transport settings and calls its
        /// LookupProfile by reflection. It copies the reply into a local ContactInfo by field name
        /// and marks that contact as external. The save goes through SaveUser, so the licence and
        /// authorisation checks apply to remote contacts as well. It throws when the peer returns
        /// null.
        /// </summary>
        public void AddRemoteContact(string token,string email, string organisation, string transportProps)
        {
           // The token is passed to the transport helper along with the transport settings.
           object connection = GetConnectionHelper(token,transportProps);        

           MethodInfo checkExistMethod = connection.GetType().GetMethod("LookupProfile");
           // Exceptions thrown inside the remote method arrive wrapped by reflection's Invoke.
           object clientLookupProfReply = checkExistMethod.Invoke(connection,new object[]{token,email});     
           ContactInfo newContact = new ContactInfo();

           if (clientLookupProfReply != null)
           {
               // Only same-named members are copied; unmatched fields keep their defaults.
               CopyToContact(clientLookupProfReply,newContact);
           }
           else
           {
               newContact = null;
           }

           //  if we found them on remote server then update local database to ensure that we're authorised for future comms and can
           //                          allow local users to enumerate contacts
           if (newContact != null)
           {
              // inherit some basic info from the remote RD server...
              newContact.transportSettings = transportProps;
              // The organisation is stored in the location field, and the transport settings let
              // DoRemotePoll find this peer later.
              newContact.location = organisation;
              newContact.isExternal = true;
              // then save...
              SaveUser(token,newContact);              
           }
           else
           {
              throw new ApplicationException("Unable to locate contact '" + email + "' on this TotalSecureMessaging Server");
           }
        }


        /// <summary>
        /// For each public field of ContactInfo, the value comes from a same-named public field on
        /// the source or else from a same-named readable property. Fields found in neither place
        /// are left unchanged. A value of an incompatible type makes SetValue throw.
        /// </summary>
        private void CopyToContact(object clientCopy,ContactInfo serverCopy)
        {
           foreach (FieldInfo destFieldInfo in serverCopy.GetType().GetFields())
           {
              FieldInfo srcFieldInfo = clientCopy.GetType().GetField(destFieldInfo.Name);
              if (srcFieldInfo != null)
              {
                 destFieldInfo.SetValue(serverCopy,srcFieldInfo.GetValue(clientCopy));
              }
              else
              {
                 PropertyInfo propInfo = clientCopy.GetType().GetProperty(destFieldInfo.Name);
                 if (propInfo != null)
                 {
                    destFieldInfo.SetValue(serverCopy,propInfo.GetGetMethod().Invoke(clientCopy,new object[]{}));
                 }
              }
           }           
        }  

        /// <summary>
        /// Same name-matching copy as CopyToContact, targeting PartyInfo.
        /// </summary>
        private void CopyToParty(object clientCopy,PartyInfo serverCopy)
        {
           foreach (FieldInfo destFieldInfo in serverCopy.GetType().GetFields())
           {
              FieldInfo srcFieldInfo = clientCopy.GetType().GetField(destFieldInfo.Name);
              if (srcFieldInfo != null)
              {
                 destFieldInfo.SetValue(serverCopy,srcFieldInfo.GetValue(clientCopy));
              }
              else
              {
                 PropertyInfo propInfo = clientCopy.GetType().GetProperty(destFieldInfo.Name);
                 if (propInfo != null)
                 {
                    destFieldInfo.SetValue(serverCopy,propInfo.GetGetMethod().Invoke(clientCopy,new object[]{}));
                 }
              }
           }           
        }  


        /// <summary>
        /// Same name-matching copy into ServerResponse, except for Parties. A remote array cannot
        /// be assigned directly, so each element is copied into a new local PartyInfo.
        /// </summary>
        private void CopyToResponse(object clientCopy,ServerResponse serverCopy)
        {
           foreach (FieldInfo destFieldInfo in serverCopy.GetType().GetFields())
           {
              // Every field other than Parties takes the direct copy path.
              if (destFieldInfo.Name != "Parties")
              {
                 FieldInfo srcFieldInfo = clientCopy.GetType().GetField(destFieldInfo.Name);
                 if (srcFieldInfo != null)
                 {
                    destFieldInfo.SetValue(serverCopy,srcFieldInfo.GetValue(clientCopy));
                 }
                 else
                 {
                    PropertyInfo propInfo = clientCopy.GetType().GetProperty(destFieldInfo.Name);
                    if (propInfo != null)
                    {
                       destFieldInfo.SetValue(serverCopy,propInfo.GetGetMethod().Invoke(clientCopy,new object[]{}));
                    }
                 }
              }
              else
              {
                 var srcFieldInfo = clientCopy.GetType().GetField(destFieldInfo.Name);

                 object party = null;
                 if (srcFieldInfo != null)
                 {
                    party = srcFieldInfo.GetValue(clientCopy);
                 }
                 else
                 {
                    PropertyInfo propInfo = clientCopy.GetType().GetProperty(destFieldInfo.Name);
                    if (propInfo != null)
                    {
                       party = propInfo.GetGetMethod().Invoke(clientCopy,new object[]{});
                    }
                 }
                 // A missing or null source Parties leaves the destination field as it was.
                 if (party != null)
                 {
                    // The source value must be an array. Example: two remote parties give a new
                    // two-element array of copied PartyInfo objects.
                    serverCopy.Parties = new PartyInfo[(party as Array).Length];
                    for (int ctr=0;ctr<serverCopy.Parties.Length;ctr++){
                      serverCopy.Parties[ctr] = new PartyInfo();
                      CopyToParty((party as Array).GetValue(ctr),serverCopy.Parties[ctr]);
                    }
                 }

              }
           }           
        }  

        /// <summary>
        /// Builds a new conversation with a GUID id. The caller is always first in the party list,
        /// and every unknown user throws before any state is changed. Each party is added with its
        /// own version, and each party other than the caller gets a new-session record. The start
        /// notice then goes to everyone and the GUID is returned.
        /// </summary>
        public string InitiateConnection(string token,string userIn,out PartyInfo[] parties)
        {
           string newConvId = Guid.NewGuid().ToString();

           List<PartyInfo> partyList = new List<PartyInfo>();
           parties = null;
           // Commas and semicolons both separate ids, and blank entries are skipped. Example:
           // "bob, carol;" gives parties [caller, bob, carol].
           string[] userIds = userIn.Split(new char[]{',',';'});
           partyList.Add(LookupProfile(token,GetUserIdFromToken(token)));
           if (partyList[0] == null) { throw new ApplicationException("Unable to find user '"+GetUserIdFromToken(token)+"'"); }
           foreach (string userString in userIds)
           {
              string contact = userString.Trim();
              if (contact != "")
              {
                 ContactInfo dest = LookupProfile(token,contact);
                 if (dest == null) { throw new ApplicationException("Unable to find user '"+contact+"'"); }
                 partyList.Add(dest);
              }
           }

           parties = new PartyInfo[partyList.Count];
           for (int ctr=0;ctr<parties.Length;ctr++)
           {
              parties[ctr] = new PartyInfo();
              // Copies the same-named public fields from ContactInfo into the PartyInfo returned
              // to the caller.
              CopyFields(partyList[ctr],parties[ctr]);
           }

           lock(this)
           {
              
              // add users to conversation + establish conversation/s between user and other parties
              foreach (ContactInfo destUser in partyList)
              {
                 // Every party, the caller included, gets a membership record with its own
                 // version.
                 m_dal.AddUserToConversation(newConvId, destUser.windowsID, ++m_systemVersion);

                 if (destUser.windowsID != GetUserIdFromToken(token))
                 {
                    // The current version is passed, and SendNewSession stores it as the caller's
                    // last version.
                    SendNewSession(token,m_systemVersion,newConvId,destUser.windowsID);
                 }
              }
           }

           // Runs outside the block above; SendText2 takes the lock itself.
           SendText2(token,m_systemVersion,newConvId,GetDisplayUserIdFromToken(token) + " has started a messaging session.",false,true);

           return newConvId;
        }

        // Poll the server so whether it has any messages to deliver or not
        public ServerResponse PollServer(string tokenString, string status,long sysVersion)
        {
           // a peer server polls for several users at once, their statuses joined in the same order
           bool joined = (tokenString.IndexOf(";")>=0);
           // A joined request has the form "tok1;tok2" with statuses "s1;s2". Pairs are taken by
           // position up to the shorter list.
           string[] statusTokens = joined ? tokenString.Split(new char[]{';',','}) : new string[]{ tokenString };
           string[] tokenStatuses = joined ? status.Split(new char[]{';',','}) : new string[]{ status };
           bool statusChanged = false;
           lock(this)
           {
              for (int st=0; (st<statusTokens.Length) && (st<tokenStatuses.Length); st++)
              {
                 string statusToken = statusTokens[st].Trim();
                 if (statusToken == "") { continue; }
                 // A status counts as changed when there is no previous entry or the status text
                 // differs; the time is refreshed either way.
                 StatusEntry existing = m_statusHash[GetUserIdFromToken(statusToken)] as StatusEntry;
                 StatusEntry newEntry = new StatusEntry();
                 if ((existing == null)||(existing.status != tokenStatuses[st]))
                 {
                    statusChanged = true;
                 }
                 newEntry.time = DateTime.Now;
                 newEntry.status = tokenStatuses[st];
                 m_statusHash[GetUserIdFromToken(statusToken)] = newEntry;
                 // For known profiles the entry is also stored under the display name and email,
                 // so snapshots list it under all three keys.
                 ContactInfo info = LookupProfile(statusToken,GetUserIdFromToken(statusToken));
                 if (info != null)
                 {
                    m_statusHash[info.partyName] = newEntry;
                    m_statusHash[info.email] = newEntry;
                 }
              }
              if (statusChanged)
              {
                 // Example: the counter is 100 and the poller sends 100, so the counter becomes
                 // 101 and sysVersion 102. That skips the wait below, and PollServerHelper returns
                 // a status snapshot rather than events. A poller on 90 leaves sysVersion at 90
                 // and gets events since then.
                 if (sysVersion == m_systemVersion) { m_systemVersion ++; sysVersion = m_systemVersion + 1; }
                 else
                 {
                    m_systemVersion ++;
                 }
                 // Records when presence last changed, for the snapshot check in PollServerHelper.
                 m_lastStatusUpdate = m_systemVersion;
              }
           }

           //  if no version number change then we wait in the background for a bit for something to change 
           //  otherwise we just respond quickly that the polling version is out-of-date
           // a note on the version number - this is used to ensure all requests are processed as quickly
           // as possible... not to gurantee ordering - if some async thing next updates a few seconds later
           // we're not too bothered...
           int ctr=100;
           // Waits up to 100 × 100 ms, about ten seconds, while nothing changes. A version of 0 or
           // less returns at once. The counter is read without the lock.
           while ((sysVersion == m_systemVersion) && (sysVersion > 0) && (ctr-- > 0))
           {
              System.Threading.Thread.Sleep(100);
           }

           // Each token is polled in turn. The first response that is an event, or an up-to-date
           // reply without the "A/B" marker, is returned.
           if (tokenString.IndexOf(";")>=0)
           {
              string[] tokens = tokenString.Split(new char[]{';',','});
              string[] statuses = status.Split(new char[]{';',','});
              int tokenIndex=0;
              ServerResponse toReturn = null;
              foreach (string tobj in tokens)
              {
                 string token = tobj.Trim();
                 if (token != "")
                 {
                    // tokenIndex also advances past blank tokens, which keeps each token aligned
                    // with its status position.
                    ServerResponse curRetval = PollServerHelper(token,statuses[tokenIndex],sysVersion);
                    toReturn = curRetval;
                    if ((curRetval.MessageType != (int) ServerResponseTypes.UpToDateMessage) || (curRetval.MessageBody1 != "A/B"))
                    {
                       return curRetval;
                    }
                 }
                 tokenIndex ++;
              }
              // When every token returned the marker, the last response is returned; with no
              // non-blank tokens this is null.
              return toReturn;
           }
           else
           {
              return PollServerHelper(tokenString,status,sysVersion);
           }
        }

        /// <summary>
        /// Returns queued events when the poller is behind and the data layer has events for the
        /// user. Otherwise it returns an up-to-date reply carrying either the "A/B" marker or a
        /// "key=status;" snapshot of current presence.
        /// </summary>
        public ServerResponse PollServerHelper(string token, string status,long sysVersion)
        {
           lock(this)
           {
              // fetch the most recent version number - so that we can just send
              // a quick response if the polling client is out of date and needs to refetch
              long currentVersion = m_systemVersion;
              if (sysVersion < currentVersion)
              {
                 // ok - we've got something to send back so let's do that!
                 // first compose the notification of what's changed...
                 string events = "";
                 // Events newer than sysVersion for this user; the out string lists the party
                 // names involved.
                 ServerResponse response = m_dal.GetUserEvents(GetUserIdFromToken(token),status,sysVersion,out events);

                 if ((response != null)&&(!String.IsNullOrEmpty(events)))
                 {
                    string[] names = events.Split(new char[]{',',';'});

                    // others might be getting updates, we just want the new message
                    List<PartyInfo> parties = new List<PartyInfo>();
                    // Names that resolve to no profile are dropped from the party list.
                    foreach (string partyObj in names)
                    {
                       string party = partyObj.Trim();
                       if (party != "")
                       {
                           ContactInfo info = LookupProfile(token, party);
                           if (info != null)
                           {
                               parties.Add(info);
                           }
                       }
                    }
                    response.Parties = new PartyInfo[parties.Count];
                    for (int ctr=0;ctr<response.Parties.Length;ctr++)
                    {
                       response.Parties[ctr] = new PartyInfo();
                       CopyFields(parties[ctr],response.Parties[ctr]);
                    }
                 
                    // Returned only when both a response and a non-empty party list came back;
                    // otherwise control falls through to the up-to-date reply.
                    return response;
                 }
              }

              // what we return from here depends on what's changed - if versions are up-to-date then all we do is return the
              // up-to-date notification
              ServerResponse retval = new ServerResponse();
              // Carries the current version so the client can send it back on its next poll.
              retval.MessageType = (int) ServerResponseTypes.UpToDateMessage;
              retval.SystemVersion = m_systemVersion;

              // do another check to see if any statuses have changed since this guys last status..?
              if ((m_statusUpdateHash[token]!=null)&&((long) m_statusUpdateHash[token] > m_lastStatusUpdate))
              {
                 // Example: presence last changed at version 120 and this token got a snapshot at
                 // 125, so the marker is sent instead of a repeat list. A snapshot taken at
                 // exactly 120 does not count, and the full list is sent again.
                 retval.MessageBody1 = "A/B"; // hint to client to do another poll asap
              }
              else
              {
                 DateTime oneMinBefore = DateTime.Now.AddMinutes(-1);

                 System.Text.StringBuilder sb = new System.Text.StringBuilder(m_statusHash.Count*100);
                 // The copy lets stale entries be removed from m_statusHash while iterating.
                 ArrayList everyoneIDs = new ArrayList(m_statusHash);
                 foreach (DictionaryEntry entry in everyoneIDs)
                 {
                    // Entries more than a minute old are removed and left out of the snapshot.
                    if ((entry.Value as StatusEntry).time < oneMinBefore)
                    {
                       // we'll take the opportunity to trim dodgy users while we're iterating...
                       m_statusHash.Remove(entry.Key);
                       continue;
                    }

                    // Example output: "bob=Online;Bob Smith=Online;".
                    sb.Append(entry.Key+"="+(entry.Value as StatusEntry).status+";");
                 }
                 retval.MessageBody1 = sb.ToString();

                 // store last check version
                 m_statusUpdateHash[token] = m_systemVersion;
              }

              return retval;
           }
        }

        /// <summary>
        /// Copies each public field of src into the same-named public field of dest. Fields that
        /// dest does not have are skipped.
        /// </summary>
        private void CopyFields(object src, object dest)
        {
           foreach (FieldInfo srcFieldInfo in src.GetType().GetFields())
           {
              FieldInfo destFieldInfo = dest.GetType().GetField(srcFieldInfo.Name);
              if (destFieldInfo != null)
              {
                 destFieldInfo.SetValue(dest,srcFieldInfo.GetValue(src));
              }
           }                      
        }

        /// <summary>
        /// Looks up stored file bytes by the GUID from the file token. The token is not used.
        /// </summary>
        public byte[] GetFile(string token,string guid)
        {
           byte[] retval;
           lock(this){
              retval = m_dal.LookupFile(guid);
           }
           return retval;
        }


        // this function talks to all registered 
        public void DoRemotePoll()
        {
           // Every external contact with transport settings registers its peer with version 0 the
           // first time it is seen.
           ContactInfo[] contacts = EnumContacts(null);
           foreach (ContactInfo one in contacts)
           {
              if ((one.isExternal)&&(!String.IsNullOrEmpty(one.transportSettings))&&(m_transports[one.transportSettings] == null))
              {
                 m_transports[one.transportSettings] = 0L;
              }
           }

           // Iterating over a copy lets m_transports be updated inside the loop.
           foreach (DictionaryEntry entry in new ArrayList(m_transports))
           {
              try
              {
                 string transport = entry.Key as string;

                 // if we recently failed with this enpoint then wait...
                 if ((m_transportFails[transport] != null)&&((long) m_transportFails[transport] >= System.DateTime.Now.AddMinutes(-5).Ticks))
                 {
                    continue;
                 }

                 object conn = GetConnectionHelper(null,transport);
                 long lastSys = System.Convert.ToInt64(entry.Value); 
                 string userStatuses = "";
                 string userNames = "";
                 // Builds the joined names and statuses of users without transport settings, in
                 // the same order that PollServer on the peer pairs them. Example: alice Online
                 // and bob with no entry give "alice;bob" and "Online;Unknown".
                 foreach (ContactInfo thisServerUser in contacts)
                 {
                    if (String.IsNullOrEmpty(thisServerUser.transportSettings))
                    {
                       StatusEntry statusEntry = m_statusHash[thisServerUser.windowsID] as StatusEntry;
                       string status = (statusEntry != null) ? statusEntry.status : null;
                       if (status == null) { status = "Unknown"; }
                       if (userStatuses != "")
                       {
                          userStatuses += ";";
                       }
                       if (userNames != "")
                       {
                          userNames += ";";
                       }
                       userStatuses += status;
                       userNames += thisServerUser.windowsID;
                    }
                 }
                 MethodInfo pollServerMethod = conn.GetType().GetMethod("PollServer");
                 object pollReply = null;
                 try
                 {
                     pollReply = pollServerMethod.Invoke(conn,new object[]{GetTokenFromWindowsId(userNames),userStatuses,lastSys});
                 }catch (Exception)
                 {
                     // The failed connection is revoked and the error goes to the outer catch,
                     // which records the failure.
                     RevokeConnectionHelper(conn);
                     throw;
                 }
                 ServerResponse serverResponse = new ServerResponse();
                 CopyToResponse(pollReply,serverResponse);
                                       
                 // Up-to-date replies carry a "key=status;" list. Parts without "=", such as the
                 // "A/B" marker, are ignored.
                 if (serverResponse.MessageType == (int) ServerResponseTypes.UpToDateMessage)
                 {
                    string[] statuses = serverResponse.MessageBody1.Split(';');
                    lock(this)
                    {
                       foreach (string one in statuses)
                       {
                          string pair = one.Trim();
                          if (pair.IndexOf("=")>=0)
                          {
                            StatusEntry remoteEntry = new StatusEntry();
                            remoteEntry.time = DateTime.Now;
                            remoteEntry.status = pair.Substring(pair.IndexOf("=")+1);
                            m_statusHash[pair.Substring(0,pair.IndexOf("="))] = remoteEntry; 
                          }
                       }
                    }
                 }
                 else
                 {
                    if (serverResponse.MessageType == (int) ServerResponseTypes.NewMediaMessage)
                    {
                       string messageBody = serverResponse.MessageBody2;
                       string fileName = "";
                       string fileToken = "";
                       // Example: a body containing the token "(g1, a.txt)" gives fileToken "g1"
                       // and fileName "a.txt". The file is fetched from the peer with the
                       // recipient's token and stored here under the same GUID.
                       int openMarker = messageBody.IndexOf("RENTELIOFileToken(");
                       if (openMarker >= 0)
                       {
                          int closeMarker = messageBody.IndexOf(")",openMarker);
                          if (closeMarker > 0)
                          {
                             string dataMarker = messageBody.Substring(openMarker,closeMarker - openMarker);
                             dataMarker = dataMarker.Substring("RENTELIOFileToken(".Length).Replace(")","");
                             int commaMarker = dataMarker.IndexOf(",");
                             fileName =  dataMarker.Substring(commaMarker+1).Trim();
                             fileToken = dataMarker.Substring(0,commaMarker);
                             // that works - go and pull the file
                             MethodInfo getFileMethod = conn.GetType().GetMethod("GetFile");
                             byte[] fileContents = (byte[]) getFileMethod.Invoke(conn,new object[]{ GetTokenFromWindowsId(serverResponse.MessageRecipient), fileToken});

                             // then save it down to this server...
                             lock(this)
                             {
                                // MessageBody1 is used as the conversation id for the stored file.
                                m_dal.SendFile(serverResponse.MessageBody1,fileName,fileToken,fileContents,++m_systemVersion);
                             }
                          }
                       }
                    }

                    lock(this)
                    {
                       string partiesInEvent = "";
                       if (serverResponse.Parties != null)
                       {
                          foreach (PartyInfo info in serverResponse.Parties)
                          {
                             if (partiesInEvent != "")
                             {
                                partiesInEvent += ";";
                             }
                             partiesInEvent += info.partyName;
                          }
                       }
                       // Every non-up-to-date reply, media or not, is queued with its party names
                       // joined by ";" under a new version.
                       m_dal.QueueUserEvent(serverResponse,partiesInEvent,++m_systemVersion);
                    }
                 }

                 // Reached only after a successful poll; the peer's reported version is used on
                 // the next poll.
                 m_transports[entry.Key] = serverResponse.SystemVersion;
              }
              catch
              {
                 // A failure keeps the old version for this peer, so the same events are asked for
                 // again after the five-minute back-off.
                 System.Threading.Thread.Sleep(1000);
                 m_transportFails[entry.Key] = System.DateTime.Now.Ticks;
              }
           }
        }


        /// <summary>
        /// Delegates to the data layer, which the constructor also calls at startup.
        /// </summary>
        public void Housekeep()
        {
           m_dal.Housekeep();
        }

        // conversion between windows IDs and names...

        public string GetDisplayUserIdFromUserId(string userId)
        {
           // Any lookup exception is swallowed and the raw id is returned instead.
           try
           {
              ContactInfo info = LookupProfile(null,userId);
              if (info != null)
              {
                 return info.partyName;
              }

           }catch{}

           // otherwise just return the id...
           return userId;
        }

        /// <summary>
        /// Tokens are the user ids, so this returns its argument unchanged.
        /// </summary>
        public string GetUserIdFromToken(string token)
        {
           return token;
        }

        public string GetDisplayUserIdFromToken(string token)
        {
           return GetDisplayUserIdFromUserId(GetUserIdFromToken(token));
        }

        /// <summary>
        /// Returns its argument unchanged, the reverse of GetUserIdFromToken.
        /// </summary>
        public string GetTokenFromWindowsId(string windowsId)
        {
           return windowsId;
        }

        /// <summary>
        /// Loads the transport assembly from the application base directory once. It then creates a
        /// new helper on each call and returns whatever that helper's GetConnection returns for the
        /// token and transport parameters.
        /// </summary>
        public object GetConnectionHelper(string token, string transportParameters)
        {
           if (m_transportAssembly == null)
           {
              m_transportAssembly = Assembly.LoadFrom(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "RENTELIOTransport.DLL"));
           }
           object connectionHelper = m_transportAssembly.CreateInstance("RENTELIOTransport.ClientConnectionHelper");
           MethodInfo getConnMethod = connectionHelper.GetType().GetMethod("GetConnection");
           return getConnMethod.Invoke(connectionHelper, new object[] { token, transportParameters });    
        }

        /// <summary>
        /// A null connection is ignored, and any error raised while revoking is swallowed.
        /// </summary>
        public void RevokeConnectionHelper(object conn)
        {
           try
           {
              if (conn != null)
              {
                  object connectionHelper = m_transportAssembly.CreateInstance("RENTELIOTransport.ClientConnectionHelper");
                  MethodInfo revokeMethod = connectionHelper.GetType().GetMethod("RevokeConnection");
                  revokeMethod.Invoke(connectionHelper, new object[] { conn });
              }
           }catch{}
        }

    }
}
