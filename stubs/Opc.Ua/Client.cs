// Stand-in for the OPC Foundation OPC UA client (Opc.Ua.Client): sessions, subscriptions,
// monitored items, browsing and the node cache, written from how the module calls them. Every
// call goes through the session's channel to the stand-in server at the endpoint URL.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Opc.Ua.StandIn;

namespace Opc.Ua.Client
{
    public class KeepAliveEventArgs : EventArgs
    {
        public KeepAliveEventArgs(ServiceResult status, ServerState currentState)
        {
            Status = status;
            CurrentState = currentState;
        }

        /// <summary>Null when the server answered.</summary>
        public ServiceResult Status { get; private set; }
        public ServerState CurrentState { get; private set; }
    }

    public delegate void KeepAliveEventHandler(Session session, KeepAliveEventArgs e);

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(Subscription subscription, NotificationMessage notificationMessage)
        {
            Subscription = subscription;
            NotificationMessage = notificationMessage;
        }

        public Subscription Subscription { get; private set; }
        public NotificationMessage NotificationMessage { get; private set; }
    }

    public delegate void NotificationEventHandler(Session session, NotificationEventArgs e);

    /// <summary>
    /// A session with a server. After Open it reads the server state every KeepAliveInterval
    /// milliseconds and raises KeepAlive with it (Unknown when the server does not answer).
    /// </summary>
    public class Session
    {
        /// <summary>Keep-alives go out at most this often.</summary>
        const int MinimumKeepAliveInterval = 100;

        readonly ISessionChannel _channel;
        readonly List<Subscription> _subscriptions = new List<Subscription>();
        readonly object _lock = new object();
        Timer _keepAliveTimer;
        int _keepAliveInterval = 1000;
        uint _sessionId;

        public Session(ISessionChannel channel, ApplicationConfiguration configuration, ConfiguredEndpoint endpoint)
        {
            _channel = channel;
            Configuration = configuration;
            ConfiguredEndpoint = endpoint;
            DefaultSubscription = new Subscription();
            NamespaceUris = new NamespaceTable(new[] { StandInServer.StandardNamespaceUri });
            TypeTree = new TypeTable();
            NodeCache = new NodeCache(this);
        }

        public ApplicationConfiguration Configuration { get; private set; }
        public ConfiguredEndpoint ConfiguredEndpoint { get; private set; }
        public DiagnosticsMasks ReturnDiagnostics { get; set; }
        public Subscription DefaultSubscription { get; set; }
        public NamespaceTable NamespaceUris { get; private set; }
        public ITypeTable TypeTree { get; private set; }
        public NodeCache NodeCache { get; private set; }

        /// <summary>True from a successful Open until Close.</summary>
        public bool Connected { get; private set; }

        public IEnumerable<Subscription> Subscriptions
        {
            get { lock (_lock) return _subscriptions.ToList(); }
        }

        /// <summary>Milliseconds between keep-alives.</summary>
        public int KeepAliveInterval
        {
            get { return _keepAliveInterval; }
            set
            {
                _keepAliveInterval = value;
                _keepAliveTimer?.Change(Period, Period);
            }
        }

        int Period
        {
            get { return Math.Max(_keepAliveInterval, MinimumKeepAliveInterval); }
        }

        public event KeepAliveEventHandler KeepAlive;
        public event NotificationEventHandler Notification;

        StandInServer Server
        {
            get { return SessionChannel.Server(_channel); }
        }

        /// <summary>
        /// Creates and activates the session on the server with the identity; throws
        /// ServiceResultException when the server is not reachable, offers no endpoint with the
        /// channel's security mode and policy, or refuses the identity.
        /// </summary>
        public void Open(string sessionName, UserIdentity identity)
        {
            StandInServer server = Server;
            _sessionId = server.CreateSession(_channel.EndpointDescription, identity ?? new UserIdentity(), sessionName, OnNotification);
            NamespaceUris = new NamespaceTable(server.NamespaceUris);
            Connected = true;
            _keepAliveTimer = new Timer(OnKeepAlive, null, Period, Period);
        }

        /// <summary>
        /// Activates the session again on the server; throws ServiceResultException when the
        /// server is not reachable or no longer has the session.
        /// </summary>
        public void Reconnect()
        {
            if (!Connected)
                throw new ServiceResultException(StatusCodes.BadSessionClosed, "The session is not open.");
            Server.ActivateSession(_sessionId);
        }

        /// <summary>
        /// Closes the session on the server, as far as the server is reachable, and stops the
        /// keep-alives; the subscriptions go with the session.
        /// </summary>
        public StatusCode Close(int timeout)
        {
            // The timeout argument is not used in this stub; the library sends it as the timeout
            // hint of the CloseSession request.
            _keepAliveTimer?.Dispose();
            _keepAliveTimer = null;
            lock (_lock) _subscriptions.Clear();
            if (!Connected)
                return StatusCodes.Good;

            Connected = false;
            try
            {
                Server.CloseSession(_sessionId);
                return StatusCodes.Good;
            }
            catch (ServiceResultException e)
            {
                return e.StatusCode;
            }
        }

        void OnKeepAlive(object state)
        {
            KeepAliveEventArgs args;
            try
            {
                var readId = new ReadValueId { NodeId = new NodeId(Variables.Server_ServerStatus_State), AttributeId = Attributes.Value };
                DataValue value = Server.Read(_sessionId, new ReadValueIdCollection { readId }, TimestampsToReturn.Neither)[0];
                args = StatusCode.IsGood(value.StatusCode)
                    ? new KeepAliveEventArgs(null, (ServerState)(int)value.Value)
                    : new KeepAliveEventArgs(new ServiceResult(value.StatusCode), ServerState.Unknown);
            }
            catch (ServiceResultException e)
            {
                args = new KeepAliveEventArgs(e.Result, ServerState.Unknown);
            }

            if (_keepAliveTimer != null)
                KeepAlive?.Invoke(this, args);
        }

        void OnNotification(uint subscriptionId, NotificationMessage message)
        {
            Subscription subscription;
            lock (_lock) subscription = _subscriptions.FirstOrDefault(s => s.Created && s.Id == subscriptionId);
            if (subscription != null)
                Notification?.Invoke(this, new NotificationEventArgs(subscription, message));
        }

        public ResponseHeader Read(
            RequestHeader requestHeader,
            double maxAge,
            TimestampsToReturn timestampsToReturn,
            ReadValueIdCollection nodesToRead,
            out DataValueCollection results,
            out DiagnosticInfoCollection diagnosticInfos)
        {
            // In this stub, requestHeader and maxAge are not passed on, unlike the library, which
            // sends both in the Read request. The diagnostics always come back empty, and the
            // response header carries the client's current time rather than the server's response
            // header.
            results = Server.Read(_sessionId, nodesToRead, timestampsToReturn);
            diagnosticInfos = new DiagnosticInfoCollection();
            return new ResponseHeader { Timestamp = DateTime.UtcNow };
        }

        public ResponseHeader Write(
            RequestHeader requestHeader,
            WriteValueCollection nodesToWrite,
            out StatusCodeCollection results,
            out DiagnosticInfoCollection diagnosticInfos)
        {
            // requestHeader is not used here, and diagnosticInfos always comes back empty. The
            // library sends the header with the Write request and returns the diagnostics the
            // server reports.
            results = Server.Write(_sessionId, nodesToWrite);
            diagnosticInfos = new DiagnosticInfoCollection();
            return new ResponseHeader { Timestamp = DateTime.UtcNow };
        }

        public ResponseHeader TranslateBrowsePathsToNodeIds(
            RequestHeader requestHeader,
            BrowsePathCollection browsePaths,
            out BrowsePathResultCollection results,
            out DiagnosticInfoCollection diagnosticInfos)
        {
            // As with Read and Write, requestHeader is not passed on in this stub. The diagnostics
            // are always empty rather than taken from the server's response.
            results = Server.TranslateBrowsePaths(_sessionId, browsePaths);
            diagnosticInfos = new DiagnosticInfoCollection();
            return new ResponseHeader { Timestamp = DateTime.UtcNow };
        }

        internal ReferenceDescriptionCollection Browse(NodeId nodeId, NodeId referenceTypeId)
        {
            return Server.Browse(_sessionId, nodeId, referenceTypeId);
        }

        /// <summary>Adds the subscription to the session; Create makes it on the server.</summary>
        public bool AddSubscription(Subscription subscription)
        {
            lock (_lock)
            {
                if (_subscriptions.Contains(subscription))
                    return false;
                subscription.Session = this;
                _subscriptions.Add(subscription);
                return true;
            }
        }

        /// <summary>Deletes the subscription on the server and takes it from the session.</summary>
        public bool RemoveSubscription(Subscription subscription)
        {
            lock (_lock)
            {
                if (!_subscriptions.Contains(subscription))
                    return false;
            }
            if (subscription.Created)
                subscription.Delete();
            lock (_lock) _subscriptions.Remove(subscription);
            subscription.Session = null;
            return true;
        }

        internal uint CreateSubscription(Subscription subscription)
        {
            return Server.CreateSubscription(_sessionId, subscription.PublishingInterval);
        }

        internal void ModifySubscription(Subscription subscription)
        {
            // Only PublishingInterval is sent on modify; the library's ModifySubscription request
            // also carries the keep-alive, lifetime and notification counts.
            Server.ModifySubscription(_sessionId, subscription.Id, subscription.PublishingInterval);
        }

        internal void DeleteSubscription(Subscription subscription)
        {
            Server.DeleteSubscription(_sessionId, subscription.Id);
        }

        internal StatusCode CreateMonitoredItem(Subscription subscription, MonitoredItem item, out uint monitoredItemId)
        {
            // MonitoringMode, SamplingInterval, QueueSize and DiscardOldest are not sent in this
            // stub. The library passes the mode and these monitoring parameters to the server when
            // it creates the item.
            return Server.CreateMonitoredItem(_sessionId, subscription.Id, item.ClientHandle, item.StartNodeId, item.AttributeId, item.IndexRange, out monitoredItemId);
        }

        internal void DeleteMonitoredItem(Subscription subscription, MonitoredItem item)
        {
            Server.DeleteMonitoredItem(_sessionId, subscription.Id, item.Status.Id);
        }
    }

    /// <summary>
    /// Knows the standard hierarchical reference types by browse name.
    /// </summary>
    class TypeTable : ITypeTable
    {
        public NodeId FindReferenceType(QualifiedName browseName)
        {
            if (browseName.NamespaceIndex != 0)
                return null;
            var field = typeof(ReferenceTypes).GetField(browseName.Name);
            return field != null ? new NodeId((uint)field.GetValue(null)) : null;
        }
    }

    /// <summary>
    /// A subscription: made on the server by Create, changed by Modify, and given its monitored
    /// items by AddItem/RemoveItem and ApplyChanges.
    /// </summary>
    public class Subscription
    {
        readonly List<MonitoredItem> _items = new List<MonitoredItem>();
        readonly List<MonitoredItem> _removed = new List<MonitoredItem>();

        public Subscription()
        {
            DisplayName = "Subscription";
            PublishingEnabled = true;
            PublishingInterval = 1000;
            KeepAliveCount = 10;
            LifetimeCount = 1000;
            DefaultItem = new MonitoredItem();
        }

        /// <summary>Copies the template's settings.</summary>
        public Subscription(Subscription template) : this()
        {
            if (template != null)
            {
                DisplayName = template.DisplayName;
                PublishingEnabled = template.PublishingEnabled;
                PublishingInterval = template.PublishingInterval;
                KeepAliveCount = template.KeepAliveCount;
                LifetimeCount = template.LifetimeCount;
                MaxNotificationsPerPublish = template.MaxNotificationsPerPublish;
                DefaultItem = new MonitoredItem(template.DefaultItem);
            }
        }

        public string DisplayName { get; set; }
        public bool PublishingEnabled { get; set; }
        public int PublishingInterval { get; set; }
        public uint KeepAliveCount { get; set; }
        public uint LifetimeCount { get; set; }
        public uint MaxNotificationsPerPublish { get; set; }
        public MonitoredItem DefaultItem { get; set; }
        public Session Session { get; internal set; }
        public uint Id { get; private set; }
        public bool Created { get; private set; }

        public void Create()
        {
            Id = RequireSession().CreateSubscription(this);
            Created = true;
        }

        public void Modify()
        {
            RequireSession().ModifySubscription(this);
        }

        internal void Delete()
        {
            Created = false;
            Session.DeleteSubscription(this);
        }

        Session RequireSession()
        {
            if (Session == null)
                throw new ServiceResultException(StatusCodes.BadSubscriptionIdInvalid, "The subscription belongs to no session.");
            return Session;
        }

        public void AddItem(MonitoredItem monitoredItem)
        {
            lock (_items)
            {
                if (!_items.Contains(monitoredItem))
                    _items.Add(monitoredItem);
            }
        }

        public void RemoveItem(MonitoredItem monitoredItem)
        {
            if (monitoredItem == null)
                throw new ArgumentNullException(nameof(monitoredItem));
            lock (_items)
            {
                if (_items.Remove(monitoredItem) && monitoredItem.Status.Created)
                    _removed.Add(monitoredItem);
            }
        }

        /// <summary>
        /// Creates the added items on the server and deletes the removed ones. An item the server
        /// refuses gets the reason in Status.Error and stays uncreated.
        /// </summary>
        public void ApplyChanges()
        {
            Session session = RequireSession();
            List<MonitoredItem> added, removed;
            lock (_items)
            {
                added = _items.Where(i => !i.Status.Created).ToList();
                removed = _removed.ToList();
                _removed.Clear();
            }

            foreach (MonitoredItem item in removed)
            {
                session.DeleteMonitoredItem(this, item);
                item.Status.Created = false;
            }

            foreach (MonitoredItem item in added)
            {
                StatusCode status = session.CreateMonitoredItem(this, item, out uint id);
                item.Status.Id = id;
                item.Status.Created = StatusCode.IsGood(status);
                item.Status.Error = item.Status.Created ? null : new ServiceResult(status);
            }
        }

        public MonitoredItem FindItemByClientHandle(uint clientHandle)
        {
            lock (_items) return _items.FirstOrDefault(i => i.ClientHandle == clientHandle);
        }
    }

    public class MonitoredItemStatus
    {
        public uint Id { get; internal set; }
        public bool Created { get; internal set; }

        /// <summary>Why the server refused the item; null when it did not.</summary>
        public ServiceResult Error { get; internal set; }
    }

    /// <summary>
    /// An attribute of a node that a subscription watches; its changes reach the session's
    /// Notification event under the item's client handle.
    /// </summary>
    public class MonitoredItem
    {
        static int _lastClientHandle;

        public MonitoredItem()
        {
            ClientHandle = (uint)Interlocked.Increment(ref _lastClientHandle);
            AttributeId = Attributes.Value;
            MonitoringMode = MonitoringMode.Reporting;
            SamplingInterval = -1;
            DiscardOldest = true;
            Status = new MonitoredItemStatus();
        }

        /// <summary>Copies the template's settings; the item gets its own client handle.</summary>
        public MonitoredItem(MonitoredItem template) : this()
        {
            if (template != null)
            {
                StartNodeId = template.StartNodeId;
                AttributeId = template.AttributeId;
                IndexRange = template.IndexRange;
                MonitoringMode = template.MonitoringMode;
                SamplingInterval = template.SamplingInterval;
                QueueSize = template.QueueSize;
                DiscardOldest = template.DiscardOldest;
                Handle = template.Handle;
            }
        }

        public uint ClientHandle { get; private set; }
        public NodeId StartNodeId { get; set; }
        public uint AttributeId { get; set; }
        public string IndexRange { get; set; }
        public MonitoringMode MonitoringMode { get; set; }
        public int SamplingInterval { get; set; }
        public uint QueueSize { get; set; }
        public bool DiscardOldest { get; set; }
        public object Handle { get; set; }
        public MonitoredItemStatus Status { get; private set; }
    }

    /// <summary>
    /// Browses the server's address space along one reference type and its subtypes.
    /// </summary>
    public class Browser
    {
        readonly Session _session;

        public Browser(Session session)
        {
            _session = session;
            ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences;
        }

        public NodeId ReferenceTypeId { get; set; }

        /// <summary>
        /// The forward references of the node; throws ServiceResultException when the node is
        /// unknown.
        /// </summary>
        public ReferenceDescriptionCollection Browse(NodeId nodeId)
        {
            // This stub offers no BrowseDirection, IncludeSubtypes or NodeClassMask settings, so a
            // browse always gives forward references with subtypes included. The library's Browser
            // lets the caller set each of these.
            return _session.Browse(nodeId, ReferenceTypeId);
        }
    }

    /// <summary>
    /// Nodes read from the server once and kept.
    /// </summary>
    public class NodeCache
    {
        readonly Session _session;
        readonly Dictionary<NodeId, INode> _nodes = new Dictionary<NodeId, INode>();

        internal NodeCache(Session session)
        {
            _session = session;
        }

        /// <summary>The node, or null when the server does not have it.</summary>
        public INode Find(NodeId nodeId)
        {
            lock (_nodes)
            {
                if (_nodes.TryGetValue(nodeId, out INode cached))
                    return cached;
            }

            var readIds = new ReadValueIdCollection();
            foreach (uint attribute in new[] { Attributes.NodeClass, Attributes.BrowseName, Attributes.DisplayName })
                readIds.Add(new ReadValueId { NodeId = nodeId, AttributeId = attribute });
            _session.Read(null, 0, TimestampsToReturn.Neither, readIds, out DataValueCollection values, out _);
            if (values.Any(v => StatusCode.IsBad(v.StatusCode)))
                return null;

            var node = new Node
            {
                NodeId = nodeId,
                NodeClass = (NodeClass)(int)values[0].Value,
                BrowseName = (QualifiedName)values[1].Value,
                DisplayName = (LocalizedText)values[2].Value
            };
            lock (_nodes) _nodes[nodeId] = node;
            return node;
        }
    }
}
