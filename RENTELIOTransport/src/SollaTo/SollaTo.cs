namespace SollaTo
{
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PartyInfo", Namespace="http://schemas.datacontract.org/2004/07/SollaTo")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SollaTo.ContactInfo))]
    public partial class PartyInfo : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private int backColField;
        
        private bool boldField;
        
        private string fontField;
        
        private int foreColField;
        
        private byte[] imageField;
        
        private bool italicField;
        
        private string partyNameField;
        
        private int textSizeField;
        
        private bool underlineField;
        
        private string windowsIDField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int backCol {
            get {
                return this.backColField;
            }
            set {
                this.backColField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool bold {
            get {
                return this.boldField;
            }
            set {
                this.boldField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string font {
            get {
                return this.fontField;
            }
            set {
                this.fontField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int foreCol {
            get {
                return this.foreColField;
            }
            set {
                this.foreColField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] image {
            get {
                return this.imageField;
            }
            set {
                this.imageField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool italic {
            get {
                return this.italicField;
            }
            set {
                this.italicField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string partyName {
            get {
                return this.partyNameField;
            }
            set {
                this.partyNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int textSize {
            get {
                return this.textSizeField;
            }
            set {
                this.textSizeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool underline {
            get {
                return this.underlineField;
            }
            set {
                this.underlineField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string windowsID {
            get {
                return this.windowsIDField;
            }
            set {
                this.windowsIDField = value;
            }
        }
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="ContactInfo", Namespace="http://schemas.datacontract.org/2004/07/SollaTo")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    public partial class ContactInfo : SollaTo.PartyInfo {
        
        private string emailField;
        
        private string extensionField;
        
        private bool isAdminField;
        
        private bool isExternalField;
        
        private string locationField;
        
        private string mobileField;
        
        private string telephoneField;
        
        private string transportSettingsField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string email {
            get {
                return this.emailField;
            }
            set {
                this.emailField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string extension {
            get {
                return this.extensionField;
            }
            set {
                this.extensionField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool isAdmin {
            get {
                return this.isAdminField;
            }
            set {
                this.isAdminField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool isExternal {
            get {
                return this.isExternalField;
            }
            set {
                this.isExternalField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string location {
            get {
                return this.locationField;
            }
            set {
                this.locationField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string mobile {
            get {
                return this.mobileField;
            }
            set {
                this.mobileField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string telephone {
            get {
                return this.telephoneField;
            }
            set {
                this.telephoneField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string transportSettings {
            get {
                return this.transportSettingsField;
            }
            set {
                this.transportSettingsField = value;
            }
        }
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="ServerResponse", Namespace="http://schemas.datacontract.org/2004/07/SollaTo")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    public partial class ServerResponse : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string MessageBody1Field;
        
        private string MessageBody2Field;
        
        private string MessageBody3Field;
        
        private string MessageRecipientField;
        
        private int MessageTypeField;
        
        private PartyInfo[] PartiesField;
        
        private long SystemVersionField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MessageBody1 {
            get {
                return this.MessageBody1Field;
            }
            set {
                this.MessageBody1Field = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MessageBody2 {
            get {
                return this.MessageBody2Field;
            }
            set {
                this.MessageBody2Field = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MessageBody3 {
            get {
                return this.MessageBody3Field;
            }
            set {
                this.MessageBody3Field = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MessageRecipient {
            get {
                return this.MessageRecipientField;
            }
            set {
                this.MessageRecipientField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int MessageType {
            get {
                return this.MessageTypeField;
            }
            set {
                this.MessageTypeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public PartyInfo[] Parties {
            get {
                return this.PartiesField;
            }
            set {
                this.PartiesField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long SystemVersion {
            get {
                return this.SystemVersionField;
            }
            set {
                this.SystemVersionField = value;
            }
        }
    }
}
