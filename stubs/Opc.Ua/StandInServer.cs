// Stand-in for an OPC UA server (a device or PLC), which cannot be had here. It runs in process
// and is reached by its endpoint URL through the stand-in client stack; there is no network. A
// caller (a test, the example) creates it, fills its address space, and starts and stops it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Opc.Ua.StandIn
{
    /// <summary>
    /// An in-process OPC UA server: the standard folders (Root, Objects, Types with the built-in
    /// data types, Views, the Server object with its state), and the folders, variables and
    /// properties the caller adds. Sessions, subscriptions and monitored items live while it runs;
    /// Stop drops them.
    /// </summary>
    public class StandInServer : IDisposable
    {
        public const string StandardNamespaceUri = "http://opcfoundation.org/UA/";

        /// <summary>The namespace (index 2) of the nodes a caller adds.</summary>
        public const string NodesNamespaceUri = "urn:standin:nodes";
        const ushort NodesNamespaceIndex = 2;
        const int MinimumPublishingInterval = 50;

        static readonly ConcurrentDictionary<string, StandInServer> _running = new ConcurrentDictionary<string, StandInServer>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The supertype of each standard hierarchical reference type.</summary>
        static readonly Dictionary<uint, uint> _referenceSupertypes = new Dictionary<uint, uint>
        {
            { ReferenceTypes.HasChild, ReferenceTypes.HierarchicalReferences },
            { ReferenceTypes.Organizes, ReferenceTypes.HierarchicalReferences },
            { ReferenceTypes.Aggregates, ReferenceTypes.HasChild },
            { ReferenceTypes.HasSubtype, ReferenceTypes.HasChild },
            { ReferenceTypes.HasProperty, ReferenceTypes.Aggregates },
            { ReferenceTypes.HasComponent, ReferenceTypes.Aggregates }
        };

        readonly object _lock = new object();
        readonly Dictionary<NodeId, ServerNode> _nodes = new Dictionary<NodeId, ServerNode>();
        readonly Dictionary<uint, ServerSession> _sessions = new Dictionary<uint, ServerSession>();
        readonly Dictionary<string, string> _users = new Dictionary<string, string>();
        readonly EndpointDescriptionCollection _endpoints = new EndpointDescriptionCollection();
        uint _lastId;

        public StandInServer(string endpointUrl)
        {
            EndpointUrl = endpointUrl;
            ApplicationDescription = new ApplicationDescription
            {
                ApplicationUri = "urn:standin:server",
                ApplicationName = new LocalizedText("Stand-in OPC UA Server"),
                ApplicationType = ApplicationType.Server,
                DiscoveryUrls = new StringCollection { endpointUrl }
            };
            NamespaceUris = new[] { StandardNamespaceUri, ApplicationDescription.ApplicationUri, NodesNamespaceUri };
            AddEndpoint(MessageSecurityMode.None, SecurityPolicies.None);

            var organizes = ReferenceTypeIds.Organizes;
            AddNode(null, null, ObjectIds.RootFolder, NodeClass.Object, new QualifiedName("Root"));
            AddNode(ObjectIds.RootFolder, organizes, ObjectIds.ObjectsFolder, NodeClass.Object, new QualifiedName("Objects"));
            AddNode(ObjectIds.RootFolder, organizes, ObjectIds.TypesFolder, NodeClass.Object, new QualifiedName("Types"));
            AddNode(ObjectIds.RootFolder, organizes, ObjectIds.ViewsFolder, NodeClass.Object, new QualifiedName("Views"));
            AddNode(ObjectIds.TypesFolder, organizes, ObjectIds.DataTypesFolder, NodeClass.Object, new QualifiedName("DataTypes"));
            // Every built-in type becomes a DataType node that the DataTypes folder organizes
            // directly, as a flat list. A real server's DataTypes folder organizes BaseDataType,
            // and the other data types hang below it through HasSubtype references. This stub also
            // adds no ReferenceType or ObjectType nodes to the Types folder.
            foreach (BuiltInType type in Enum.GetValues(typeof(BuiltInType)).Cast<BuiltInType>().Where(t => t != BuiltInType.Null))
            {
                string name = type == BuiltInType.Variant ? "BaseDataType" : type.ToString();
                AddNode(ObjectIds.DataTypesFolder, organizes, new NodeId((uint)type), NodeClass.DataType, new QualifiedName(name));
            }

            AddNode(ObjectIds.ObjectsFolder, organizes, ObjectIds.Server, NodeClass.Object, new QualifiedName("Server"));
            var namespaceArray = AddNode(ObjectIds.Server, ReferenceTypeIds.HasProperty, new NodeId(Variables.Server_NamespaceArray), NodeClass.Variable, new QualifiedName("NamespaceArray"));
            SetVariable(namespaceArray, NamespaceUris, BuiltInType.String, AccessLevels.CurrentRead);
            var status = AddNode(ObjectIds.Server, ReferenceTypeIds.HasComponent, new NodeId(2256), NodeClass.Variable, new QualifiedName("ServerStatus"));
            // ServerStatus holds a null value of BaseDataType in this stub. On a real server it
            // holds a ServerStatusDataType structure with the state, the start and current times
            // and build information. Only its State child carries a value here.
            SetVariable(status, null, BuiltInType.Variant, AccessLevels.CurrentRead);
            var state = AddNode(status.NodeId, ReferenceTypeIds.HasComponent, new NodeId(Variables.Server_ServerStatus_State), NodeClass.Variable, new QualifiedName("State"));
            SetVariable(state, (int)ServerState.Running, BuiltInType.Int32, AccessLevels.CurrentRead);
        }

        public string EndpointUrl { get; private set; }
        public bool Running { get; private set; }

        internal ApplicationDescription ApplicationDescription { get; private set; }
        internal string[] NamespaceUris { get; private set; }

        #region What the caller does
        /// <summary>
        /// Makes the server reachable at its URL; throws InvalidOperationException when another
        /// server already runs there.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (Running)
                    return;
                if (!_running.TryAdd(Key(EndpointUrl), this))
                    throw new InvalidOperationException("A server already runs at " + EndpointUrl);
                Running = true;
            }
        }

        /// <summary>Drops all sessions and subscriptions; the address space stays.</summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (!Running)
                    return;
                // Stop makes every call on the server fail with BadNotConnected and discards all
                // session ids. Sessions are not restored after a later Start, so clients get
                // BadSessionIdInvalid until they create new ones. The Server State variable stays
                // Running and never reads Shutdown.
                Running = false;
                _running.TryRemove(Key(EndpointUrl), out _);
                foreach (ServerSession session in _sessions.Values)
                    session.Close();
                _sessions.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>Only these users may open sessions, once one is given.</summary>
        public void AddUser(string userName, string password)
        {
            lock (_lock) _users[userName] = password;
        }

        /// <summary>Offers one more endpoint; the server starts with security mode None only.</summary>
        public void AddEndpoint(MessageSecurityMode securityMode, string securityPolicyUri)
        {
            lock (_lock)
            {
                _endpoints.Add(new EndpointDescription
                {
                    EndpointUrl = EndpointUrl,
                    Server = ApplicationDescription,
                    SecurityMode = securityMode,
                    SecurityPolicyUri = securityPolicyUri,
                    TransportProfileUri = Profiles.UaTcpTransport
                });
            }
        }

        /// <summary>Adds a folder below the parent; browseName is "ns:Name", e.g. "2:TestData".</summary>
        public NodeId AddFolder(NodeId parent, string browseName)
        {
            lock (_lock) return AddNode(parent, ReferenceTypeIds.Organizes, null, NodeClass.Object, QualifiedName.Parse(browseName)).NodeId;
        }

        /// <summary>
        /// Adds a variable below the parent. Its data type is taken from the value (an array gives
        /// an array variable) unless one is given.
        /// </summary>
        public NodeId AddVariable(NodeId parent, string browseName, object value, BuiltInType dataType = BuiltInType.Null, byte accessLevel = AccessLevels.CurrentReadOrWrite)
        {
            lock (_lock)
            {
                var node = AddNode(parent, ReferenceTypeIds.HasComponent, null, NodeClass.Variable, QualifiedName.Parse(browseName));
                SetVariable(node, value, dataType, accessLevel);
                return node.NodeId;
            }
        }

        /// <summary>
        /// Adds a property (EURange, EngineeringUnits, TrueState, EnumStrings, ...) to a node; a
        /// name without a namespace is in namespace 0, as the standard properties are.
        /// </summary>
        public NodeId AddProperty(NodeId parent, string browseName, object value, byte accessLevel = AccessLevels.CurrentRead)
        {
            lock (_lock)
            {
                var node = AddNode(parent, ReferenceTypeIds.HasProperty, null, NodeClass.Variable, QualifiedName.Parse(browseName));
                SetVariable(node, value, BuiltInType.Null, accessLevel);
                return node.NodeId;
            }
        }

        /// <summary>Removes the node, its children and every reference to it.</summary>
        public void RemoveNode(NodeId nodeId)
        {
            lock (_lock)
            {
                ServerNode node = Find(nodeId);
                foreach (ServerReference child in node.References.Where(r => !r.IsInverse).ToList())
                    RemoveNode(child.TargetId);
                _nodes.Remove(node.NodeId);
                foreach (ServerNode other in _nodes.Values)
                    other.References.RemoveAll(r => r.TargetId == node.NodeId);
            }
        }

        /// <summary>The value as the device holds it, with its status and source time stamp.</summary>
        public DataValue GetValue(NodeId nodeId)
        {
            lock (_lock)
            {
                ServerNode node = Find(nodeId);
                return new DataValue(node.Value, node.StatusCode) { SourceTimestamp = node.SourceTimestamp };
            }
        }

        /// <summary>Changes a value as the device would: good, stamped now.</summary>
        public void SetValue(NodeId nodeId, object value)
        {
            lock (_lock)
            {
                ServerNode node = Find(nodeId);
                node.Value = value;
                node.StatusCode = StatusCodes.Good;
                node.SourceTimestamp = DateTime.UtcNow;
            }
        }
        #endregion

        #region Address space
        ServerNode Find(NodeId nodeId)
        {
            if (NodeId.IsNull(nodeId) || !_nodes.TryGetValue(nodeId, out ServerNode node))
                throw new ArgumentException("The server has no node " + nodeId);
            return node;
        }

        ServerNode AddNode(NodeId parentId, NodeId referenceTypeId, NodeId nodeId, NodeClass nodeClass, QualifiedName browseName)
        {
            ServerNode parent = parentId != null ? Find(parentId) : null;
            if (nodeId == null)
            {
                string id = parent.NodeId.NamespaceIndex == NodesNamespaceIndex ? parent.NodeId.Identifier + "." + browseName.Name : browseName.Name;
                nodeId = new NodeId(id, NodesNamespaceIndex);
            }
            if (_nodes.ContainsKey(nodeId))
                throw new ArgumentException("The server already has a node " + nodeId);

            var node = new ServerNode
            {
                NodeId = nodeId,
                NodeClass = nodeClass,
                BrowseName = browseName,
                DisplayName = new LocalizedText(browseName.Name)
            };
            _nodes.Add(nodeId, node);
            if (parent != null)
            {
                parent.References.Add(new ServerReference { ReferenceTypeId = referenceTypeId, TargetId = nodeId });
                node.References.Add(new ServerReference { ReferenceTypeId = referenceTypeId, IsInverse = true, TargetId = parent.NodeId });
            }
            return node;
        }

        static void SetVariable(ServerNode node, object value, BuiltInType dataType, byte accessLevel)
        {
            if (dataType == BuiltInType.Null)
                dataType = value == null ? BuiltInType.Variant : TypeInfo.GetBuiltInType(value.GetType());
            if (dataType == BuiltInType.Null)
                throw new ArgumentException("A value of type " + value.GetType() + " has no OPC UA data type.");

            node.Value = value;
            node.DataType = new NodeId((uint)dataType);
            node.ValueRank = value is Array && !(value is byte[]) ? 1 : -1;
            node.AccessLevel = accessLevel;
            node.StatusCode = StatusCodes.Good;
            node.SourceTimestamp = DateTime.UtcNow;
        }

        static bool IsSubtypeOf(NodeId referenceTypeId, NodeId baseTypeId, bool includeSubtypes)
        {
            if (referenceTypeId == baseTypeId)
                return true;
            if (!includeSubtypes || !(referenceTypeId.Identifier is uint id) || referenceTypeId.NamespaceIndex != 0)
                return false;
            return _referenceSupertypes.TryGetValue(id, out uint supertype) && IsSubtypeOf(new NodeId(supertype), baseTypeId, true);
        }

        /// <summary>
        /// Reads one attribute; a node or attribute that cannot be read gives a bad status.
        /// </summary>
        DataValue ReadAttribute(NodeId nodeId, uint attributeId, string indexRange, TimestampsToReturn timestamps)
        {
            if (NodeId.IsNull(nodeId))
                return new DataValue(null, StatusCodes.BadNodeIdInvalid);
            if (!_nodes.TryGetValue(nodeId, out ServerNode node))
                return new DataValue(null, StatusCodes.BadNodeIdUnknown);

            bool variable = node.NodeClass == NodeClass.Variable;
            object value;
            switch (attributeId)
            {
                case Attributes.NodeId: value = node.NodeId; break;
                case Attributes.NodeClass: value = (int)node.NodeClass; break;
                case Attributes.BrowseName: value = node.BrowseName; break;
                case Attributes.DisplayName: value = node.DisplayName; break;
                case Attributes.WriteMask:
                case Attributes.UserWriteMask: value = 0u; break;
                // EventNotifier always reads None, and the stub raises no events at all. A real
                // server can let clients subscribe to events on the Server object and on other
                // notifier nodes.
                case Attributes.EventNotifier when node.NodeClass == NodeClass.Object: value = EventNotifiers.None; break;
                case Attributes.DataType when variable: value = node.DataType; break;
                case Attributes.ValueRank when variable: value = node.ValueRank; break;
                case Attributes.ArrayDimensions when variable: value = node.Value is Array array && node.ValueRank > 0 ? new[] { (uint)array.Length } : null; break;
                case Attributes.AccessLevel when variable:
                case Attributes.UserAccessLevel when variable: value = node.AccessLevel; break;
                case Attributes.MinimumSamplingInterval when variable: value = 0.0; break;
                case Attributes.Historizing when variable: value = false; break;
                case Attributes.Value when variable:
                    if ((node.AccessLevel & AccessLevels.CurrentRead) == 0)
                        return new DataValue(null, StatusCodes.BadNotReadable);
                    value = node.Value;
                    if (indexRange != null)
                    {
                        StatusCode rangeStatus = ReadRange(node.Value, indexRange, out value);
                        if (StatusCode.IsBad(rangeStatus))
                            return new DataValue(null, rangeStatus);
                    }
                    return new DataValue(value, node.StatusCode)
                    {
                        SourceTimestamp = timestamps == TimestampsToReturn.Source || timestamps == TimestampsToReturn.Both ? node.SourceTimestamp : DateTime.MinValue,
                        ServerTimestamp = timestamps == TimestampsToReturn.Server || timestamps == TimestampsToReturn.Both ? DateTime.UtcNow : DateTime.MinValue
                    };
                // DataType nodes get no IsAbstract attribute here, so reading it gives
                // BadAttributeIdInvalid. On a real server every DataType node has that attribute.
                // Description and the other optional attributes give the same bad status for every
                // node.
                default:
                    return new DataValue(null, StatusCodes.BadAttributeIdInvalid);
            }
            return new DataValue(value, StatusCodes.Good);
        }

        static StatusCode ReadRange(object value, string indexRange, out object result)
        {
            result = null;
            NumericRange range;
            try
            {
                range = NumericRange.Parse(indexRange);
            }
            catch (ServiceResultException e)
            {
                return e.StatusCode;
            }
            if (!(value is Array array) || range.Begin >= array.Length)
                return StatusCodes.BadIndexRangeNoData;

            int count = Math.Min(range.End < 0 ? 1 : range.End - range.Begin + 1, array.Length - range.Begin);
            Array part = Array.CreateInstance(array.GetType().GetElementType(), count);
            Array.Copy(array, range.Begin, part, 0, count);
            result = part;
            return StatusCodes.Good;
        }

        StatusCode WriteAttribute(WriteValue write)
        {
            if (NodeId.IsNull(write.NodeId))
                return StatusCodes.BadNodeIdInvalid;
            if (!_nodes.TryGetValue(write.NodeId, out ServerNode node))
                return StatusCodes.BadNodeIdUnknown;
            if (write.AttributeId != Attributes.Value || node.NodeClass != NodeClass.Variable || (node.AccessLevel & AccessLevels.CurrentWrite) == 0)
                return StatusCodes.BadNotWritable;

            object value = write.Value.Value;
            if (write.IndexRange != null)
            {
                NumericRange range;
                try
                {
                    range = NumericRange.Parse(write.IndexRange);
                }
                catch (ServiceResultException e)
                {
                    return e.StatusCode;
                }
                int count = range.End < 0 ? 1 : range.End - range.Begin + 1;
                if (!(node.Value is Array target) || range.Begin + count > target.Length)
                    return StatusCodes.BadIndexRangeNoData;
                if (!(value is Array elements) || !Matches(node, value))
                    return StatusCodes.BadTypeMismatch;
                if (elements.Length != count)
                    return StatusCodes.BadIndexRangeInvalid;

                Array changed = (Array)target.Clone();
                Array.Copy(elements, 0, changed, range.Begin, count);
                value = changed;
            }
            else if (!Matches(node, value))
            {
                return StatusCodes.BadTypeMismatch;
            }

            node.Value = value;
            node.StatusCode = write.Value.StatusCode;
            // A write may set the variable's status code and source timestamp along with its
            // value, and neither is checked. A write without a source timestamp is stamped with
            // the current time.
            node.SourceTimestamp = write.Value.SourceTimestamp != DateTime.MinValue ? write.Value.SourceTimestamp : DateTime.UtcNow;
            return StatusCodes.Good;
        }

        /// <summary>
        /// Whether a value fits the variable's data type and value rank; BaseDataType takes any
        /// value, and null fits every variable.
        /// </summary>
        static bool Matches(ServerNode node, object value)
        {
            if (value == null)
                return true;
            BuiltInType expected = TypeInfo.GetBuiltInType(node.DataType);
            bool isArray = value is Array && !(value is byte[] && expected == BuiltInType.ByteString);
            if (isArray != node.ValueRank > 0)
                return false;
            Type type = isArray ? value.GetType().GetElementType() : value.GetType();
            return expected == BuiltInType.Variant || TypeInfo.GetBuiltInType(type) == expected;
        }

        BrowsePathResult Translate(BrowsePath browsePath)
        {
            var result = new BrowsePathResult();
            if (NodeId.IsNull(browsePath.StartingNode) || !_nodes.ContainsKey(browsePath.StartingNode))
            {
                result.StatusCode = StatusCodes.BadNodeIdUnknown;
                return result;
            }
            if (browsePath.RelativePath == null || browsePath.RelativePath.Elements.Count == 0)
            {
                result.StatusCode = StatusCodes.BadNothingToDo;
                return result;
            }

            IEnumerable<NodeId> current = new[] { browsePath.StartingNode };
            foreach (RelativePathElement element in browsePath.RelativePath.Elements)
            {
                current = current
                    .SelectMany(id => _nodes[id].References)
                    .Where(r => r.IsInverse == element.IsInverse && IsSubtypeOf(r.ReferenceTypeId, element.ReferenceTypeId, element.IncludeSubtypes)
                        && _nodes[r.TargetId].BrowseName.Equals(element.TargetName))
                    .Select(r => r.TargetId)
                    .Distinct()
                    .ToList();
            }

            if (!current.Any())
                result.StatusCode = StatusCodes.BadNoMatch;
            foreach (NodeId target in current)
                result.Targets.Add(new BrowsePathTarget { TargetId = target, RemainingPathIndex = uint.MaxValue });
            return result;
        }
        #endregion

        #region What the client stack calls
        static string Key(string endpointUrl)
        {
            return (endpointUrl ?? string.Empty).TrimEnd('/');
        }

        /// <summary>
        /// The server running at the URL; throws ServiceResultException (BadNotConnected) when none
        /// does.
        /// </summary>
        internal static StandInServer Connect(string endpointUrl)
        {
            if (_running.TryGetValue(Key(endpointUrl), out StandInServer server))
                return server;
            throw ServiceResultException.Create(StatusCodes.BadNotConnected, "No server is running at {0}.", endpointUrl);
        }

        void CheckRunning()
        {
            if (!Running)
                throw ServiceResultException.Create(StatusCodes.BadNotConnected, "No server is running at {0}.", EndpointUrl);
        }

        ServerSession Session(uint sessionId)
        {
            CheckRunning();
            if (!_sessions.TryGetValue(sessionId, out ServerSession session))
                throw new ServiceResultException(StatusCodes.BadSessionIdInvalid, "The server has no such session.");
            return session;
        }

        ServerSubscription Subscription(uint sessionId, uint subscriptionId)
        {
            if (!Session(sessionId).Subscriptions.TryGetValue(subscriptionId, out ServerSubscription subscription))
                throw new ServiceResultException(StatusCodes.BadSubscriptionIdInvalid, "The session has no such subscription.");
            return subscription;
        }

        internal EndpointDescriptionCollection GetEndpoints()
        {
            lock (_lock)
            {
                CheckRunning();
                var endpoints = new EndpointDescriptionCollection();
                endpoints.AddRange(_endpoints);
                return endpoints;
            }
        }

        /// <summary>
        /// The endpoint with the security mode and policy; throws ServiceResultException
        /// (BadSecurityModeRejected, BadSecurityPolicyRejected) when the server offers none.
        /// </summary>
        internal EndpointDescription SelectEndpoint(MessageSecurityMode securityMode, string securityPolicyUri)
        {
            var offered = GetEndpoints().Where(e => e.SecurityMode == securityMode).ToList();
            if (offered.Count == 0)
                throw ServiceResultException.Create(StatusCodes.BadSecurityModeRejected, "The server offers no endpoint with security mode {0}.", securityMode);
            EndpointDescription endpoint = offered.FirstOrDefault(e => e.SecurityPolicyUri == securityPolicyUri);
            if (endpoint == null)
                throw ServiceResultException.Create(StatusCodes.BadSecurityPolicyRejected, "The server offers no endpoint with security policy {0}.", securityPolicyUri);
            return endpoint;
        }

        /// <summary>
        /// A session needs no certificates, nonces or signatures, whatever security mode and policy
        /// its endpoint names. A real server signs or encrypts messages on a Sign or SignAndEncrypt
        /// endpoint. The session also never times out; only CloseSession or Stop ends it, unlike a
        /// real session, which expires after its timeout without client traffic.
        /// </summary>
        internal uint CreateSession(EndpointDescription endpoint, UserIdentity identity, string sessionName, Action<uint, NotificationMessage> notify)
        {
            SelectEndpoint(endpoint.SecurityMode, endpoint.SecurityPolicyUri);
            lock (_lock)
            {
                CheckRunning();
                // Once AddUser has been called, an anonymous identity or one with a wrong password
                // is rejected. With no users added, any identity is accepted. The stub does not
                // check whether the endpoint offers the kind of user token given.
                if (_users.Count > 0 && !(identity.UserName != null && _users.TryGetValue(identity.UserName, out string password) && password == identity.Password))
                    throw ServiceResultException.Create(StatusCodes.BadIdentityTokenRejected, "The server refuses the identity {0}.", identity);

                var session = new ServerSession { Id = ++_lastId, Name = sessionName, Notify = notify };
                _sessions.Add(session.Id, session);
                return session.Id;
            }
        }

        internal void ActivateSession(uint sessionId)
        {
            lock (_lock) Session(sessionId);
        }

        internal void CloseSession(uint sessionId)
        {
            lock (_lock)
            {
                Session(sessionId).Close();
                _sessions.Remove(sessionId);
            }
        }

        /// <summary>The results of one service call: the operation on each item, in order.</summary>
        TResults Call<TResults, TItem, TResult>(uint sessionId, IEnumerable<TItem> items, Func<TItem, TResult> operation)
            where TResults : List<TResult>, new()
        {
            lock (_lock)
            {
                Session(sessionId);
                var results = new TResults();
                results.AddRange(items.Select(operation));
                return results;
            }
        }

        internal DataValueCollection Read(uint sessionId, ReadValueIdCollection nodesToRead, TimestampsToReturn timestamps)
        {
            return Call<DataValueCollection, ReadValueId, DataValue>(sessionId, nodesToRead, r => ReadAttribute(r.NodeId, r.AttributeId, r.IndexRange, timestamps));
        }

        internal StatusCodeCollection Write(uint sessionId, WriteValueCollection nodesToWrite)
        {
            return Call<StatusCodeCollection, WriteValue, StatusCode>(sessionId, nodesToWrite, WriteAttribute);
        }

        internal BrowsePathResultCollection TranslateBrowsePaths(uint sessionId, BrowsePathCollection browsePaths)
        {
            return Call<BrowsePathResultCollection, BrowsePath, BrowsePathResult>(sessionId, browsePaths, Translate);
        }

        /// <summary>
        /// The node's forward references of the reference type or its subtypes; throws
        /// ServiceResultException (BadNodeIdUnknown) for a node the server lacks.
        /// </summary>
        internal ReferenceDescriptionCollection Browse(uint sessionId, NodeId nodeId, NodeId referenceTypeId)
        {
            lock (_lock)
            {
                Session(sessionId);
                if (NodeId.IsNull(nodeId) || !_nodes.TryGetValue(nodeId, out ServerNode node))
                    throw ServiceResultException.Create(StatusCodes.BadNodeIdUnknown, "The server has no node {0}.", nodeId);

                var results = new ReferenceDescriptionCollection();
                // Only forward references are returned, and all of them in one call. A real Browse
                // service can also return inverse references, filter by node class and hand back
                // continuation points when a maximum count is set.
                foreach (ServerReference reference in node.References.Where(r => !r.IsInverse && IsSubtypeOf(r.ReferenceTypeId, referenceTypeId, true)))
                {
                    ServerNode target = _nodes[reference.TargetId];
                    results.Add(new ReferenceDescription
                    {
                        ReferenceTypeId = reference.ReferenceTypeId,
                        IsForward = true,
                        NodeId = target.NodeId,
                        BrowseName = target.BrowseName,
                        DisplayName = target.DisplayName,
                        NodeClass = target.NodeClass
                    });
                }
                return results;
            }
        }

        internal uint CreateSubscription(uint sessionId, int publishingInterval)
        {
            lock (_lock)
            {
                ServerSession session = Session(sessionId);
                var subscription = new ServerSubscription { Id = ++_lastId, Session = session };
                subscription.Timer = new Timer(_ => Publish(subscription));
                // The only setting a subscription takes is its publishing interval, raised to at
                // least 50 ms. Keep-alive count, lifetime count, priority and publishing enabled
                // are not taken, so a subscription never expires for lack of client traffic.
                subscription.SetInterval(Math.Max(publishingInterval, MinimumPublishingInterval));
                session.Subscriptions.Add(subscription.Id, subscription);
                return subscription.Id;
            }
        }

        internal void ModifySubscription(uint sessionId, uint subscriptionId, int publishingInterval)
        {
            lock (_lock) Subscription(sessionId, subscriptionId).SetInterval(Math.Max(publishingInterval, MinimumPublishingInterval));
        }

        internal void DeleteSubscription(uint sessionId, uint subscriptionId)
        {
            lock (_lock)
            {
                ServerSubscription subscription = Subscription(sessionId, subscriptionId);
                subscription.Close();
                subscription.Session.Subscriptions.Remove(subscriptionId);
            }
        }

        /// <summary>
        /// A bad status (and no item) for a node or attribute the server cannot read.
        /// </summary>
        internal StatusCode CreateMonitoredItem(uint sessionId, uint subscriptionId, uint clientHandle, NodeId nodeId, uint attributeId, string indexRange, out uint monitoredItemId)
        {
            lock (_lock)
            {
                ServerSubscription subscription = Subscription(sessionId, subscriptionId);
                monitoredItemId = 0;
                StatusCode status = ReadAttribute(nodeId, attributeId, indexRange, TimestampsToReturn.Neither).StatusCode;
                if (status.Code == StatusCodes.BadNodeIdInvalid || status.Code == StatusCodes.BadNodeIdUnknown
                    || status.Code == StatusCodes.BadAttributeIdInvalid || status.Code == StatusCodes.BadIndexRangeInvalid)
                {
                    return status;
                }

                monitoredItemId = ++_lastId;
                // A monitored item keeps only its node, attribute and index range. Sampling
                // interval, queue size, data change filter and monitoring mode are not taken, so
                // every change in status or value is reported, without deadband.
                subscription.Items.Add(monitoredItemId, new ServerMonitoredItem
                {
                    ClientHandle = clientHandle,
                    NodeId = nodeId,
                    AttributeId = attributeId,
                    IndexRange = indexRange
                });
                return StatusCodes.Good;
            }
        }

        internal void DeleteMonitoredItem(uint sessionId, uint subscriptionId, uint monitoredItemId)
        {
            lock (_lock) Subscription(sessionId, subscriptionId).Items.Remove(monitoredItemId);
        }

        /// <summary>
        /// Samples the subscription's items and sends the values that changed (and each new
        /// item's first value) to the session.
        /// </summary>
        void Publish(ServerSubscription subscription)
        {
            if (!Monitor.TryEnter(subscription))
                return;
            try
            {
                NotificationMessage message;
                lock (_lock)
                {
                    if (subscription.Closed)
                        return;
                    var changes = new DataChangeNotification();
                    foreach (ServerMonitoredItem item in subscription.Items.Values)
                    {
                        // Each item is sampled only when the subscription's timer fires. A value
                        // that changes and changes back between two publishes is therefore never
                        // reported, and several changes in one interval arrive as one. A real
                        // server samples each item at its own sampling interval and can queue
                        // several values.
                        DataValue value = ReadAttribute(item.NodeId, item.AttributeId, item.IndexRange, TimestampsToReturn.Both);
                        if (item.LastValue == null || !SameValue(item.LastValue, value))
                        {
                            item.LastValue = value;
                            changes.MonitoredItems.Add(new MonitoredItemNotification { ClientHandle = item.ClientHandle, Value = value });
                        }
                    }
                    // When nothing changed, no message is sent. A real subscription sends a
                    // keep-alive message after its maximum keep-alive count of empty publishing
                    // intervals, so a client watching for keep-alives sees none from this stub.
                    if (changes.MonitoredItems.Count == 0)
                        return;
                    // Notifications are pushed straight to the session's callback, each with the
                    // next sequence number. A real server answers the client's queued Publish
                    // requests, keeps unacknowledged messages for Republish and drops them on
                    // Acknowledge. This stub has no Publish requests, acknowledgements or
                    // retransmission queue.
                    message = new NotificationMessage { SequenceNumber = ++subscription.SequenceNumber, PublishTime = DateTime.UtcNow };
                    message.NotificationData.Add(new ExtensionObject(changes));
                }
                subscription.Session.Notify(subscription.Id, message);
            }
            finally
            {
                // The timer keeps firing during a slow callback. A tick that finds the
                // subscription still publishing is skipped instead of queued, so its changes are
                // only picked up by the next tick.
                Monitor.Exit(subscription);
            }
        }

        static bool SameValue(DataValue last, DataValue current)
        {
            if (last.StatusCode.Code != current.StatusCode.Code)
                return false;
            if (last.Value is Array lastArray && current.Value is Array currentArray)
                return lastArray.Cast<object>().SequenceEqual(currentArray.Cast<object>());
            return Equals(last.Value, current.Value);
        }
        #endregion

        class ServerNode
        {
            public NodeId NodeId;
            public NodeClass NodeClass;
            public QualifiedName BrowseName;
            public LocalizedText DisplayName;
            public readonly List<ServerReference> References = new List<ServerReference>();
            public object Value;
            public NodeId DataType;
            public int ValueRank;
            public byte AccessLevel;
            public StatusCode StatusCode;
            public DateTime SourceTimestamp;
        }

        class ServerReference
        {
            public NodeId ReferenceTypeId;
            public bool IsInverse;
            public NodeId TargetId;
        }

        class ServerSession
        {
            public uint Id;
            public string Name;
            public Action<uint, NotificationMessage> Notify;
            public readonly Dictionary<uint, ServerSubscription> Subscriptions = new Dictionary<uint, ServerSubscription>();

            public void Close()
            {
                foreach (ServerSubscription subscription in Subscriptions.Values)
                    subscription.Close();
                Subscriptions.Clear();
            }
        }

        class ServerSubscription
        {
            public uint Id;
            public ServerSession Session;
            public Timer Timer;
            public uint SequenceNumber;
            public bool Closed;
            public readonly Dictionary<uint, ServerMonitoredItem> Items = new Dictionary<uint, ServerMonitoredItem>();

            public void SetInterval(int milliseconds)
            {
                Timer.Change(milliseconds, milliseconds);
            }

            public void Close()
            {
                Closed = true;
                Timer.Dispose();
            }
        }

        class ServerMonitoredItem
        {
            public uint ClientHandle;
            public NodeId NodeId;
            public uint AttributeId;
            public string IndexRange;
            public DataValue LastValue;
        }
    }
}
