using Opc.Ua;
using System;
using System.Activities;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CYVIVEX.Injection;
using CYVIVEX.Interface.Module.OPCUA.Configuration;
using CYVIVEX.Interface.Module.OPCUA.Designers;
using CYVIVEX.WorkflowBase;
using CYVIVEX.WorkflowBase.Attributes;
using CYVIVEX.WorkflowBase.Services;

namespace CYVIVEX.Interface.Module.OPCUA.Activities
{
    [System.ComponentModel.Designer(typeof(OPCUAConnectionDesigner))]
    [Category("CYVIVEX OPC UA Interface")]
    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "A78B4333-E607-4562-B889-3A9FF40C79D1")]
    [ExportMetadata("Type", typeof(CreateOPCUAConnection))]
    [ExportMetadata("Name", "CreateOPCUAConnection")]
    [ExportMetadata("Description", "Creation of OPCUA Connection")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    public class CreateOPCUAConnection : NativeActivity<bool>, IUBIKActivity, IUBIKNestableActivity, ICyvivexPlugin
    {
        /// <summary>
        /// the activities that are to be processed
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public Collection<Activity> Activities { get; set; }

        /// <summary>
        /// the variables
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public Collection<Variable> Variables { get; set; }

        /// <summary>
        /// the session name
        /// </summary>
        public string SessionName { get; set; }

        /// <summary>
        /// the application name
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// is the application URI
        /// </summary>
        [RequiredArgument]
        public string ApplicationURI { get; set; }

        /// <summary>
        /// defines the product URI
        /// </summary>
        public string ProductURI { get; set; }

        /// <summary>
        /// the type of transportation profile
        /// </summary>
        public OpcUaTransportProfileType TransportProfile { get; set; }

        /// <summary>
        /// is the corresponding URL
        /// </summary>
        [RequiredArgument]
        public string URL { get; set; }

        /// <summary>
        /// the explicit url of http
        /// </summary>
        public string URL_HTTP { get; set; }

        /// <summary>
        /// the explicit url of tcp
        /// </summary>
        public string URL_TCP { get; set; }

        /// <summary>
        /// operation timeout
        /// </summary>
        public TimeSpan OperationTimeOut { get; set; }

        /// <summary>
        /// is binary encoding used
        /// </summary>
        public bool UseBinaryEncoding { get; set; }

        /// <summary>
        /// the client certificate
        /// </summary>
        public X509Certificate2 ClientCertificate { get; set; }

        /// <summary>
        /// the store type of the certificate
        /// </summary>
        public string CertificateStoreType { get; set; }

        /// <summary>
        /// the location of the certificate store
        /// </summary>
        public string CertificateStorePath { get; set; }

        /// <summary>
        /// the subject of the certificate
        /// </summary>
        public string CertificateSubject { get; set; }

        /// <summary>
        /// security policy type
        /// </summary>
        public OpcUaSecurityPolicyType SecurityPolicy { get; set; }

        /// <summary>
        /// message security mode
        /// </summary>
        public OpcUaMessageSecurityMode MessageSecurity { get; set; }

        /// <summary>
        /// the username of the control by password
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// the password of the user for control by password
        /// </summary>
        [System.ComponentModel.PasswordPropertyText(true)]
        public string Password { get; set; }

        /// <summary>
        /// the certificate for control by certificate
        /// </summary>
        public InArgument<X509Certificate2> Certificate { get; set; }

        /// <summary>
        /// the result connection
        /// </summary>
        public OutArgument<OpcUaServerConnection> Connection { get; set; }

        /// <summary>
        /// Index of the child now running. It is an implementation variable so that it lives per
        /// execution instance.
        /// </summary>
        private Variable<int> current = new Variable<int>() { Default = 0 };

        private Guid m_uid = Guid.Empty;

        public Guid ExecutionId
        {
            get { return m_uid; }
            private set { m_uid = value; }
        }

        public CreateOPCUAConnection()
        {
            this.Activities = new Collection<Activity>();
            this.Variables = new Collection<Variable>();
            // Defaults: TCP transport and a 5-second operation timeout.
            this.TransportProfile = OpcUaTransportProfileType.UaTcpTransport;
            this.OperationTimeOut = new TimeSpan(0, 0, 5);
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            metadata.SetChildrenCollection(this.Activities);
            metadata.SetVariablesCollection(this.Variables);
            metadata.AddImplementationVariable(current);
            base.CacheMetadata(metadata);
        }

        /// <summary>
        /// the main function
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            //take the client certificate from the argument
            this.ClientCertificate = Certificate.Get(context);

            //propagation; kept per execution, as the activity is shared by every run of its definition
            OPCUAConfigProperty config = new OPCUAConfigProperty();

            // Optional settings are added only when set, so the connection's own defaults apply to
            // the rest. Transport profile and timeout are always added.
            if (!string.IsNullOrEmpty(SessionName))
            {
                config.ConfigurationEntries.Add(new OpcUaSessionName() { Value = SessionName });
            }
            if(!string.IsNullOrEmpty(URL))
            {
                config.ConfigurationEntries.Add(new OpcUaSessionUrl() { Value = URL });
            }
            if(!string.IsNullOrEmpty(ApplicationName))
            {
                config.ConfigurationEntries.Add(new OpcUaApplicationName() { Value = ApplicationName });
            }
            if (!string.IsNullOrEmpty(ProductURI))
            {
                config.ConfigurationEntries.Add(new OpcUaProductUri() { Value = ProductURI });
            }
            if (!string.IsNullOrEmpty(ApplicationURI))
            {
                config.ConfigurationEntries.Add(new OpcUaApplicationUri() { Value = ApplicationURI });
            }
            config.ConfigurationEntries.Add(new OpcUaTransportProfile() { Value = TransportProfile });
            config.ConfigurationEntries.Add(new OpcUaOperationTimeout() { Value = OperationTimeOut });
            if (UseBinaryEncoding)
            {
                config.ConfigurationEntries.Add(new OpcUaUseBinaryEncoding() { Value = UseBinaryEncoding });
            }
            if (ClientCertificate != null)
            {
                config.ConfigurationEntries.Add(new OpcUaClientCertificate() { Value = ClientCertificate });
            }
            if (!string.IsNullOrEmpty(CertificateStoreType))
            {
                config.ConfigurationEntries.Add(new OpcUaCertificateStoreType() { Value = CertificateStoreType });
            }
            if (!string.IsNullOrEmpty(CertificateStorePath))
            {
                config.ConfigurationEntries.Add(new OpcUaCertificateStorePath() { Value = CertificateStorePath });
            }
            if (!string.IsNullOrEmpty(CertificateSubject))
            {
                config.ConfigurationEntries.Add(new OpcUaCertificateSubject() { Value = CertificateSubject });
            }
            // A security policy equal to the enum default counts as not set.
            if (SecurityPolicy != default(OpcUaSecurityPolicyType))
            {
                config.ConfigurationEntries.Add(new OpcUaSecurityPolicy() { Value = SecurityPolicy });
            }
            // Invalid (0) is the unset value of OpcUaMessageSecurityMode, so it adds no entry.
            if (MessageSecurity != OpcUaMessageSecurityMode.Invalid)
            {
                config.ConfigurationEntries.Add(new OpcUaMessageSecurity() { Value = MessageSecurity });
            }
            // A password identity is added only when both the user name and the password are
            // non-empty.
            if (!string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password))
            {   
                OpcUaPasswordIdentity pw = new OpcUaPasswordIdentity() { Username = UserName, Password = Password };
                config.ConfigurationEntries.Add(pw);
            }

            // Published before any child runs, so Configure activities below can find it by this
            // name.
            context.Properties.Add("OPCUAConfigProperty", config);

            // schedule the first child
            if (this.Activities.Count > 0)
            {
                // Children run one at a time, in order.
                context.ScheduleActivity(this.Activities[0], OnChildCompleted);
            }
            else
            {
                // with no children the connection is created at once
                OnChildCompleted(context, null);
            }

        }

        /// <summary>
        /// forwarding
        /// </summary>
        private void OnChildCompleted(NativeActivityContext context, ActivityInstance completed)
        {
            int idx = this.current.Get(context);
            int next = idx + 1;
            // Example: with 3 children, completions at idx 0 and 1 schedule children 1 and 2, and
            // the completion at idx 2 builds the connection.
            if (next < this.Activities.Count)
            {
                context.ScheduleActivity(this.Activities[next], OnChildCompleted);
                current.Set(context, next);
                return;
            }

            //create OPCUA connection here, each run its own
            OPCUAConfigProperty config = (OPCUAConfigProperty)context.Properties.Find("OPCUAConfigProperty");
            // Variable entries are appended to the configuration list itself, so both kinds
            // reach the constructor in a single list.
            config.ConfigurationEntries.AddRange(config.VariableEntries);
            OpcUaServerConnection connection = new OpcUaServerConnection(config.ConfigurationEntries);

            Connection.Set(context, connection);
            Result.Set(context, true);
        }
    }
}
