using System;
using CYVIVEX.Interface.Module.OPCUA.Helpers;
using Opc.Ua;
using Opc.Ua.Client;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// An <see href="https://reference.opcfoundation.org/v104/Core/docs/Part3/5.14/">OPC UA subscription</see> for monitoring item value changes.
    /// </summary>
    public sealed class OpcUaSubscription : IDisposable
    {
        /// <summary>
        /// Cached so the interval survives a reconnect; the getter refreshes it from the live
        /// subscription when one exists.
        /// </summary>
        private TimeSpan _publishingInterval;
        private string _displayName;

        internal OpcUaServerConnection Connection { get; set; }

        internal Subscription InnerSubscription { get; set; }

        /// <summary>Gets/sets the <see href="https://reference.opcfoundation.org/v104/Core/docs/Part4/5.13.2/#5.13.2.2.3/">item publishing interval</see>.</summary>
        /// <value>The <see cref="TimeSpan"/> publishing interval for monitored items in the subscription.</value>
        public TimeSpan PublishingInterval
        {
            // Reads the server-side value when connected, so the cache follows what the library
            // holds, e.g. a revised interval.
            get
            {
                var subscription = InnerSubscription;

                if (subscription != null)
                {
                    _publishingInterval = TimeSpan.FromMilliseconds(subscription.PublishingInterval);
                }

                return _publishingInterval;
            }
            set
            {
                // The cache is written first, so the new value is kept even when there is no inner
                // subscription or Modify throws.
                _publishingInterval = value;

                var subscription = InnerSubscription;

                if (subscription != null)
                {
                    try
                    {
                        // Fractions of a millisecond are truncated, e.g. 1.9 ms becomes 1 ms.
                        subscription.PublishingInterval = (int)value.TotalMilliseconds;

                        subscription.Modify();
                    }
                    catch (ServiceResultException ex)
                    {
                        throw new OpcUaOperationFailedException("Could modify subscription: " + ex.Message, ex);
                    }
                }
            }
        }

        /// <summary>Gets/sets the subscription display name.</summary>
        public string DisplayName
        {
            get
            {
                var subscription = InnerSubscription;

                if (subscription != null)
                {
                    _displayName = subscription.DisplayName;
                }

                return _displayName;
            }
            set
            {
                // Stored before the server call so UpdateAfterReconnection recreates the
                // subscription under this name.
                _displayName = value;

                var subscription = InnerSubscription;

                if (subscription != null)
                {
                    try
                    {
                        subscription.DisplayName = value;

                        subscription.Modify();
                    }
                    catch (ServiceResultException ex)
                    {
                        throw new OpcUaOperationFailedException("Could modify subscription: " + ex.Message, ex);
                    }
                }
            }
        }

        /// <summary>Gets the collection of monitored items in the subscription.</summary>
        /// <value>An <see cref="OpcUaSubscriptionItemCollection"/> containing the monitored items.</value>
        public OpcUaSubscriptionItemCollection Items { get; private set; }

        /// <summary>
        /// The constructor registers the subscription on the server at once under the name
        /// "Subscription", which a reconnection keeps until DisplayName is set.
        /// </summary>
        internal OpcUaSubscription(OpcUaServerConnection connection, TimeSpan publishingInterval)
        {
            Connection = connection;

            _publishingInterval = publishingInterval;

            _displayName = "Subscription";
            InnerSubscription = connection.Server.AddSubscription(publishingInterval, _displayName);

            Items = new OpcUaSubscriptionItemCollection();

            Items.CollectionChanged += Items_CollectionChanged;
        }

        /// <summary>
        /// Rebuilds the server subscription from the cached interval and name, then re-adds every
        /// variable in Items.
        /// </summary>
        internal void UpdateAfterReconnection()
        {
            // The previous inner subscription is replaced without being removed.
            InnerSubscription = Connection.Server.AddSubscription(_publishingInterval, _displayName);

            // The new monitored items replace the earlier ones in Items.Items, so a later removal
            // removes the live item.
            foreach (var variable in Items)
            {
                // The publishing interval also serves as the sampling rate, matching the Add path.
                Items.Items[variable] = AddMonitoredItem(variable, _publishingInterval);
            }
        }

        /// <summary>Removes this subscription from the server.</summary>
        public void Remove()
        {
            // Local copies are taken so a concurrent change of the properties cannot give a null
            // between the check and the use.
            var connection = Connection;

            if (connection != null)
            {
                var innerSubscription = InnerSubscription;

                if (innerSubscription != null)
                {
                    try
                    {
                        connection.Server.RemoveSubscription(innerSubscription);

                        // Cleared only after a successful server removal; on failure the exception
                        // leaves Connection and InnerSubscription set.
                        InnerSubscription = null;
                    }
                    catch (ServiceResultException ex)
                    {
                        throw new OpcUaOperationFailedException("Could remove subscription: " + ex.Message, ex);
                    }
                }

                // The connection forgets this subscription even when there was no inner
                // subscription to remove.
                connection.RemoveSubscription(this);

                Connection = null;
            }
        }

        /// <summary>Removes this subscription from the server, ignoring any errors.</summary>
        public void Dispose()
        {
            // Dispose does nothing once Remove has cleared Connection, so repeated calls are
            // harmless.
            if (Connection != null)
            {
                Util.IgnoreExceptions(Remove);
            }
        }

        /// <summary>
        /// Called under the collection lock, so all monitored-item changes here run while other
        /// collection calls wait.
        /// </summary>
        private void Items_CollectionChanged(Internal.SubscriptionChangeKind action, OpcUaVariable variable, MonitoredItem item)
        {
            switch (action)
            {
                // Update is not handled, so re-adding a known variable leaves its monitored item
                // unchanged.
                case Internal.SubscriptionChangeKind.Add:

                    // Replaces the null placeholder that Add put in the dictionary with the item
                    // created on the server.
                    Items.Items[variable] = AddMonitoredItem(variable, PublishingInterval);

                    break;

                case Internal.SubscriptionChangeKind.Reset:

                    // Entries may still be null if AddMonitoredItem threw earlier.
                    foreach (var monitoredItem in Items.Items.Values)
                    {
                        RemoveMonitoredItem(monitoredItem);
                    }

                    break;

                case Internal.SubscriptionChangeKind.Remove:

                    RemoveMonitoredItem(item);

                    break;
            }
        }

        /// <summary>
        /// Creates one monitored item for the value attribute of the variable and applies it at
        /// once; throws when the server reports a bad status.
        /// </summary>
        private MonitoredItem AddMonitoredItem(OpcUaVariable variable, TimeSpan samplingRate)
        {
            // Starts from the subscription's default item so settings not given here come from its
            // defaults.
            var monitoredItem = new MonitoredItem(InnerSubscription.DefaultItem)
            {
                StartNodeId = Connection.Server.ExpandedNodeIdToNodeId(variable.NodeId),
                AttributeId = Attributes.Value,
                IndexRange = variable.IndexRange != null ? variable.IndexRange.ToStringWithoutBrackets() : null,
                MonitoringMode = MonitoringMode.Reporting, //Sample/Distribute message, but do not queue them.
                SamplingInterval = (int)samplingRate.TotalMilliseconds,
                QueueSize = 1, //Contains the latest known state of the variable
                DiscardOldest = false,
                Handle = new Action<DataValue>(variable.OnDataChangeNotification)
            };

            // AddItem only queues the item; ApplyChanges sends it to the server.
            try
            {
                InnerSubscription.AddItem(monitoredItem);
                InnerSubscription.ApplyChanges();
            }
            catch (ServiceResultException ex)
            {
                throw new OpcUaOperationFailedException("Could not add monitored item: " + ex.Message, ex);
            }

            // ApplyChanges can succeed while this single item is rejected, so its own status must
            // be checked.
            var error = monitoredItem.Status.Error;

            if (error != null && StatusCode.IsBad(error.StatusCode))
            {
                // the refused item leaves the subscription, so no later ApplyChanges creates it
                InnerSubscription.RemoveItem(monitoredItem);
                throw new OpcUaOperationFailedException("Creation of monitored data item failed", ServiceResultException.Create(error.StatusCode.Code, "Creation of data monitored item failed"));
            }

            return monitoredItem;
        }

        /// <summary>
        /// Throws OpcUaOperationFailedException when the server call fails. A null item, the
        /// placeholder of one whose creation failed, has nothing to remove.
        /// </summary>
        private void RemoveMonitoredItem(MonitoredItem monitoredItem)
        {
            if (monitoredItem == null)
                return;

            try
            {
                InnerSubscription.RemoveItem(monitoredItem);
                InnerSubscription.ApplyChanges();
            }
            catch (ServiceResultException ex)
            {
                throw new OpcUaOperationFailedException("Could remove monitored item: " + ex.Message, ex);
            }
        }
    }
}
