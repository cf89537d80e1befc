using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Opc.Ua;

using CYVIVEX.Interface.Module.OPCUA.Client;
using CYVIVEX.Interface.Module.OPCUA.Configuration;
using CYVIVEX.Interface.Module.OPCUA.Helpers;

namespace CYVIVEX.Interface.Module.OPCUA
{
    public sealed class OpcUaServerConnection : IDisposable
    {
        /// <summary>
        /// Gets the internal connection to the server
        /// </summary>
        /// <remarks>
        /// Gets <c>null</c> if no connection exists.
        /// </remarks>
        internal ServerConnection Server { get; private set; }

        bool _disposed;

        /// <summary>
        /// Gets or sets the configuration data.
        /// </summary>
        /// <remarks>
        /// All connection settings are taken from the configuration
        /// data.
        /// </remarks>
        public List<IOpcUaConfigurationEntry> ConfigurationData { get; set; }

        /// <summary>
        /// Gets or sets the name of the OPC UA session (optional).
        /// </summary>
        public string SessionName { get; set; }

        /// <summary>
        /// Gets or sets the URL of the OPC server endpoint to connect to.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the name of the local client application (optional).
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// Gets or sets the application URI (optional).
        /// </summary>
        public string ApplicationUri { get; set; }

        /// <summary>
        /// Gets or sets the product URI (optional).
        /// </summary>
        public string ProductUri { get; set; }

        /// <summary>
        /// Gets or sets the local application certificate (optional).
        /// </summary>
        /// <remarks>
        /// If this property is not set the interface will try to obtain
        /// an existing application certificate with the other certificate
        /// related properties. If a certificate with the given properties
        /// does not exist, a new self-signed certificate is be generated.
        /// </remarks>
        public X509Certificate2 ClientCertificate { get; set; }

        /// <summary>
        /// Gets or sets the certificate store type (optional).
        /// </summary>
        /// <remarks>
        /// This property is used if the ClientCertificate property is not set. See
        /// the <see cref="ClientCertificate"/> property for more information.
        /// </remarks>
        public string CertificateStoreType { get; set; }

        /// <summary>
        /// Gets or sets the certificate store path (optional).
        /// </summary>
        /// <remarks>
        /// This property is used if the ClientCertificate property is not set. See
        /// the <see cref="ClientCertificate"/> property for more information.
        /// </remarks>
        public string CertificateStorePath { get; set; }

        /// <summary>
        /// Gets or sets the certificate subject (optional).
        /// </summary>
        /// <remarks>
        /// This property is used if the ClientCertificate property is not set. See
        /// the <see cref="ClientCertificate"/> property for more information.
        /// </remarks>
        public string CertificateSubject { get; set; }

        /// <summary>
        /// Gets or sets the security policy URI (optional).
        /// </summary>
        public string SecurityPolicyUri { get; set; }

        /// <summary>
        /// Gets or sets the message security mode (optional).
        /// </summary>
        public MessageSecurityMode MessageSecurity { get; set; }

        /// <summary>
        /// Gets or sets the transport profile URI (optional).
        /// </summary>
        public string TransportProfileUri { get; set; }

        /// <summary>
        /// Gets or sets the user identity (optional).
        /// </summary>
        public UserIdentity UserIdentity { get; set; }

        /// <summary>
        /// Gets or sets the OPC UA operation timeout.
        /// </summary>
        public TimeSpan OperationTimeout { get; set; }

        /// <summary>
        /// Gets or sets a bool value indicating whether the implementation
        /// will try to use binary encoding with the server.
        /// </summary>
        public bool UseBinaryEncoding { get; set; }

        /// <summary>
        /// Gets the collection of registered variables
        /// </summary>
        public OpcUaVariableCollection Items { get; private set; }

        /// <summary>
        /// Gets a collection of active subscriptions
        /// </summary>
        public IEnumerable<OpcUaSubscription> Subscriptions
        {
            get
            {
                return _subscriptions;
            }
        }

