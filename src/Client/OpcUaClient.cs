/*
 * Wraps a single OPC UA client session and a small discovery helper. Callers set the connection
 * properties, then call Connect, which builds an application configuration from those properties
 * or their defaults and opens a Session. Browse, read, write, translate and subscription calls all
 * go through that stored session, so they need a successful Connect first. Keep-alive callbacks
 * update a counter and the ServerState property. Data-change notifications go to the delegate
 * stored in each monitored item's Handle. Discovery is separate: it opens a short-lived discovery
 * client for each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Opc.Ua;
using Opc.Ua.Bindings;
using Opc.Ua.Client;
using CYVIVEX.Interface.Module.OPCUA.Helpers;

namespace CYVIVEX.Interface.Module.OPCUA.Client
{
    /// <summary>
    /// Holds one session at a time. Any Connect replaces _session, and most members dereference it
    /// without a null check, so calling them before Connect throws a NullReferenceException.
    /// </summary>
    public class ServerConnection
    {
        #region Definitions
        /// <summary>
        /// These constants are used only as fallbacks when the matching property is null, in
        /// CreateClientConfiguration and FindClientCertificate.
        /// </summary>
        public const string DefaultApplicationName = "CYVIVEX OPCUA Interface";
        public const string DefaultCertificateStoreType = "Windows";
        public const string DefaultCertificateStorePath = "LocalMachine\\My";
        public const string DefaultApplicationUri = "http://localhost/Fentalin/CYVIVEX/OPCUA";
        public const string DefaultProductUri = "http://fentalin.example/CYVIVEX/OPCUA1";
        #endregion

        #region Predefined NodeIds
        /// <summary>
        /// Well-known nodes in namespace 0, built from the standard Objects identifiers.
        /// RootNodeForBrowsePath uses them as starting nodes for browse paths.
        /// </summary>
        public static readonly NodeId RootFolder = new NodeId(Objects.RootFolder, 0);
        public static readonly NodeId ObjectsFolder = new NodeId(Objects.ObjectsFolder, 0);
        public static readonly NodeId ServerFolder = new NodeId(Objects.Server, 0);
        public static readonly NodeId TypesFolder = new NodeId(Objects.TypesFolder, 0);
        public static readonly NodeId ViewsFolder = new NodeId(Objects.ViewsFolder, 0);
        public static readonly NodeId ObjectTypesFolder = new NodeId(Objects.ObjectTypesFolder, 0);
        public static readonly NodeId VariableTypesFolder = new NodeId(Objects.VariableTypesFolder, 0);
        public static readonly NodeId ReferenceTypesFolder = new NodeId(Objects.ReferenceTypesFolder, 0);
        public static readonly NodeId EventTypesFolder = new NodeId(Objects.EventTypesFolder, 0);
        #endregion

        /// <summary>
        /// One static message context is shared by every instance and passed to each
        /// BindingFactory.Create call.
        /// </summary>
        private static ServiceMessageContext _serviceMessageContext = new ServiceMessageContext();
        #region Constructor / Members
        public ServerConnection()
        {

        }

        /// <summary>
        /// Stays null until Connect runs. Disconnect closes the session but keeps the reference, so
        /// Connected reports the closed session's own state afterwards.
        /// </summary>
        Session _session = null;
        public Session Session
        {
            get { return _session; }
        }

        /// <summary>
        /// Created lazily by Browse and cleared by Disconnect, so the next Browse builds a new
        /// Browser bound to the current session.
        /// </summary>
        Browser _browser;

        public bool Connected
        {
            // Returns false before any Connect, and false once the session itself reports that it
            // is not connected.
            get { return _session != null && _session.Connected; }
        }

        /// <summary>
        /// Set to Unknown by the parameterless Connect, then overwritten on every keep-alive with
        /// the state the server reports.
        /// </summary>
        public ServerState ServerState { get; private set; }

        /// <summary>
        /// Counts keep-alives that reported Running. Session_KeepAlive increments it with
        /// Interlocked, and only the parameterless Connect resets it to 0.
        /// </summary>
        int _keepAliveCounter;

        public int KeepAliveCounter
        {
            get { return _keepAliveCounter; }
            set { _keepAliveCounter = value; }
        }
        #endregion

        #region Public Properties
        public string Url { get; set; }
        public string SessionName { get; set; }

        public string ApplicationName { get; set; }
        public string ApplicationUri { get; set; }
        public string ProductUri { get; set; }

        public X509Certificate2 ClientCertificate { get; set; }
        public string CertificateStoreType { get; set; }
        public string CertificateStorePath { get; set; }
        public string CertificateSubject { get; set; }

        /// <summary>
        /// Converted to whole milliseconds when connecting. For example, 2.5 seconds becomes 2500
        /// and 1.9 ms becomes 1. The default TimeSpan gives 0.
        /// </summary>
        public TimeSpan OperationTimeout { get; set; }
        public bool UseBinaryEncoding { get; set; }

        public UserIdentity UserIdentity { get; set; }

        public string SecurityPolicyUri { get; set; }
        public MessageSecurityMode MessageSecurity { get; set; }
        public string TransportProfileUri { get; set; }
        #endregion

        #region Connect
        /// <summary>
        /// The order matters. The configuration is built first because it may resolve
        /// ClientCertificate. Then come the endpoint description and configuration, and an optional
        /// refresh from the server. The channel is created with the certificate found through the
        /// configuration. The keep-alive and notification handlers are attached before Open, so
        /// events from the opened session are not missed. Exceptions from any step propagate to the
        /// caller.
        /// </summary>
        public void Connect()
        {
            //Create the OPCUA Application Object and its configuration
            //applicationcertificates are managed without authority support
            ApplicationConfiguration configuration = CreateClientConfiguration();

            //Create OPC UA endpoint description and endpoint configuration
            EndpointDescription sed = CreateEndpointDescription();

            
            EndpointConfiguration epc = EndpointConfiguration.Create(configuration);
            // The cast truncates the fraction. Example: 1500.9 ms becomes 1500.
            epc.OperationTimeout = (int)OperationTimeout.TotalMilliseconds;
            epc.UseBinaryEncoding = UseBinaryEncoding;
            
            ConfiguredEndpoint endpoint = new ConfiguredEndpoint(new ConfiguredEndpointCollection(epc), sed, epc);
            
            // create the channel factory.
            BindingFactory bindingFactory = BindingFactory.Create(configuration, _serviceMessageContext);

            // When the endpoint asks for it, the description and configuration are fetched from
            // the server and replace the locally built ones, so the channel below uses the
            // refreshed values.
            if (endpoint.UpdateBeforeConnect)
            {
                endpoint.UpdateFromServer(bindingFactory);

                sed = endpoint.Description;
                epc = endpoint.Configuration;
            }
            
            // Finds the certificate that CreateClientConfiguration placed in the configuration,
            // either looked up in the store or wrapped from ClientCertificate.
            X509Certificate2 clientCertificate = configuration.SecurityConfiguration.ApplicationCertificate.Find();

            // Each Connect builds a new configuration, so the handler is registered once per
            // configuration, and CertificateEvent decides validation for this session.
            configuration.CertificateValidator.CertificateValidation += CertificateValidator_CertificateValidation;

            ISessionChannel channel = SessionChannel.Create(
                configuration,
                sed,
                epc,
                bindingFactory,
                clientCertificate,
                null);

            _session = new Session(channel, configuration, endpoint);
            // Requests every kind of diagnostic information from the server on calls made through
            // this session.
            _session.ReturnDiagnostics = DiagnosticsMasks.All;
            // The counter is reset here so KeepAliveCounter only counts keep-alives for the new
            // session.
            _keepAliveCounter = 0;
            _session.KeepAlive += Session_KeepAlive;
            ServerState = ServerState.Unknown;

            _session.Notification += Session_Notification;
            _session.Open(SessionName, UserIdentity);
        }

        /// <summary>
        /// Uses a description from endpoint discovery as given, without the update-from-server
        /// step, and sets neither the counter nor the state reset.
        /// </summary>
        public void Connect(EndpointDescription endpointDescription)
        {
            //Create the OPCUA Application Object and its configuration
            //applicationcertificates are managed without authority support
            ApplicationConfiguration configuration = CreateClientConfiguration();

            // Same endpoint setup as the parameterless overload, but it keeps the given
            // description and never calls UpdateFromServer.
            EndpointConfiguration epc = EndpointConfiguration.Create(configuration);
            epc.OperationTimeout = (int)OperationTimeout.TotalMilliseconds;
            epc.UseBinaryEncoding = UseBinaryEncoding;
            ConfiguredEndpoint endpoint = new ConfiguredEndpoint(new ConfiguredEndpointCollection(epc), endpointDescription, epc);

            // create the channel factory.
            BindingFactory bindingFactory = BindingFactory.Create(configuration, _serviceMessageContext);

            X509Certificate2 clientCertificate = configuration.SecurityConfiguration.ApplicationCertificate.Find();

            configuration.CertificateValidator.CertificateValidation += CertificateValidator_CertificateValidation;

            ISessionChannel channel = SessionChannel.Create(
                configuration,
                endpointDescription,
                epc,
                bindingFactory,
                clientCertificate,
                null);

            _session = new Session(channel, configuration, endpoint);
            _session.ReturnDiagnostics = DiagnosticsMasks.All;
            // Handlers are attached before Open, as in the other overload.
            _session.KeepAlive += Session_KeepAlive;
            _session.KeepAliveInterval = 1;
            _session.Notification += Session_Notification;
            _session.Open(SessionName, UserIdentity);
        }
        #endregion

        #region Disconnect / Reconnect
        /// <summary>
        /// Clears the browser before closing the session. Close is given 10000 as its timeout. With
        /// no session this does nothing.
        /// </summary>
        public void Disconnect()
        {
            _browser = null;

            if (_session != null)
            {
                _session.Close(10000);
            }
        }

        /// <summary>
        /// First asks the existing session to reconnect on its channel. If that throws for any
        /// reason, including a null session, the old session is closed with errors ignored and the
        /// parameterless Connect opens a new one from the current properties. SessionReconnected
        /// fires only on this fallback path. A successful Session.Reconnect raises nothing, and
        /// exceptions from Connect reach the caller.
        /// </summary>
        public void Reconnect()
        {
            try
            {
                _session.Reconnect();
            }
            catch (Exception)
            {
                Util.IgnoreExceptions(Disconnect);

                Connect();

                if (SessionReconnected != null)
                {
                    SessionReconnected();
                }
            }
        }
        #endregion

        #region Browse Paths
        /// <summary>
        /// Sends the paths in a single request with no request header. The diagnostics are dropped
        /// and only the results are returned, one for each input path.
        /// </summary>
        public BrowsePathResultCollection TranslateBrowsePaths(BrowsePathCollection browsePaths)
        {
            BrowsePathResultCollection results;
            DiagnosticInfoCollection diagnostics;

            _session.TranslateBrowsePathsToNodeIds(
                null,
                browsePaths,
                out results,
                out diagnostics);

            return results;
        }

        /// <summary>
        /// Each string is parsed against the session's type tree. The output is aligned by index
        /// with the input paths. Example: paths ["A/B", "Missing"] where only the first resolves
        /// give [id of A/B, null].
        /// </summary>
        public ExpandedNodeIdCollection TranslateBrowsePaths(NodeId relativeTo, IEnumerable<string> browsePaths)
        {
            //Create nodes collection to translate
            BrowsePathCollection nodesToTranslate = new BrowsePathCollection();
            foreach (string browsePath in browsePaths)
            {
                nodesToTranslate.Add
                    (new BrowsePath()
                     {
                         StartingNode = relativeTo,
                         RelativePath = ParseBrowsePath(browsePath)
                     });
            }

            //Translate them
            BrowsePathResultCollection results = TranslateBrowsePaths(nodesToTranslate);

            //Take the first target of each node, or null if it failed.
            ExpandedNodeIdCollection nodeids = new ExpandedNodeIdCollection();
            foreach (BrowsePathResult result in results)
            {
                // A status code that is good but has no targets also counts as a failure. When
                // several targets match, only the first is kept.
                if (StatusCode.IsGood(result.StatusCode) && result.Targets.Count > 0)
                {
                    nodeids.Add(result.Targets[0].TargetId);
                }
                else
                {
                    nodeids.Add(null);
                }
            }

            return nodeids;
        }

        /// <summary>
        /// Matches only a whole leading segment. "//Server/Status" becomes "/Status" and "//Server"
        /// becomes an empty string, while "//ServerX" does not match. The leading slash of the rest
        /// is kept.
        /// </summary>
        static bool RemoveIfStartsWith(ref string browsePath, string compareWith)
        {
            if (browsePath == compareWith || browsePath.StartsWith(compareWith + "/"))
            {
                browsePath = browsePath.Remove(0, compareWith.Length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The prefixes are tried in a fixed order, and the first match strips its prefix and picks
        /// its folder. Example: "//Types/ObjectTypes" gives TypesFolder with the path
        /// "/ObjectTypes". Paths with no known prefix start from ObjectsFolder and are left
        /// unchanged.
        /// </summary>
        public void RootNodeForBrowsePath(ref string browsePath, out NodeId rootNode)
        {
            if (RemoveIfStartsWith(ref browsePath, "//Server"))
            {
                rootNode = ServerFolder; return;
            }
            if (RemoveIfStartsWith(ref browsePath, "//Views"))
            {
                rootNode = ViewsFolder; return;
            }
            if (RemoveIfStartsWith(ref browsePath, "//Types"))
            {
                rootNode = TypesFolder; return;
            }
            if (RemoveIfStartsWith(ref browsePath, "//Objects"))
            {
                rootNode = ObjectsFolder; return;
            }

            rootNode = ObjectsFolder;
        }

        public NodeId ExpandedNodeIdToNodeId(ExpandedNodeId expandedNodeId)
        {
            // Uses the session's namespace table to map the namespace URI to an index, so it needs
            // a connected session.
            return ExpandedNodeId.ToNodeId(expandedNodeId, _session.NamespaceUris);
        }

        public ExpandedNodeId NodeIdToExpandedNodeId(NodeId nodeId)
        {
            return NodeId.ToExpandedNodeId(nodeId, _session.NamespaceUris);
        }
        
        /// <summary>
        /// Uses the session's type tree, so reference type names in the path resolve against what
        /// this server knows.
        /// </summary>
        public RelativePath ParseBrowsePath(string browsePath)
        {
            return RelativePath.Parse(browsePath, _session.TypeTree);
        }

        /// <summary>
        /// Reuses one Browser for each session and resets it to hierarchical references on every
        /// call before browsing the given node.
        /// </summary>
        public void Browse(NodeId nodeId, out ReferenceDescriptionCollection browseResults)
        {
            if (_browser == null)
            {
                _browser = new Browser(_session);
            }

            _browser.ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences;
            browseResults = _browser.Browse(nodeId);
        }

        public ResponseHeader Read(ReadValueIdCollection nodesToRead, out DataValueCollection results)
        {
            DiagnosticInfoCollection diagnosticInfos;
            // Passes max age 0 and asks for both source and server timestamps. The diagnostics are
            // dropped.
            return _session.Read(
            null,
            0,
            TimestampsToReturn.Both,
            nodesToRead,
            out results,
            out diagnosticInfos);
        }

        /// <summary>
        /// Reads the value attribute of the nodes.
        /// </summary>
        public ResponseHeader ReadValues(NodeIdCollection nodesToRead, out DataValueCollection results)
        {
            DiagnosticInfoCollection diagnosticInfos;


            //convert nodes into something readable by the client
            ReadValueIdCollection nodesToReadCollection = new ReadValueIdCollection();
            // Each node becomes a request for its Value attribute, so results line up by index
            // with nodesToRead.
            foreach (var nodeToRead in nodesToRead)
            {
                ReadValueId nodeToReadValue = new ReadValueId
                {
                    NodeId = nodeToRead,
                    AttributeId = Attributes.Value
                };

                nodesToReadCollection.Add(nodeToReadValue);
            }

            //read nodes
            return _session.Read(
                            null,
                            0,
                            TimestampsToReturn.Both,
                            nodesToReadCollection,
                            out results,
                            out diagnosticInfos);
        }

        public ResponseHeader Write(WriteValueCollection valuesToWrite, out StatusCodeCollection results)
        {
            DiagnosticInfoCollection diagnosticInfos;
            // No request header is sent. Per-item status codes come back in results, in the same
            // order as valuesToWrite, and the diagnostics are dropped.
            return _session.Write(null,
                                valuesToWrite,
                                out results,
                                out diagnosticInfos);
        }

        public ResponseHeader WriteValues(NodeIdCollection nodesToWrite, DataValueCollection dataValues, out StatusCodeCollection results)
        {
            DiagnosticInfoCollection diagnosticInfos;
            WriteValueCollection valuesToWrite = new WriteValueCollection();
            // Pairs nodes and values by index. dataValues needs at least as many entries as
            // nodesToWrite, and any extra values are ignored.
            for (int i = 0; i < nodesToWrite.Count; i++)
            {
                WriteValue valueToWrite = new WriteValue()
                {
                    NodeId = nodesToWrite[i],
                    AttributeId = Attributes.Value,
                    Value = dataValues[i]
                };

                valuesToWrite.Add(valueToWrite);
            }

            //Write values
            return _session.Write(null,
                                  valuesToWrite,
                                  out results,
                                  out diagnosticInfos);

        }
        #endregion

        #region Subscriptions
        /// <summary>
        /// The new subscription starts from the session's default subscription settings. The
        /// interval is then set in milliseconds, so two seconds becomes 2000, and the keep-alive,
        /// lifetime and notification limits are fixed. The subscription is first registered on the
        /// session, then created on the server. If either step fails, it is removed from the
        /// session with errors ignored and the original exception is rethrown.
        /// </summary>
        public Subscription AddSubscription(TimeSpan publishingInterval, string subscriptionName = "Subscription")
        {
            Subscription subscription = null;
            try
            {
                //Create a subscription with publishing interval. (1s ~ 1000)
                subscription = new Subscription(_session.DefaultSubscription)
                {
                    DisplayName = subscriptionName,
                    PublishingEnabled = true,
                    PublishingInterval = (int)publishingInterval.TotalMilliseconds,
                    KeepAliveCount = 10,
                    LifetimeCount = 100,
                    MaxNotificationsPerPublish = 100
                };

                _session.AddSubscription(subscription);

                //Create the subscription on server side
                subscription.Create();
            }
            catch (Exception)
            {
                if (subscription != null)
                {
                    Util.IgnoreExceptions(() => _session.RemoveSubscription(subscription));
                }

                throw;
            }

            return subscription;
        }
        /// <summary>
        /// The interval is in milliseconds. Modify sends the change to the server, and any failure
        /// from it reaches the caller.
        /// </summary>
        public void ModifySubscription(Subscription subscription, int publishingInterval)
        {
            subscription.PublishingInterval = publishingInterval;
            subscription.Modify();
        }
        public void RemoveSubscription(Subscription subscription)
        {
            _session.RemoveSubscription(subscription);
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Certificates are rejected by default. Only a CertificateEvent subscriber can accept
        /// them, by setting e.Accept.
        /// </summary>
        void CertificateValidator_CertificateValidation(CertificateValidator validator, CertificateValidationEventArgs e)
        {
            if (CertificateEvent != null)
            {
                this.CertificateEvent(validator, e);
            }
            else
            {
                e.Accept = false;
            }
        }

        /// <summary>
        /// Only keep-alives reporting Running advance the counter, but every keep-alive overwrites
        /// ServerState, including failed ones.
        /// </summary>
        void Session_KeepAlive(Session session, KeepAliveEventArgs e)
        {
            if (e.CurrentState == ServerState.Running)
            {
                Interlocked.Increment(ref _keepAliveCounter);
            }
            this.ServerState = e.CurrentState;
        }

        /// <summary>
        /// Notifications without data are skipped. Each data-change value is matched to its
        /// monitored item by client handle. It is delivered only when the item's Handle holds an
        /// Action&lt;DataValue&gt;, and it is silently dropped for unknown handles or other handle
        /// types. The delegate runs on the thread that raised the notification.
        /// </summary>
        void Session_Notification(Session session, NotificationEventArgs e)
        {
            NotificationMessage notificationMessage = e.NotificationMessage;
            Subscription subscription = e.Subscription;
            if (notificationMessage.NotificationData.Count == 0)
            {
                return;
            }

            //Notify on DataChanges
            foreach (MonitoredItemNotification value in notificationMessage.GetDataChanges(false))
            {
                MonitoredItem monitoredItem = subscription.FindItemByClientHandle(value.ClientHandle);
                if (monitoredItem != null)
                {
                    Action<DataValue> handle = monitoredItem.Handle as Action<DataValue>;
                    if (handle != null)
                    {
                        handle(value.Value);
                    }
                }
            }
        }
        public event CertificateValidation CertificateEvent;
        public event Action SessionReconnected;
        #endregion


        /// <summary>
        /// Looks up the certificate in the configured store, with each value falling back to its
        /// default. The subject falls back to ApplicationName itself, not the default name. As a
        /// side effect it stores the found certificate in ClientCertificate, so later calls skip
        /// the lookup. It throws BadCertificateInvalid when nothing matches.
        /// </summary>
        private CertificateIdentifier FindClientCertificate()
        {
            CertificateIdentifier clientCertificate = new CertificateIdentifier
            {
                StoreType = CertificateStoreType ?? DefaultCertificateStoreType,
                StorePath = CertificateStorePath ?? DefaultCertificateStorePath,
                SubjectName = CertificateSubject ?? ApplicationName
            };

            ClientCertificate = clientCertificate.Find(false);

            if (ClientCertificate == null)
            {
                throw ServiceResultException.Create(
                    StatusCodes.BadCertificateInvalid,
                    "Could not find certificate: {0}",
                    clientCertificate.SubjectName);
            }
            
            return clientCertificate;
        }

        /// <summary>
        /// Builds a client configuration from the properties, using the default constants for any
        /// that are null. Trusted peer certificates use the same store as the client's own
        /// certificate. An explicitly set ClientCertificate takes priority over a store lookup.
        /// Validate throws if the result is not a usable client configuration.
        /// </summary>
        public ApplicationConfiguration CreateClientConfiguration()
        {
            ApplicationConfiguration configuration = new ApplicationConfiguration()
            {
                ApplicationName = ApplicationName ?? DefaultApplicationName,
                ApplicationType = ApplicationType.Client,

                ApplicationUri = ApplicationUri ?? DefaultApplicationUri,
                ProductUri = ProductUri ?? DefaultProductUri,

                SecurityConfiguration = new SecurityConfiguration()
                {
                    TrustedPeerCertificates =
                    {
                        StoreType = CertificateStoreType ?? DefaultCertificateStoreType,
                        StorePath = CertificateStorePath ?? DefaultCertificateStorePath
                    }
                }
            };

            // create the application certificate.
            if (ClientCertificate == null)
            {
                configuration.SecurityConfiguration.ApplicationCertificate = FindClientCertificate();
            }
            else
            {
                configuration.SecurityConfiguration.ApplicationCertificate = new CertificateIdentifier(ClientCertificate);
            }

            // Registers bindings for the opc.tcp and http URL schemes.
            configuration.TransportConfigurations.Add(new TransportConfiguration("opc.tcp", typeof(UaTcpBinding)));
            configuration.TransportConfigurations.Add(new TransportConfiguration("http", typeof(UaSoapXmlBinding)));

            configuration.TransportQuotas = new TransportQuotas()
            {
                OperationTimeout = 6 * 60 * 1000, // 6 mins
                MaxStringLength = 67108864,
            };

            configuration.ServerConfiguration = new ServerConfiguration();

            configuration.ClientConfiguration = new ClientConfiguration()
            {
                DefaultSessionTimeout = 6 * 60 * 1000 // 6 mins
            };

            configuration.Validate(ApplicationType.Client);

            return configuration;
        }

        public EndpointDescription CreateEndpointDescription()
        {
            // The URL, security policy, security mode and transport profile come straight from the
            // properties, so they must be set before Connect.
            EndpointDescription sed = new EndpointDescription()
            {
                EndpointUrl = Url,
                SecurityPolicyUri = SecurityPolicyUri,
                SecurityMode = MessageSecurity,
                TransportProfileUri = TransportProfileUri
            };

            if (ClientCertificate != null)
            {
                sed.ServerCertificate = ClientCertificate.RawData;
            }
            else
            {
                sed.ServerCertificate = FindClientCertificate().Certificate.RawData;
            }

            return sed;
        }

        /// <summary>
        /// Built on first use by AttributeIdToString and kept for the life of the instance.
        /// </summary>
        private Dictionary<uint, string> _attributeNames;

        #region General Helpers
        /// <summary>
        /// The table covers 22 attribute ids. Any other id throws KeyNotFoundException from the
        /// dictionary indexer.
        /// </summary>
        public string AttributeIdToString(uint attributeId)
        {
            if (_attributeNames == null)
            {
                _attributeNames = new Dictionary<uint, string>()
                {
                    {Attributes.AccessLevel, "AccessLevel"},
                    {Attributes.ArrayDimensions, "ArrayDimensions"},
                    {Attributes.BrowseName, "BrowseName"},
                    {Attributes.ContainsNoLoops, "ContainsNoLoops"},
                    {Attributes.DataType, "DataType"},
                    {Attributes.Description, "Description"},
                    {Attributes.DisplayName, "DisplayName"},
                    {Attributes.EventNotifier, "EventNotifier"},
                    {Attributes.Executable, "Executable"},
                    {Attributes.Historizing, "Historizing"},
                    {Attributes.InverseName, "InverseName"},
                    {Attributes.IsAbstract, "IsAbstract"},
                    {Attributes.MinimumSamplingInterval, "MinimumSamplingInterval"},
                    {Attributes.NodeClass, "NodeClass"},
                    {Attributes.NodeId, "NodeId"},
                    {Attributes.Symmetric, "Symmetric"},
                    {Attributes.UserAccessLevel, "UserAccessLevel"},
                    {Attributes.UserExecutable, "UserExecutable"},
                    {Attributes.UserWriteMask, "UserWriteMask"},
                    {Attributes.Value, "Value"},
                    {Attributes.ValueRank, "ValueRank"},
                    {Attributes.WriteMask, "WriteMask"}
                };
            }

            return _attributeNames[attributeId];
        }

        /// <summary>
        /// Formats a read result for display based on the attribute that was read. A null result or
        /// value gives the null placeholder. For flag attributes, one name is appended for each set
        /// bit, with "None" given as the default. Enum and NodeId attributes get one value through
        /// Set. A value of an unexpected type gives a message naming the received type.
        /// </summary>
        public string AttributeValueToString(ReadValueId nodeRead, DataValue result)
        {
            if (result == null || result.Value == null)
            {
                return Strings.TxtNullValue;
            }

            ListStringBuilder s = new ListStringBuilder();
            switch (nodeRead.AttributeId)
            {
                // Access Byte [non exhaustive flagset]
                case Attributes.AccessLevel:
                case Attributes.UserAccessLevel:
                    if (result.Value is byte)
                    {
                        // Example: a byte with CurrentRead and CurrentWrite set appends "Readable"
                        // and then "Writeable".
                        if (((byte)result.Value & AccessLevels.CurrentRead) == AccessLevels.CurrentRead) s.Append("Readable");
                        if (((byte)result.Value & AccessLevels.CurrentWrite) == AccessLevels.CurrentWrite) s.Append("Writeable");
                        if (((byte)result.Value & AccessLevels.HistoryRead) == AccessLevels.HistoryRead) s.Append("HistoryReadable");
                        if (((byte)result.Value & AccessLevels.HistoryWrite) == AccessLevels.HistoryWrite) s.Append("HistoryWriteable");
                        s.Default = "None";
                    }
                    else s.Set("Invalid Datatype: Expected Byte, Received " + result.Value.GetType());
                    break;
                // Write Mask UInt32 [flagset]
                case Attributes.WriteMask:
                case Attributes.UserWriteMask:
                    if (result.Value is UInt32)
                    {
                        if (((uint)result.Value & WriteMasks.AccessLevel) == WriteMasks.AccessLevel) s.Append("AccessLevel");
                        if (((uint)result.Value & WriteMasks.BrowseName) == WriteMasks.BrowseName) s.Append("BrowseName");
                        if (((uint)result.Value & WriteMasks.ContainsNoLoops) == WriteMasks.ContainsNoLoops) s.Append("ContainsNoLoops");
                        if (((uint)result.Value & WriteMasks.DataType) == WriteMasks.DataType) s.Append("DataType");
                        if (((uint)result.Value & WriteMasks.Description) == WriteMasks.Description) s.Append("Description");
                        if (((uint)result.Value & WriteMasks.DisplayName) == WriteMasks.DisplayName) s.Append("DisplayName");
                        if (((uint)result.Value & WriteMasks.EventNotifier) == WriteMasks.EventNotifier) s.Append("EventNotifier");
                        if (((uint)result.Value & WriteMasks.Executable) == WriteMasks.Executable) s.Append("Executable");
                        if (((uint)result.Value & WriteMasks.Historizing) == WriteMasks.Historizing) s.Append("Historizing");
                        if (((uint)result.Value & WriteMasks.InverseName) == WriteMasks.InverseName) s.Append("InverseName");
                        if (((uint)result.Value & WriteMasks.IsAbstract) == WriteMasks.IsAbstract) s.Append("IsAbstract");
                        if (((uint)result.Value & WriteMasks.MinimumSamplingInterval) == WriteMasks.MinimumSamplingInterval) s.Append("MinimumSamplingInterval");
                        if (((uint)result.Value & WriteMasks.Symmetric) == WriteMasks.Symmetric) s.Append("Symmetric");
                        if (((uint)result.Value & WriteMasks.UserAccessLevel) == WriteMasks.UserAccessLevel) s.Append("UserAccessLevel");
                        if (((uint)result.Value & WriteMasks.UserExecutable) == WriteMasks.UserExecutable) s.Append("UserExecutable");
                        if (((uint)result.Value & WriteMasks.UserWriteMask) == WriteMasks.UserWriteMask) s.Append("UserWriteMask");
                        if (((uint)result.Value & WriteMasks.ValueRank) == WriteMasks.ValueRank) s.Append("ValueRank");
                        if (((uint)result.Value & WriteMasks.WriteMask) == WriteMasks.WriteMask) s.Append("WriteMask");
                        s.Default = "None";
                    }
                    else s.Set("Invalid Datatype: Expected Uint32, Received " + result.Value.GetType());
                    break;
                // NodeClass Int32 [enum]
                case Attributes.NodeClass:
                    if (result.Value is Int32)
                    {
                        switch ((Int32)result.Value)
                        {
                            case (int)NodeClass.DataType: s.Set("DataType"); break;
                            case (int)NodeClass.Method: s.Set("Method"); break;
                            case (int)NodeClass.Object: s.Set("Object"); break;
                            case (int)NodeClass.ObjectType: s.Set("ObjectType"); break;
                            case (int)NodeClass.ReferenceType: s.Set("ReferenceType"); break;
                            case (int)NodeClass.Unspecified: s.Set("Unspecified"); break;
                            case (int)NodeClass.Variable: s.Set("Variable"); break;
                            case (int)NodeClass.VariableType: s.Set("VariableType"); break;
                            case (int)NodeClass.View: s.Set("View"); break;
                            default: s.Set("Invalid NodeClass");break;
                        }
                    }
                    else s.Set("Invalid Datatype: Expected Int32, Received " + result.Value.GetType());
                    break;
                // EventNotifier Byte [non exhaustive flagset]
                case Attributes.EventNotifier:
                    if (result.Value is byte)
                    {
                        if (((byte)result.Value & EventNotifiers.HistoryRead) == EventNotifiers.HistoryRead) s.Append("HistoryRead");
                        if (((byte)result.Value & EventNotifiers.HistoryWrite) == EventNotifiers.HistoryWrite) s.Append("HistoryWrite");
                        if (((byte)result.Value & EventNotifiers.SubscribeToEvents) == EventNotifiers.SubscribeToEvents) s.Append("SubscribeToEvents");
                        s.Default = "None";
                    }
                    else s.Set("Invalid Datatype: Expected Byte, Received " + result.Value.GetType());
                    break;
                //DataType  Variant [NodeId]
                case Attributes.DataType:
                    // The type node is looked up in the session's node cache. If it is found, its
                    // string form is used, otherwise the raw NodeId string.
                    NodeId typeId = result.Value as NodeId;
                    if (typeId != null)
                    {
                        INode typeNode = _session.NodeCache.Find(typeId);
                        s.Set(typeNode != null ? typeNode.ToString() : typeId.ToString());
                    }
                    else s.Set("Invalid Datatype: Expected NodeId, Received " + result.Value.GetType());
                    break;

                default:
                    // Any other attribute uses the value's own ToString.
                    s.Set(result.Value.ToString());
                    break;
            }

            return s.ToString();
        }
        #endregion
    }

    /// <summary>
    /// Stateless. Each call opens a discovery client for the given URL and disposes it when the
    /// call ends.
    /// </summary>
    public class Discovery
    {

        public Discovery()
        {

        }

        public void FindServers(Uri discoveryUrl, ref ApplicationDescriptionCollection servers)
        {
            using (DiscoveryClient client =
                DiscoveryClient.Create(discoveryUrl))
            {
                // The returned collection replaces whatever the caller passed in. Exceptions from
                // the discovery client reach the caller after disposal.
                servers = client.FindServers(null);
            }
        }

        public void GetEndpoints(Uri discoveryUrl, ref EndpointDescriptionCollection endpoints)
        {
            using (DiscoveryClient client =
                DiscoveryClient.Create(discoveryUrl))
            {
                // As with FindServers, the ref argument is overwritten with the endpoints the
                // server returns.
                endpoints = client.GetEndpoints(null);
            }
        }
    }
}
