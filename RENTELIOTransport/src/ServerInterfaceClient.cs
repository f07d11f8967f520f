[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
public partial class ServerInterfaceClient : System.ServiceModel.ClientBase<IServerInterface>, IServerInterface {
    
    public ServerInterfaceClient() {
    }
    
    public ServerInterfaceClient(string endpointConfigurationName) : 
            base(endpointConfigurationName) {
    }
    
    public ServerInterfaceClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public ServerInterfaceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public ServerInterfaceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    public SollaTo.ContactInfo LookupProfile(string token, string userId) {
        return base.Channel.LookupProfile(token, userId);
    }
    
    public string AddUserToConversation(string token, string conversationId, string userId) {
        return base.Channel.AddUserToConversation(token, conversationId, userId);
    }
    
    public string SendMediaFile(string token, string conversationId, string fileName, byte[] fileContents) {
        return base.Channel.SendMediaFile(token, conversationId, fileName, fileContents);
    }
    
    public string SendFile(string token, string conversationId, string fileName, byte[] fileContents) {
        return base.Channel.SendFile(token, conversationId, fileName, fileContents);
    }
    
    public string SendText(string token, long sysVersion, string conversationId, string text, bool partial) {
        return base.Channel.SendText(token, sysVersion, conversationId, text, partial);
    }
    
    public void TerminateConversation(string token, string conversationId) {
        base.Channel.TerminateConversation(token, conversationId);
    }
    
    public SollaTo.ContactInfo[] EnumContacts(string token) {
        return base.Channel.EnumContacts(token);
    }
    
    public void DeleteUser(string token, SollaTo.ContactInfo user) {
        base.Channel.DeleteUser(token, user);
    }
    
    public void SaveUser(string token, SollaTo.ContactInfo user) {
        base.Channel.SaveUser(token, user);
    }
    
    public void AddRemoteContact(string token, string email, string organisation, string transportProps) {
        base.Channel.AddRemoteContact(token, email, organisation, transportProps);
    }
    
    public string InitiateConnection(out SollaTo.PartyInfo[] parties, string token, string user) {
        return base.Channel.InitiateConnection(out parties, token, user);
    }
    
    public SollaTo.ServerResponse PollServer(string token, string status, long sysVersion) {
        return base.Channel.PollServer(token, status, sysVersion);
    }

    public byte[] GetFile(string token, string guid) {
        return base.Channel.GetFile(token, guid);
    }
}