        /// <summary>
        /// A HashSet prevents the same subscription from being tracked twice.
        /// </summary>
        readonly HashSet<OpcUaSubscription> _subscriptions = new HashSet<OpcUaSubscription>();

        /// <summary>
        /// serialize access to all local variables and the client connection
        /// </summary>
        readonly object _lock = new object();

        Thread _watchdogThread;
        bool _stopWatchdogThread;

        /// <summary>
        /// Initializes a new instance of the <see cref="CYVIVEX.Interface.Module.OPCUA.OpcUaServerConnection"/> class.
        /// </summary>
        public OpcUaServerConnection() : this(new List<IOpcUaConfigurationEntry>()) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CYVIVEX.Interface.Module.OPCUA.OpcUaServerConnection"/> class.
        /// </summary>
        /// <param name="configuration">configuration data.</param>
        /// <remarks>
        /// Properties set at runtime will overwrite the values
        /// given by the configuration data.
        /// </remarks>
        public OpcUaServerConnection(IEnumerable<IOpcUaConfigurationEntry> configuration)
        {
            Items = new OpcUaVariableCollection();
            // Handlers are attached before ApplyConfiguration adds the configured variables. At
            // that point Server is still null, so those additions only fill the collection, and
            // Startup resolves them later.
            Items.CollectionChanged += Items_CollectionChanged;
            Items.QueryVariable = Items_QueryVariable;
            // The configuration is copied into a new list, so later changes to the caller's
            // sequence do not change ConfigurationData.
            ConfigurationData = new List<IOpcUaConfigurationEntry>(configuration);
            ApplyConfiguration(ConfigurationData);
        }

        OpcUaVariable Items_QueryVariable(string browseName)
        {
            return new OpcUaVariable(browseName);
        }

