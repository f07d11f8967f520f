/*
 * Declares the service contract of a messaging and contact server and the data-contract types its
 * operations exchange. Every operation takes a token string as its first argument. PollServer
 * returns a ServerResponse whose Int32 MessageType is read through the two enums at the end, and
 * its long SystemVersion has the same type as the sysVersion parameters of SendText and
 * PollServer. ContactInfo derives from PartyInfo, so every contact also carries a party's display
 * fields.
 */
using System;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace SollaTo
{
    // Define a service contract.
    [ServiceContract(Namespace = "http://RENTELIO.com/")]
    public interface IServerInterface
    {
        [OperationContract]
        ContactInfo LookupProfile(string token, string userId);

        [OperationContract]
        string AddUserToConversation(string token, string conversationId, string userId);

        [OperationContract]
        string SendMediaFile(string token, string conversationId, string fileName, byte[] fileContents);

        [OperationContract]
        string SendFile(string token, string conversationId, string fileName, byte[] fileContents);

        [OperationContract]
        string SendText(string token, long sysVersion, string conversationId, string text, bool partial);

        [OperationContract]
        void TerminateConversation(string token, string conversationId);

        [OperationContract]
        ContactInfo[] EnumContacts(string token);

        [OperationContract]
        void DeleteUser(string token, ContactInfo user);

        [OperationContract]
        void SaveUser(string token, ContactInfo user);

        [OperationContract]
        void AddRemoteContact(string token, string email, 
                              string organisation, string transportProps);

        /// <summary>
        /// The parties array travels back in the reply message as an out parameter, next to the
        /// returned string.
        /// </summary>
        [OperationContract]
        string InitiateConnection(string token, string user, out PartyInfo[]
                                  parties);

        /// <summary>
        /// IsOneWay = false is the default, so the caller waits for a ServerResponse reply.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        ServerResponse PollServer(string token, string status, long sysVersion);

        [OperationContract]
        byte[] GetFile(string token, string guid);
    }

    // Use a data contract as illustrated in the sample below to add composite 
    // types to service operations.

    [Serializable, DataContract]
    public class PartyInfo
    {
        [DataMember]
        public string partyName;

        [DataMember]
        public string windowsID;

        [DataMember]
        public int foreCol;

        /// <summary>
        /// Field initializers run only when the object is built with new. DataContractSerializer
        /// does not call constructors, so a deserialized object that lacks this member keeps 0, not
        /// this value.
        /// </summary>
        [DataMember]
        public int backCol = 0x00FFFFFF;

        [DataMember]
        public bool bold;

        [DataMember]
        public bool italic;

        [DataMember]
        public bool underline;

        /// <summary>
        /// As with backCol, a deserialized object that lacks this member keeps 0, and font keeps
        /// null.
        /// </summary>
        [DataMember]
        public int textSize = 10;

        [DataMember]
        public string font = "Verdana";

        [DataMember]
        public byte[] image;
    }

    /// <summary>
    /// DataContract members are inherited, so ContactInfo carries the ten PartyInfo members as well
    /// as its own eight.
    /// </summary>
    [Serializable, DataContract]
    public class ContactInfo : PartyInfo
    {
        [DataMember]
        public string telephone;

        [DataMember]
        public string extension;

        [DataMember]
        public string mobile;

        [DataMember]
        public string location;

        [DataMember]
        public string email;

        [DataMember]
        public string transportSettings;

        [DataMember]
        public bool isExternal;

        [DataMember]
        public bool isAdmin;
    }
    
    [Serializable, DataContract]
    public class ServerResponse
    {
        [DataMember]
        public Int32 MessageType;

        [DataMember]
        public string MessageRecipient;

        [DataMember]
        public string MessageBody1;

        [DataMember]
        public string MessageBody2;

        [DataMember]
        public string MessageBody3;

        [DataMember]
        public PartyInfo[] Parties;

        [DataMember]
        public long SystemVersion;
    }

    // Wire values of ServerResponse.MessageType for queued events.
    public enum RENTELIOEventType
    {
        /// <summary>
        /// These numbers are compared with ServerResponse.MessageType, so changing one changes what
        /// the other side reads.
        /// </summary>
        CreateSession = 1,
        Text = 2,
        File = 3,
        MediaFile = 4
    }

    // Wire values of ServerResponse.MessageType as PollServer reads them.
    public enum ServerResponseTypes
    {
        /// <summary>
        /// Zero is also the value of a MessageType that was never set.
        /// </summary>
        UpToDateMessage = 0,
        // a text event, whose MessageBody2 may carry a RENTELIOFileToken
        NewMediaMessage = RENTELIOEventType.Text
    }
}
