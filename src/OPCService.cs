using System;
using System.Collections.Generic;
using Opc.Ua;
using CYVIVEX.Interface.LiveValues;
using CYVIVEX.Interface.Module.OPCUA.Configuration;
using CYVIVEX.LiveValues;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// Implementation of the a data service for OPC UA
    /// </summary>
    internal class OPCService : DataService
    {
        #region const
        /// <summary>
        /// Application Nam for guarding connections
        /// </summary>
        private const string APPLICATION_NAME = "CYVIVEX OPCUA Interface";
        #endregion const

        #region ctor

        /// <summary>
        /// Create a new Service instance with the given connection settings to an OPC Server and the given data to read.
        /// </summary>
        /// <param name="serverConfig">OPC Server connection settings  and authentication options</param>
        /// <param name="dataPoints">Collection of OPC UA data points to read.</param>
        public OPCService(IOPCServer serverConfig, List<IDataPointConfiguration> dataPoints)
            : base(serverConfig, dataPoints)
        {
            // Only configurations that implement IOPCDataPointConfiguration get through to the
            // connection; other data point types in the list are dropped without notice.
            List<IOPCDataPointConfiguration> opcPoints = new List<IOPCDataPointConfiguration>();
            foreach (IDataPointConfiguration dataPoint in dataPoints)
            {
                if (dataPoint is IOPCDataPointConfiguration)
                {
                    opcPoints.Add(dataPoint as IOPCDataPointConfiguration);
                }
            }

            // CreateOPCConnection returns null when the server settings are null or when no OPC data
            // points are left, and throws with the cause when the connection constructor throws.
            // Any of these makes construction fail here, so an instance never exists without a
            // connection.
            OpcUaServerConnection connection = CreateOPCConnection(serverConfig, opcPoints);
            if (connection == null)
            {
                throw new ArgumentNullException("OPC connection must not be null.");
            }
            OPCConnection = connection;
        }
        #endregion ctor

        #region properties
        /// <summary>
        /// OPC UA Connection
        /// </summary>
        OpcUaServerConnection OPCConnection { get; set; }

        /// <summary>
        /// Application name used for the OPC UA session.
        /// </summary>
        protected virtual string ApplicationName
        {
            get { return APPLICATION_NAME; }
        }

        /// <summary>
        /// Application URI used for the OPC UA session.
        /// </summary>
        protected virtual string ApplicationURI
        {
            get { return "http://localhost/CYVIVEX/OPCLiveValueServer"; }
        }

        /// <summary>
        /// Product URI used for the OPC UA session.
        /// </summary>
        protected virtual string ProductURI
        {
            get { return "http://www.product.example/CYVIVEX/OPCLiveValueServer"; }
        }
        #endregion properties

        #region connection management
        /// <summary>
        /// Connects to the an OPC UA Server given in the service settings.
        /// </summary>
        /// <returns>true, on succesful connect</returns>
        public override bool OpenConnection()
        {
            // No session is opened here; the connection connects in Startup, so this always
            // reports success.
            return true;
        }

        /// <summary>
        /// Closes the established connection to the OPC server
        /// </summary>
        /// <returns>True if the close was successful.</returns>
        public override bool CloseConnection()
        {
            // The session is not closed here; that happens in Shutdown, so this always reports
            // success.
            return true;
        }

        /// <summary>
        /// Clean up all connections and objects
        /// </summary>
        public override void Shutdown()
        {
            try
            {
                // A failing shutdown of the connection is reported as a service error and not
                // rethrown, so Active is still cleared below.
                OPCConnection.Shutdown();
            }
            catch (Exception e)
            {
                InternalOnServiceError("Error on Shutdown", e);
            }

            Active = false;
        }

        /// <summary>
        /// Creates the OPC UA server connection for the given server settings and data points.
        /// </summary>
        /// <param name="opcServer">OPC Server connection settings</param>
        /// <param name="dataPoints">data points to configure at the connection</param>
        /// <returns>the created connection, or null without server settings or data points.</returns>
        protected OpcUaServerConnection CreateOPCConnection(IOPCServer opcServer, List<IOPCDataPointConfiguration> dataPoints)
        {
            // An empty data point list yields null rather than a connection with only session
            // settings.
            if (opcServer != null && dataPoints != null && dataPoints.Count > 0)
            {
                List<IOpcUaConfigurationEntry> configuration = CreateConnectionConfigurationItems(opcServer);
                foreach (IOPCDataPointConfiguration dataPoint in dataPoints)
                {
                    OpcUaVariableConfiguration variableConfig = ConfigureVariable(dataPoint);
                    if (variableConfig != null)
                    {
                        configuration.Add(variableConfig);
                    }
                }

                // An exception from the connection constructor is passed on as the cause.
                try
                {
                    return new OpcUaServerConnection(configuration);
                }
                catch (Exception e)
                {
                    // connection could not be created
                    throw new ArgumentNullException("OPC connection could not be created.", e);
                }
            }
            return null;
        }

        /// <summary>
        /// Creates the variable configuration for the given data point.
        /// </summary>
        /// <param name="dataPoint">data point to configure</param>
        /// <returns>variable configuration or null if no data point is given.</returns>
        private OpcUaVariableConfiguration ConfigureVariable(IOPCDataPointConfiguration dataPoint)
        {
            // Returns null for a null data point; the caller skips null results, so a null entry
            // in the list adds nothing.
            if (dataPoint != null)
            {
                OpcUaVariableConfiguration variableConfig = new OpcUaVariableConfiguration()
                {
                    AutoRead = dataPoint.AutoRead,
                    Subscribe = dataPoint.Subscribe,
                    PublishingInterval = dataPoint.PublishingInterval,
                    Type = typeof(OpcUaVariable)
                };
                // The browse path is always set. The node id is only added when it is non-empty,
                // so a point can be addressed by browse path alone.
                variableConfig.BrowsePath = dataPoint.BrowseName;
                if (!String.IsNullOrEmpty(dataPoint.NodeId))
                {
                    variableConfig.NodeID = new NodeId(dataPoint.NodeId);
                }
                return variableConfig;
            }
            return null;
        }

        /// <summary>
        /// Creates the session configuration entries for the given server settings.
        /// </summary>
        /// <param name="opcServer">OPC Server connection settings</param>
        /// <returns>list of configuration entries.</returns>
        private List<IOpcUaConfigurationEntry> CreateConnectionConfigurationItems(IOPCServer opcServer)
        {
            List<IOpcUaConfigurationEntry> configuration = new List<IOpcUaConfigurationEntry>();
            if (opcServer != null)
            {
                // Session, application and transport entries are always added. Certificate entries
                // are only added when their value is non-empty, which leaves those settings at the
                // connection's defaults.
                configuration.Add(new OpcUaSessionUrl() { Value = opcServer.URL });
                configuration.Add(new OpcUaSessionName() { Value = opcServer.Name });
                configuration.Add(new OpcUaApplicationName() { Value = ApplicationName });
                configuration.Add(new OpcUaApplicationUri() { Value = ApplicationURI });
                configuration.Add(new OpcUaProductUri() { Value = ProductURI });
                configuration.Add(new OpcUaTransportProfile() { Value = opcServer.TransportProfileType });

                if (!String.IsNullOrEmpty(opcServer.CertificateStoreType))
                {
                    configuration.Add(new OpcUaCertificateStoreType() { Value = opcServer.CertificateStoreType });
                }
                if (!String.IsNullOrEmpty(opcServer.CertificateStorePath))
                {
                    configuration.Add(new OpcUaCertificateStorePath() { Value = opcServer.CertificateStorePath });
                }
                if (!String.IsNullOrEmpty(opcServer.CertificateSubject))
                {
                    configuration.Add(new OpcUaCertificateSubject() { Value = opcServer.CertificateSubject });
                }

                // An integer that is not a defined OpcUaMessageSecurityMode value falls back to
                // None and does not fail.
                OpcUaMessageSecurityMode securityMode = OpcUaMessageSecurityMode.None;
                int security = opcServer.OpcUaMessageSecurity;
                if (Enum.IsDefined(typeof(OpcUaMessageSecurityMode), security))
                {
                    securityMode = (OpcUaMessageSecurityMode)security;
                }
                configuration.Add(new OpcUaMessageSecurity() { Value = securityMode });

                // A password identity is only added when both login name and password are
                // non-empty; if either is missing, no identity entry is added.
                if (!String.IsNullOrEmpty(opcServer.LoginName) && !String.IsNullOrEmpty(opcServer.Password))
                {
                    OpcUaPasswordIdentity identity = new OpcUaPasswordIdentity() { Username = opcServer.LoginName, Password = opcServer.Password };
                    configuration.Add(identity);
                }
            }
            return configuration;
        }
        #endregion connection management

        #region Value Reading
        /* Synchronizing OPCUA server connection does not allow more than one reading request at the same time.
        We also reduce the number of parallel read requests (Thrilling) to 1, so this should only be a security setting. */
        private object readLock = new object();

        /// <summary>
        /// Implementation of the abstract reading method for the given variable.
        /// The Method will NOT be run parallel or recursive from the outside.
        /// </summary>
        /// <param name="value">Value To read ffom the Server</param>
        /// <returns>Raw Value of the Server.</returns>
        protected override ILiveValueInformation ReadValue(VariableInfo value)
        {
            // If value is configured and no current server error is detected, read the value from the server
            ILiveValueInformation liveValue = null;
            // Data points that are not OPC data points, and a null VariableInfo, give null without
            // any server call.
            if (value != null && value.DataPoint != null && value.DataPoint is IOPCDataPointConfiguration)
            {
                // All reads are serialized through readLock, so at most one read request reaches
                // the connection at a time.
                lock (readLock)
                {
                    IOPCDataPointConfiguration dataPoint = value.DataPoint as IOPCDataPointConfiguration;
                    // check whether the given variable is registered at the server
                    // if not, then register...
                    try
                    {
                        // A variable is registered lazily on its first read. Registered is only
                        // set after RegisterVariableAtConnection returns without throwing, so a
                        // failed registration is retried on the next read.
                        if (!dataPoint.Registered)
                        {
                            RegisterVariableAtConnection(value);
                            dataPoint.Registered = true;
                        }

                        // ... and finally read the server connection.
                        OPCConnection.ReadVariable(dataPoint.OpcUaVariable);
                        // ConvertValue turns float into double. The timestamp is the server
                        // timestamp of the variable, not the local read time.
                        liveValue = new OPCDataValue() { Value = ConvertValue(dataPoint.OpcUaVariable.Value), ReadTimeStamp = dataPoint.OpcUaVariable.ServerTimeStamp };
                        ((OPCDataValue)liveValue).SetOpcUaQuality(dataPoint.OpcUaVariable.Quality);
                        return liveValue;
                    }
                    catch (Exception e)
                    {
                        // On failure the error names the data point UID when a matching
                        // VariableInfo is found, and the browse name otherwise. A point without a
                        // variable is named by its own VariableInfo.
                        VariableInfo varInfo = dataPoint.OpcUaVariable != null ? FindVariableInfo(dataPoint.OpcUaVariable) : value;
                        InternalOnServiceError(string.Format("Error Read variable '{0}'",
                            (varInfo != null) ? varInfo.DataPoint.UID.ToString() : dataPoint.OpcUaVariable.BrowseName), e);
                        if (varInfo != null)
                        {
                            // Setting Age to 1000 marks the value as old, so the base service does
                            // not retry this failing variable on every cycle.
                            varInfo.Age = 1000; // prevent reading of values every cycle
                        }
                    }
                }
            }
            // Null here means the value was not readable: the input was invalid or the read
            // failed.
            return liveValue;
        }

        /// <summary>
        /// Find the variable info to a given opc variable. 
        /// </summary>
        /// <param name="opcVariable">opc variable for which to find the variable info.</param>
        /// <returns>variable info, found in data points.</returns>
        private VariableInfo FindVariableInfo(OpcUaVariable opcVariable)
        {
            // The first match wins. A node id match is tested before a browse name match, and the
            // two are tested per entry. So if several points share a browse name, the earliest one
            // in GetAllVariableInfos is returned.
            foreach (VariableInfo info in GetAllVariableInfos())
            {
                if (info.DataPoint is IOPCDataPointConfiguration)
                {
                    IOPCDataPointConfiguration point = info.DataPoint as IOPCDataPointConfiguration;
                    if (point.NodeId != null && opcVariable.NodeId != null && point.NodeId.Equals(opcVariable.NodeId))
                    {
                        return info;
                    }
                    if (!String.IsNullOrEmpty(point.BrowseName)
                        && !String.IsNullOrEmpty(opcVariable.BrowseName)
                        && point.BrowseName.Equals(opcVariable.BrowseName))
                    {
                        return info;
                    }
                }
            }
            return null;
        }
        #endregion Value Reading

        /// <summary>
        /// Startup services after socket has been connected and all raw values are read.
        /// Starts refresch process, thread will be started when the cyclic access was choosen.
        /// Register all data points accordingly.
        /// </summary>
        public override void Startup()
        {
            // Connect must run before the mapping loop below, because the connection's Items are
            // only walked after it. base.Startup runs last so that reads start with the variables
            // already assigned.
            OPCConnection.Connect();
            
            // when connected, map all opc variables to the configured datapoints again.
            foreach (OpcUaVariable item in OPCConnection.Items)
            {
                // Every variable the connection holds is attached again to its matching data
                // point. The cast assumes that data point is an OPCDataPointWrapper.
                VariableInfo varInfo = FindVariableInfo(item);
                if (varInfo != null)
                {
                    (varInfo.DataPoint as OPCDataPointWrapper).OpcUaVariable = item;
                }
            }
            base.Startup();
        }

        #region state managment

        /// <summary>
        /// Read and return the given data point, the value must not be in our cache.
        /// </summary>
        /// <param name="dataPoint">data point to read</param>
        /// <param name="value">read data or null if not found or read.</param>
        /// <returns>True if the value read successful.</returns>
        public override bool TryGetValue(IDataPointConfiguration dataPoint, out ILiveValueInformation value)
        {
            // A result is returned whenever a matching VariableInfo exists, even when no value
            // could be read. Only then is Age set to 2000 and Value left unset.
            OPCDataValue liveValue = null;
            if (dataPoint is IOPCDataPointConfiguration)
            {
                OpcUaVariable opcVariable = (dataPoint as IOPCDataPointConfiguration).OpcUaVariable;
                // if data point has an assigned variabe
                if (opcVariable != null)
                {
                    // find info for this variable..
                    VariableInfo varInfo = FindVariableInfo(opcVariable);
                    // ... in the list of local live values.
                    if (varInfo != null)
                    {
                        // sync the value from Server
                        varInfo.SyncFromServer(true);

                        // if no variable is in the cache, we rea synchronously
                        liveValue = new OPCDataValue();
                        // Reads synchronously only when nothing is cached. A cached value is
                        // returned without a fresh server read.
                        if (varInfo.Value == null)
                        {
                            varInfo.Value = ReadValue(varInfo);
                        }

                        if (varInfo.Value != null)
                        {
                            // and convert then value from cache.
                            liveValue.Value = ConvertValue(opcVariable.Value);
                            liveValue.ReadTimeStamp = opcVariable.ServerTimeStamp;
                            liveValue.Age = varInfo.Age;
                            liveValue.SetOpcUaQuality(opcVariable.Quality);
                        }
                        else
                        {
                            // value has never been read, nevertheless return an obsolete value flag
                            liveValue.Age = 2000;
                        }
                    }
                }
            }
            value = liveValue;
            return liveValue != null;
        }

        /// <summary>
        /// Register the given variable at the server with the given Publishing Interval.
        /// </summary>
        /// <param name="varInfo">variable to register for publishing.</param>
        private void RegisterVariableAtConnection(VariableInfo varInfo)
        {
            if (varInfo != null && varInfo.DataPoint is IOPCDataPointConfiguration)
            {
                IOPCDataPointConfiguration dataPoint = varInfo.DataPoint as IOPCDataPointConfiguration;
                // Variables not yet marked Valid, or to be subscribed, are registered. The
                // publishing interval is passed only when the point is to be subscribed; otherwise
                // it is null.
                if (dataPoint.OpcUaVariable != null && (!dataPoint.OpcUaVariable.Valid || dataPoint.Subscribe))
                {
                    OPCConnection.RegisterVariable(dataPoint.OpcUaVariable, dataPoint.Subscribe ? (TimeSpan?)dataPoint.PublishingInterval : null);
                }
            }
        }

        /// <summary>
        /// Float values are widened to double; every other type, and null, is passed through
        /// unchanged.
        /// </summary>
        private object ConvertValue(object value)
        {
            if (value != null && value is float)
            {
                return Convert.ToDouble((float)value);
            }
            return value;
        }
        #endregion state managment
    }
}
