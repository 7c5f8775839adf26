#pragma warning disable 1591

namespace DesktopLibrary.SignWebService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="SignWebService.ISignService")]
    public interface ISignService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignService/SignPDF", ReplyAction="http://tempuri.org/ISignService/SignPDFResponse")]
        DesktopLibrary.SignWebService.Response SignPDF(byte[] buffer, string profile, string password, string filename);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignService/SignPlain", ReplyAction="http://tempuri.org/ISignService/SignPlainResponse")]
        DesktopLibrary.SignWebService.Response SignPlain(byte[] buffer, string profile, string password, string filename);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignService/SignWord", ReplyAction="http://tempuri.org/ISignService/SignWordResponse")]
        DesktopLibrary.SignWebService.Response SignWord(byte[] buffer, string profile, string password, string filename);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignService/SignExcel", ReplyAction="http://tempuri.org/ISignService/SignExcelResponse")]
        DesktopLibrary.SignWebService.Response SignExcel(byte[] buffer, string profile, string password, string filename);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignService/VerifyPlain", ReplyAction="http://tempuri.org/ISignService/VerifyPlainResponse")]
        bool VerifyPlain(byte[] buffer, string profile, string filename);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignService/GetProfilesList", ReplyAction="http://tempuri.org/ISignService/GetProfilesListResponse")]
        DesktopLibrary.SignWebService.ProfileData[] GetProfilesList(string type);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignService/SetProfileData", ReplyAction="http://tempuri.org/ISignService/SetProfileDataResponse")]
        DesktopLibrary.SignWebService.Response SetProfileData(string type, string profileName, DesktopLibrary.SignWebService.ProfileDetails profileDetails);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISignService/Restart", ReplyAction="http://tempuri.org/ISignService/RestartResponse")]
        void Restart();
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class SignServiceClient : System.ServiceModel.ClientBase<DesktopLibrary.SignWebService.ISignService>, DesktopLibrary.SignWebService.ISignService {
        
        public SignServiceClient() {
        }
        
        public SignServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public SignServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SignServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SignServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public DesktopLibrary.SignWebService.Response SignPDF(byte[] buffer, string profile, string password, string filename) {
            return base.Channel.SignPDF(buffer, profile, password, filename);
        }
        
        public DesktopLibrary.SignWebService.Response SignPlain(byte[] buffer, string profile, string password, string filename) {
            return base.Channel.SignPlain(buffer, profile, password, filename);
        }
        
        public DesktopLibrary.SignWebService.Response SignWord(byte[] buffer, string profile, string password, string filename) {
            return base.Channel.SignWord(buffer, profile, password, filename);
        }
        
        public DesktopLibrary.SignWebService.Response SignExcel(byte[] buffer, string profile, string password, string filename) {
            return base.Channel.SignExcel(buffer, profile, password, filename);
        }
        
        public bool VerifyPlain(byte[] buffer, string profile, string filename) {
            return base.Channel.VerifyPlain(buffer, profile, filename);
        }
        
        public DesktopLibrary.SignWebService.ProfileData[] GetProfilesList(string type) {
            return base.Channel.GetProfilesList(type);
        }
        
        public DesktopLibrary.SignWebService.Response SetProfileData(string type, string profileName, DesktopLibrary.SignWebService.ProfileDetails profileDetails) {
            return base.Channel.SetProfileData(type, profileName, profileDetails);
        }
        
        public void Restart() {
            base.Channel.Restart();
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Response", Namespace="http://schemas.datacontract.org/2004/07/CyraLor")]
    [System.SerializableAttribute()]
    public partial class Response : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FileDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private DesktopLibrary.SignWebService.ErrorNumbers ResCodeField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FileData {
            get {
                return this.FileDataField;
            }
            set {
                if ((object.ReferenceEquals(this.FileDataField, value) != true)) {
                    this.FileDataField = value;
                    this.RaisePropertyChanged("FileData");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public DesktopLibrary.SignWebService.ErrorNumbers ResCode {
            get {
                return this.ResCodeField;
            }
            set {
                if ((this.ResCodeField.Equals(value) != true)) {
                    this.ResCodeField = value;
                    this.RaisePropertyChanged("ResCode");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ProfileData", Namespace="http://schemas.datacontract.org/2004/07/CyraLor")]
    [System.SerializableAttribute()]
    public partial class ProfileData : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CertificateDNField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CspNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsConnectedField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ProfileNameField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CertificateDN {
            get {
                return this.CertificateDNField;
            }
            set {
                if ((object.ReferenceEquals(this.CertificateDNField, value) != true)) {
                    this.CertificateDNField = value;
                    this.RaisePropertyChanged("CertificateDN");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CspName {
            get {
                return this.CspNameField;
            }
            set {
                if ((object.ReferenceEquals(this.CspNameField, value) != true)) {
                    this.CspNameField = value;
                    this.RaisePropertyChanged("CspName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsConnected {
            get {
                return this.IsConnectedField;
            }
            set {
                if ((this.IsConnectedField.Equals(value) != true)) {
                    this.IsConnectedField = value;
                    this.RaisePropertyChanged("IsConnected");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ProfileName {
            get {
                return this.ProfileNameField;
            }
            set {
                if ((object.ReferenceEquals(this.ProfileNameField, value) != true)) {
                    this.ProfileNameField = value;
                    this.RaisePropertyChanged("ProfileName");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ProfileDetails", Namespace="http://schemas.datacontract.org/2004/07/CyraLor")]
    [System.SerializableAttribute()]
    public partial class ProfileDetails : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string base64EncodedImageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int heightField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int leftField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int pageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int topField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int widthField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string base64EncodedImage {
            get {
                return this.base64EncodedImageField;
            }
            set {
                if ((object.ReferenceEquals(this.base64EncodedImageField, value) != true)) {
                    this.base64EncodedImageField = value;
                    this.RaisePropertyChanged("base64EncodedImage");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int height {
            get {
                return this.heightField;
            }
            set {
                if ((this.heightField.Equals(value) != true)) {
                    this.heightField = value;
                    this.RaisePropertyChanged("height");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int left {
            get {
                return this.leftField;
            }
            set {
                if ((this.leftField.Equals(value) != true)) {
                    this.leftField = value;
                    this.RaisePropertyChanged("left");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int page {
            get {
                return this.pageField;
            }
            set {
                if ((this.pageField.Equals(value) != true)) {
                    this.pageField = value;
                    this.RaisePropertyChanged("page");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int top {
            get {
                return this.topField;
            }
            set {
                if ((this.topField.Equals(value) != true)) {
                    this.topField = value;
                    this.RaisePropertyChanged("top");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int width {
            get {
                return this.widthField;
            }
            set {
                if ((this.widthField.Equals(value) != true)) {
                    this.widthField = value;
                    this.RaisePropertyChanged("width");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ErrorNumbers", Namespace="http://schemas.datacontract.org/2004/07/CyraLor")]
    public enum ErrorNumbers {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Success = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FileIsCorrupt = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PasswordIncorrect = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CertificateNotFound = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LicenseExpired = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SigningProcessError = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FailedToSendMail = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DeviceIsDisconnected = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LimitedLicense = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DigestAlgorithmIsNotSupported = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CertificateIsNotSelected = 10,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PopupCanceled = 11,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InsufficientLicenseType = 12,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TsaIsEmptyOrNotEnabled = 13,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DocumentAlreadySigned = 14,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidCMS = 15,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ProfileDoesNotExist = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImageNotOK = 17,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CannotWriteToOutputFile = 18,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PdfSigNotEnoughSpace = 19,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FailedToGenerateSig = 20,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RuleIsAlreadyRunning = 21,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OutputFolderDoesNotExist = 22,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InternalError = 23,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoFilesSelected = 24,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CorruptedLicenseFile = 25,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        OutOfMemory = 26,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        FailedToReadFromFile = 27,
    }
}

#pragma warning restore 1591