        void Items_CollectionChanged(Internal.VariableChangeKind action, OpcUaVariable variable)
        {
            // Changes made while disconnected only alter the collection. Added variables are
            // resolved on the next Startup.
            if (Server != null && Server.Connected)
            {
                switch (action)
                {
                    case Internal.VariableChangeKind.Add:
                        lock (_lock)
                        {
                            // A new variable is initialized and read under the lock, so the
                            // watchdog cannot reconnect between the two steps.
                            variable.Initialize(Server);

                            ReadVariable(variable);
                        }
                        break;

                    case Internal.VariableChangeKind.Remove:
                        // A removed variable is taken out of every subscription that holds it,
                        // since one variable can sit in several subscriptions.
                        foreach (OpcUaSubscription subscription in _subscriptions)
                        {
                            if (subscription.Items.Contains(variable))
                                subscription.Items.Remove(variable);
                        }
                        break;

                    case Internal.VariableChangeKind.Reset:
                        foreach (OpcUaSubscription subscription in _subscriptions)
                        {
                            subscription.Items.Clear();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// releases all resources used by this instance
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                // Shutdown refuses to run once the object is disposed, so it runs first.
                if (Server != null)
                {
                    Util.IgnoreExceptions(Shutdown);
                }
                _disposed = true;
                if (_watchdogThread != null)
                {
                    _watchdogThread.Abort();
                    _watchdogThread.Join();
                    _watchdogThread = null;
                }
            }
        }

        /// <summary>
        /// Connect to an OPC UA server and read configured variables.
        /// </summary>
        /// <exception cref="ObjectDisposedException">The object is already disposed.</exception>
        /// <exception cref="InvalidOperationException">The object is already connected.</exception>
        /// <exception cref="OpcUaOperationFailedException">The connect operation failed.</exception>
        public void Startup()
        {
            this.Connect(false);
        }

        /// <summary>
        /// Connect to an OPC UA server.
        /// </summary>
        public void Connect()
        {
            this.Connect(true);
        }

        void Connect(bool connectOnly)
        {
            if (_disposed)
                throw new ObjectDisposedException("OpcUaServerConnection");
            if (Server != null)
                throw new InvalidOperationException("Server connection already exists");

            try
            {
                lock (_lock)
                {
                    Server = new ServerConnection
                    {
                        Url = Url,
                        ApplicationName = ApplicationName,
                        ApplicationUri = ApplicationUri,
                        ProductUri = ProductUri,
                        ClientCertificate = ClientCertificate,
                        CertificateStoreType = CertificateStoreType,
                        CertificateStorePath = CertificateStorePath,
                        CertificateSubject = CertificateSubject,
                        SessionName = SessionName,
                        UseBinaryEncoding = UseBinaryEncoding,
                        OperationTimeout = OperationTimeout,
                        SecurityPolicyUri = SecurityPolicyUri,
                        MessageSecurity = MessageSecurity,
                        TransportProfileUri = TransportProfileUri,
                        UserIdentity = UserIdentity
                    };

                    Server.SessionReconnected += ServerConnection_SessionReconnected;

                    Server.Connect();

                    try
                    {
                        // Connect() passes true and only opens the session. Startup also resolves
                        // the registered variables and creates the configured subscriptions.
                        if (!connectOnly)
                        {
                            UpdateRegisteredVariables(Items);

                            if (ConfigurationData != null)
                            {
                                SubscribeConfiguredVariables();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // When the session is open but resolving or subscribing fails, it is
                        // closed again before rethrowing. The outer catch then clears Server so
                        // that Connect can be called again.
                        Server.Disconnect();
                        throw;
                    }

                    // The watchdog starts only after the connection and all setup steps succeeded,
                    // so a failed Connect leaves no thread running.
                    _watchdogThread = new Thread(WatchdogThread)
                    {
                        Name = "OPC UA Watchdog Thread",
                        Priority = ThreadPriority.BelowNormal,
                        IsBackground = true
                    };
                    // The flag is cleared before Start, because an earlier Shutdown left it set to
                    // true.
                    _stopWatchdogThread = false;
                    _watchdogThread.Start();
                }
            }
            catch (ServiceResultException e)
            {
                Server = null;
                // Stack exceptions are wrapped in the module's own exception type, with the
                // stack's exception as the inner exception.
                throw new OpcUaOperationFailedException("Could not connect to the server: " + e.Message, e);
            }
            catch (Exception)
            {
                Server = null;
                throw;
            }
        }

        void ServerConnection_SessionReconnected()
        {
            List<OpcUaSubscription> failedSubscriptions = new List<OpcUaSubscription>();

            // Failed subscriptions are collected and removed only after the loop. Removing them
            // here would change _subscriptions while it is being enumerated.
            foreach (var v in _subscriptions)
            {
                try
                {
                    v.UpdateAfterReconnection();
                }
                catch (Exception)
                { failedSubscriptions.Add(v); }
            }

            if (failedSubscriptions.Count > 0)
            {
                foreach (var t in failedSubscriptions)
                {
                    // A failure while removing one subscription must not stop the removal of the
                    // rest.
                    Util.IgnoreExceptions(t.Remove);
                }
            }
        }

        void WatchdogThread()
        {
            double elapsed = 0.0;
            while (!_stopWatchdogThread)
            {
                // The watchdog wakes every 100 ms so that Shutdown's stop flag is seen within
                // about a tenth of a second, while the keep-alive check itself only runs once per
                // 5 second window.
                Thread.Sleep(100);
                elapsed += .1;
                // About 50 ticks of 0.1 make one window. Each window asks whether any keep-alive
                // arrived since the counter was last cleared.
                if (elapsed >= 5.0)
                {
                    lock (_lock)
                    {
                        if (Server != null)
                        {
                            // Zero means no keep-alive was counted during the whole window, so the
                            // session is treated as lost and a reconnect is tried while holding
                            // the same lock that reads and writes use.
                            if (Server.KeepAliveCounter == 0)
                            {
                                try
                                {
                                    Server.Reconnect();
                                }
                                catch (Exception)
                                {
                                    // race conditions can cause exceptions
                                }
                            }

                            // The counter is cleared after every window, whether or not a
                            // reconnect happened, so each window judges only its own keep-alives.
                            Server.KeepAliveCounter = 0;
                        }
                    }

                    elapsed = 0.0;
                }
            }
        }

        /// <summary>
        /// disconnect from the OPC UA server
        /// </summary>
        /// <exception cref="ObjectDisposedException">The object is already disposed.</exception>
        /// <exception cref="InvalidOperationException">The object is already disconnected.</exception>
        /// <exception cref="OpcUaOperationFailedException">The disconnect operation failed.</exception>
        public void Shutdown()
        {
            if (_disposed)
                throw new ObjectDisposedException("OpcUaServerConnection");

            // The watchdog is stopped before taking _lock because the watchdog itself takes _lock.
            // Joining it while holding the lock could leave it waiting on the lock, and the join
            // would run out.
            if (_watchdogThread != null)
            {
                _stopWatchdogThread = true;
                // This gives the watchdog up to 10 seconds to see the flag and leave its loop.
                // Only after that is the thread aborted.
                if (!_watchdogThread.Join(TimeSpan.FromSeconds(10.0)))
                {
                    _watchdogThread.Abort();
                    _watchdogThread.Join();
                }
                _watchdogThread = null;
            }

            lock (_lock)
            {
                if (Server == null)
                    throw new InvalidOperationException("Not connected to any server");

                // The loop ends only if each Remove takes the subscription out of _subscriptions,
                // through RemoveSubscription. Which subscription First picks is arbitrary, since
                // the set has no order.
                while (_subscriptions.Count > 0)
                {
                    _subscriptions.First().Remove();
                }

                try
                {
                    Server.Disconnect();
                }
                catch (ServiceResultException e)
                {
                    throw new OpcUaOperationFailedException("Could not disconnect from the server: " + e.Message, e);
                }
                Server = null;
            }
        }

        void ApplyConfiguration(IEnumerable<IOpcUaConfigurationEntry> config)
        {
            // The configuration is materialized once, because it is enumerated many times below.
            config = config.ToList();

            // read configuration
            Url = config.GetConfigValue<OpcUaSessionUrl, string>(null);
            SessionName = config.GetConfigValue<OpcUaSessionName, string>("DefaultSession");
            OperationTimeout = config.GetConfigValue<OpcUaOperationTimeout, TimeSpan>(TimeSpan.FromSeconds(60));
            UseBinaryEncoding = config.GetConfigValue<OpcUaUseBinaryEncoding, bool>(true);
            ClientCertificate = config.GetConfigValue<OpcUaClientCertificate, X509Certificate2>(null);
            CertificateStoreType = config.GetConfigValue<OpcUaCertificateStoreType, string>("Windows");
            CertificateStorePath = config.GetConfigValue<OpcUaCertificateStorePath, string>(@"LocalMachine\My");
            ApplicationName = config.GetConfigValue<OpcUaApplicationName, string>("CYVIVEX OPCUA Interface");
            ApplicationUri = config.GetConfigValue<OpcUaApplicationUri, string>("http://localhost/Fentalin/CYVIVEX/OPCUA");
            ProductUri = config.GetConfigValue<OpcUaProductUri, string>("http://fentalin.com/CYVIVEX/OPCUA1");
            CertificateSubject = config.GetConfigValue<OpcUaCertificateSubject, string>(null);
            SecurityPolicyUri = config.FindConfigEntry<OpcUaSecurityPolicy>().Translate();
            MessageSecurity = config.FindConfigEntry<OpcUaMessageSecurity>().Translate();
            TransportProfileUri = config.FindConfigEntry<OpcUaTransportProfile>().Translate();

            // determine user identity (if any)
            var userIdent = config.FindConfigEntry<IOpcUaUserIdentity>();
            // A missing or anonymous identity entry gives an anonymous UserIdentity. Any other
            // identity type leaves UserIdentity unchanged.
            if (userIdent == null || userIdent is OpcUaAnonymousIdentity)
                UserIdentity = new UserIdentity();
            else if (userIdent is OpcUaPasswordIdentity)
            {
                var id = (OpcUaPasswordIdentity)userIdent;
                UserIdentity = new UserIdentity(id.Username, id.Password);
            }
            else if (userIdent is OpcUaCertificateIdentity)
            {
                var id = (OpcUaCertificateIdentity)userIdent;
                UserIdentity = new UserIdentity(id.Certificate);
            }

            // read variable information
            foreach (var variableConfig in config.EnumConfigEntries<OpcUaVariableConfiguration>())
            {
                Items.Add(ConfigureVariable(variableConfig));
            }
        }

        OpcUaVariable ConfigureVariable(OpcUaVariableConfiguration variableInfo)
        {
            Type type;
            // A configured type that does not derive from OpcUaVariable falls back to
            // OpcUaVariable. The chosen type needs a public constructor that takes the browse path
            // or the node id as its single argument.
            if (variableInfo.Type == typeof(OpcUaVariable) ||
                variableInfo.Type.IsSubclassOf(typeof(OpcUaVariable)))
            {
                type = variableInfo.Type;
            }
            else
            {
                type = typeof(OpcUaVariable);
            }

            OpcUaVariable variable = null;

            // for variables with browse name: initialize node in namespace
            if (!string.IsNullOrEmpty(variableInfo.BrowsePath))
            {
                variable = (OpcUaVariable)Activator.CreateInstance(type, new object[]
                {
                    variableInfo.BrowsePath
                });

                // optimization: if I already know the node id, skip browsing
                if (variableInfo.NodeID != null)
                {
                    variable.NodeId = variableInfo.NodeID;
                }
            }

            // for variables without browse name: use node ID
            else
            {
                variable = (OpcUaVariable)Activator.CreateInstance(type, new object[]
                {
                    variableInfo.NodeID
                });
            }
            // IndexRange is only overwritten when configured, so the constructor's default is kept
            // otherwise.
            if (variableInfo.IndexRange != null)
            {
                variable.IndexRange = variableInfo.IndexRange;
            }

            return variable;
        }

        /// <summary>
        /// register an OPC UA variable
        /// </summary>
        /// <param name="variable">variable instance</param>
        public void RegisterVariable(OpcUaVariable variable, TimeSpan? updateIntervall = null)
        {
            // Only variables that are not yet valid are resolved. Any variable is subscribed when
            // an interval is given.
            if (!variable.Valid)
            {
                UpdateRegisteredVariables(new[] { variable });
            }
            if (updateIntervall.HasValue)
            {
                SubscribeVariable(variable, updateIntervall.Value);
            }
        }

        void UpdateRegisteredVariables(ICollection<OpcUaVariable> items)
        {
            OpcUaVariableCollection easyItems = new OpcUaVariableCollection();
            BrowsePathCollection browsePaths = new BrowsePathCollection();
            foreach (var v in items)
            {
                if (!string.IsNullOrEmpty(v.BrowseName))
                {
                    // get the index of the browse path root node
                    // updates the browse path to contain only the relative path
                    String browsePath = v.BrowseName;
                    NodeId browsePathRoot;
                    // browsePath is passed by ref. On return it holds only the part relative to
                    // browsePathRoot.
                    Server.RootNodeForBrowsePath(ref browsePath, out browsePathRoot);

                    browsePaths.Add(new BrowsePath
                    {
                        Handle = v,
                        StartingNode = browsePathRoot,
                        RelativePath = Server.ParseBrowsePath(browsePath)
                    });
                }
                else
                {
                    // Variables without a browse name are expected to carry a NodeId already, so
                    // they are only initialized.
                    easyItems.Add(v);
                }
            }

            BrowsePathResultCollection navigationInfos;
            try
            {
                if (browsePaths.Count > 0)
                {
                    navigationInfos = Server.TranslateBrowsePaths(browsePaths);
                }
                else
                {
                    navigationInfos = new BrowsePathResultCollection();
                }
            }
            catch (ServiceResultException e)
            {
                throw new OpcUaOperationFailedException("Could not translate browse path(s): " + e.Message, e);
            }

            // Results come back in the same order as browsePaths, and each path's Handle carries
            // its variable back.
            for (int i = 0; i < navigationInfos.Count; ++i)
            {
                var variable = (OpcUaVariable)browsePaths[i].Handle;
                if (StatusCode.IsGood(navigationInfos[i].StatusCode))
                {
                    var nav = navigationInfos[i];
                    if (nav.Targets.Count > 0)
                    {
                        // Only the first target is used when a browse path resolves to several
                        // nodes.
                        variable.NodeId = nav.Targets[0].TargetId;
                        variable.Initialize(Server);
                        continue;
                    }
                }

                // A failed status or a path with no targets clears the NodeId, which leaves the
                // variable unresolved instead of keeping an old node.
                variable.NodeId = null;
            }
            for (int i = 0; i < easyItems.Count; ++i)
            {
                easyItems[i].Initialize(Server);
            }

            // Every valid entry of Items is read here, not only the variables passed in, so a
            // single RegisterVariable call refreshes the whole collection.
            ReadVariables(Items.Where(item => item.Valid));
        }

        void SubscribeConfiguredVariables()
        {
            foreach (var variableConfig in ConfigurationData.EnumConfigEntries<OpcUaVariableConfiguration>())
            {
                // Each entry is looked up by the key of the variable it configures; entries whose
                // variable is no longer in Items throw KeyNotFoundException and are skipped
                // without an error.
                if (!variableConfig.Subscribe) continue;

                try
                {
                    var variable = Items[ConfigureVariable(variableConfig).Key];
                    SubscribeVariable(variable, variableConfig.PublishingInterval);
                }
                catch (KeyNotFoundException)
                { }
            }
        }

        void SubscribeVariable(OpcUaVariable variable, TimeSpan publishingInterval)
        {
            if (variable != null)
            {
                try
                {
                    // Variables with exactly the same interval share one subscription. Intervals
                    // that differ by any amount get separate subscriptions.
                    OpcUaSubscription subscription = GetSubscriptionForInterval(publishingInterval);
                    if (subscription == null)
                    {
                        subscription = AddSubscription(publishingInterval);
                    }

                    subscription.Items.Add(variable);
                }
                catch (KeyNotFoundException)
                { }
            }
        }

        /// <summary>
        /// browses the OPC UA server tree
        /// </summary>
        /// <param name="parent">parent tree node</param>
        /// <returns>the children of the given tree node</returns>
        /// <exception cref="ObjectDisposedException">The object is disposed.</exception>
        /// <exception cref="OpcUaOperationFailedException">The browse operation failed.</exception>
        public List<OpcUaNode> Browse(OpcUaNode parent)
        {
            if (_disposed)
                throw new ObjectDisposedException("OpcUaServerConnection");

            ReferenceDescriptionCollection nodes;
            try
            {
                lock (_lock)
                {
                    // A null parent browses from the root folder.
                    if (parent != null)
                        Server.Browse(Server.ExpandedNodeIdToNodeId(parent.NodeId), out nodes);
                    else
                        Server.Browse(ServerConnection.RootFolder, out nodes);
                }
            }
            catch (ServiceResultException e)
            {
                throw new OpcUaOperationFailedException("The browse operation failed: " + e.Message, e);
            }

            return nodes
                .Select(n => new OpcUaNode
                {
                    BrowseName = n.BrowseName.Name,
                    DisplayName = n.DisplayName.Text,
                    NodeId = n.NodeId
                }).ToList();
        }

        /// <summary>
        /// reads the value of a OPC UA variable
        /// </summary>
        /// <param name="variable">variable instance</param>
        /// <exception cref="ObjectDisposedException">The object is disposed.</exception>
        /// <exception cref="OpcUaOperationFailedException">The read operation failed.</exception>
        public void ReadVariable(OpcUaVariable variable)
        {
            if (_disposed)
                throw new ObjectDisposedException("OpcUaServerConnection");

            if (!variable.Valid)
                throw new OpcUaInvalidItemException();

            lock (_lock)
            {
                ReadValueIdCollection readIds = new ReadValueIdCollection();
                variable.RegisterReadValueIds(readIds, Server);

                DataValueCollection values;
                try
                {
                    Server.Read(readIds, out values);
                }
                catch (ServiceResultException e)
                {
                    throw new OpcUaOperationFailedException("The read operation failed: " + e.Message, e);
                }

                // The server must answer one value per requested id. Without this check the loop
                // below would pair values with the wrong ids or run past the end.
                if (values.Count != readIds.Count)
                {
                    throw new OpcUaUnexpectedErrorException("Inconsistent server reply to read operation");
                }
                for (int i = 0; i < values.Count; ++i)
                {
                    variable.StoreReadValue(readIds[i], values[i]);
                }
            }
        }

        /// <summary>
        /// reads the values of OPC UA variables
        /// </summary>
        /// <param name="variables">variable collection</param>
        /// <exception cref="ObjectDisposedException">The object is disposed.</exception>
        /// <exception cref="OpcUaOperationFailedException">The read operation failed.</exception>
        public void ReadVariables(IEnumerable<OpcUaVariable> variables)
        {
            if (_disposed)
                throw new ObjectDisposedException("OpcUaServerConnection");

            lock (_lock)
            {
                List<OpcUaVariable> varList = new List<OpcUaVariable>();
                ReadValueIdCollection readIds = new ReadValueIdCollection();
                // Invalid variables are left out of the batch without an error. An empty result
                // still sends a read with no ids.
                foreach (OpcUaVariable variable in variables.Where(v => v.Valid))
                {
                    if (variable.NodeId == null)
                        throw new ArgumentException("Variable must have a valid NodeId");

                    ReadValueIdCollection variableReadIds = new ReadValueIdCollection();
                    variable.RegisterReadValueIds(variableReadIds, Server);
                    foreach (ReadValueId v in variableReadIds)
                    {
                        readIds.Add(v);
                        // The variable is added once for every id it registered, which keeps
                        // varList parallel to readIds.
                        varList.Add(variable);
                    }
                }

                DataValueCollection values;
                try
                {
                    Server.Read(readIds, out values);
                }
                catch (ServiceResultException e)
                {
                    throw new OpcUaOperationFailedException("The read operation failed: " + e.Message, e);
                }
                if (values.Count != readIds.Count)
                {
                    throw new OpcUaUnexpectedErrorException("Inconsistent server reply to read operation");
                }

                for (int i = 0; i < values.Count; ++i)
                {
                    // varList holds one entry per ReadValueId, not one per variable. A variable
                    // that registered three ids appears three times, so index i lines up the
                    // value, the id and its owner.
                    varList[i].StoreReadValue(readIds[i], values[i]);
                }
            }
        }

        /// <summary>
        /// writes the value of an OPC UA variable
        /// </summary>
        /// <param name="variable">variable instance</param>
        /// <exception cref="ObjectDisposedException">The object is disposed.</exception>
        /// <exception cref="OpcUaOperationFailedException">The write operation failed.</exception>
        public void WriteVariable(OpcUaVariable variable)
        {
            if (_disposed)
                throw new ObjectDisposedException("OpcUaServerConnection");

            if (!variable.Valid)
                throw new OpcUaInvalidItemException();

            lock (_lock)
            {
                WriteValueCollection values = new WriteValueCollection();
                variable.RegisterWriteValueIds(values, Server);

                StatusCodeCollection result;
                try
                {
                    Server.Write(values, out result);
                }
                catch (ServiceResultException e)
                {
                    throw new OpcUaOperationFailedException("The write operation failed: " + e.Message, e);
                }

                if (result.Count != values.Count)
                {
                    throw new OpcUaUnexpectedErrorException("Inconsistent server reply to write operation");
                }
                for (int i = 0; i < result.Count; ++i)
                {
                    variable.VerifyWriteResult(values[i], result[i]);
                }
            }
        }

        /// <summary>
        /// writes the values of OPC UA variables
        /// </summary>
        /// <param name="variables">variable collection</param>
        /// <exception cref="ObjectDisposedException">The object is disposed.</exception>
        /// <exception cref="OpcUaOperationFailedException">The write operation failed.</exception>
        public void WriteVariables(IEnumerable<OpcUaVariable> variables)
        {
            if (_disposed)
                throw new ObjectDisposedException("OpcUaServerConnection");

            lock (_lock)
            {
                List<OpcUaVariable> varList = new List<OpcUaVariable>();
                WriteValueCollection values = new WriteValueCollection();
                // Invalid variables are skipped silently in a batch, while WriteVariable throws
                // OpcUaInvalidItemException for a single invalid variable.
                foreach (OpcUaVariable variable in variables.Where(v => v.Valid))
                {
                    if (variable.NodeId == null)
                        throw new ArgumentException("Variable must have a valid NodeId");

                    WriteValueCollection variableValues = new WriteValueCollection();
                    variable.RegisterWriteValueIds(variableValues, Server);
                    foreach (WriteValue v in variableValues)
                    {
                        values.Add(v);
                        varList.Add(variable);
                    }
                }

                StatusCodeCollection result;
                try
                {
                    Server.Write(values, out result);
                }
                catch (ServiceResultException e)
                {
                    throw new OpcUaOperationFailedException("The write operation failed: " + e.Message, e);
                }
                if (result.Count != values.Count)
                {
                    throw new OpcUaUnexpectedErrorException("Inconsistent server reply to write operation");
                }

                for (int i = 0; i < result.Count; ++i)
                {
                    // The same parallel indexing applies as for reads. Each status code is checked
                    // by the variable that produced the matching WriteValue.
                    varList[i].VerifyWriteResult(values[i], result[i]);
                }
            }
        }

        /// <summary>
        /// add an OPC UA subscription
        /// </summary>
        /// <param name="publishingInterval">update interval</param>
        /// <returns>subscription object</returns>
        /// <exception cref="ObjectDisposedException">The object is disposed.</exception>
        /// <exception cref="OpcUaOperationFailedException">The add operation failed.</exception>
        public OpcUaSubscription AddSubscription(TimeSpan publishingInterval)
        {
            if (_disposed)
                throw new ObjectDisposedException("OpcUaServerConnection");

            OpcUaSubscription sub;
            lock (_lock)
            {
                try
                {
                    // The subscription is added to the set only after its constructor returned
                    // without an exception.
                    sub = new OpcUaSubscription(this, publishingInterval);
                    _subscriptions.Add(sub);
                }
                catch (ServiceResultException e)
                {
                    throw new OpcUaOperationFailedException("Could not create subscription: " + e.Message, e);
                }
            }
            return sub;
        }

        OpcUaSubscription GetSubscriptionForInterval(TimeSpan publishingInterval)
        {
            return _subscriptions.FirstOrDefault(subscription => subscription.PublishingInterval == publishingInterval);
        }

        internal void RemoveSubscription(OpcUaSubscription subscription)
        {
            _subscriptions.Remove(subscription);
        }
    }
}
