#pragma warning disable 1591

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(Namespace="http://RENTELIO.com/", ConfigurationName="IServerInterface")]
public interface IServerInterface {
    
    [System.ServiceModel.OperationContractAttribute(Action="http://RENTELIO.com/IServerInterface/LookupProfile", ReplyAction="http://RENTELIO.com/IServerInterface/LookupProfileResponse")]
    SollaTo.ContactInfo LookupProfile(string token, string userId);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://RENTELIO.com/IServerInterface/AddUserToConversation", ReplyAction="http://RENTELIO.com/IServerInterface/AddUserToConversationResponse")]
    string AddUserToConversation(string token, string conversationId, string userId);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://RENTELIO.com/IServerInterface/SendMediaFile", ReplyAction="http://RENTELIO.com/IServerInterface/SendMediaFileResponse")]
    string SendMediaFile(string token, string conversationId, string fileName, byte[] fileContents);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://RENTELIO.com/IServerInterface/SendFile", ReplyAction="http://RENTELIO.com/IServerInterface/SendFileResponse")]
    string SendFile(string token, string conversationId, string fileName, byte[] fileContents);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://RENTELIO.com/IServerInterface/SendText", ReplyAction="http://RENTELIO.com/IServerInterface/SendTextResponse")]
    string SendText(string token, long sysVersion, string conversationId, string text, bool @partial);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://RENTELIO.com/IServerInterface/TerminateConversation", ReplyAction="http://RENTELIO.com/IServerInterface/TerminateConversationResponse")]
    void TerminateConversation(string token, string conversationId);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://RENTELIO.com/IServerInterface/EnumContacts", ReplyAction="http://RENTELIO.com/IServerInterface/EnumContactsResponse")]
    SollaTo.ContactInfo[] EnumContacts(string token);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://RENTELIO.com/IServerInterface/DeleteUser", ReplyAction="http://RENTELIO.com/IServerInterface/DeleteUserResponse")]
    void DeleteUser(string token, SollaTo.ContactInfo user);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://RENTELIO.com/IServerInterface/SaveUser", ReplyAction="http://RENTELIO.com/IServerInterface/SaveUserResponse")]
    void SaveUser(string token, SollaTo.ContactInfo user);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://RENTELIO.com/IServerInterface/AddRemoteContact", ReplyAction="http://RENTELIO.com/IServerInterface/AddRemoteContactResponse")]
    void AddRemoteContact(string token, string email, string organisation, string transportProps);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://RENTELIO.com/IServerInterface/InitiateConnection", ReplyAction="http://RENTELIO.com/IServerInterface/InitiateConnectionResponse")]
    string InitiateConnection(out SollaTo.PartyInfo[] parties, string token, string user);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://RENTELIO.com/IServerInterface/PollServer", ReplyAction="http://RENTELIO.com/IServerInterface/PollServerResponse")]
    SollaTo.ServerResponse PollServer(string token, string status, long sysVersion);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://RENTELIO.com/IServerInterface/GetFile", ReplyAction="http://RENTELIO.com/IServerInterface/GetFileResponse")]
    byte[] GetFile(string token, string guid);
}

#pragma warning restore 1591
