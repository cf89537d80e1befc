using System;
using System.Collections;
using System.Collections.Generic;
using Opc.Ua.Client;
using CYVIVEX.Interface.Module.OPCUA.Internal;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>A collection of <see cref="OpcUaVariable"/> objects in an <see cref="OpcUaSubscription"/>.</summary>
    public class OpcUaSubscriptionItemCollection : ICollection<OpcUaVariable>
    {
        /// <summary>
        /// Maps each variable to its monitored item; the value is null until the subscription has
        /// created that item.
        /// </summary>
        internal Dictionary<OpcUaVariable, MonitoredItem> Items { get; private set; }

        /// <summary>
        /// Raised while the lock is held, so a handler that throws stops the change from being
        /// stored.
        /// </summary>
        internal event Action<SubscriptionChangeKind, OpcUaVariable, MonitoredItem> CollectionChanged;

        private readonly object _lock = new object();

        internal OpcUaSubscriptionItemCollection()
        {
            Items = new Dictionary<OpcUaVariable, MonitoredItem>();
        }

        /// <summary>Locks the collection.</summary>
        public Lock Lock()
        {
            // Lets a caller hold the same lock as the collection methods and the enumerators over
            // several calls.
            return new Lock(_lock);
        }

        private void OnCollectionChanged(SubscriptionChangeKind action, OpcUaVariable notifier, MonitoredItem monitoredItem)
        {
            var collectionChanged = CollectionChanged;

            if (collectionChanged != null)
            {
                collectionChanged(action, notifier, monitoredItem);
            }
        }

        /// <summary>Adds a variable to the collection.</summary>
        /// <param name="item">An <see cref="OpcUaVariable"/>.</param>
        public void Add(OpcUaVariable item)
        {
            lock (_lock)
            {
                // A duplicate is not added again; only an Update notice is raised for it.
                if (Items.TryGetValue(item, out var monitoredItem))
                {
                    OnCollectionChanged(SubscriptionChangeKind.Update, item, monitoredItem);

                    return;
                }

                // The null placeholder comes first so the Add handler can store its monitored item
                // under this key.
                Items.Add(item, null);

                // If the handler throws, the key stays with a null value.
                OnCollectionChanged(SubscriptionChangeKind.Add, item, null);
            }
        }

        /// <summary>Removes the specified item from the collection.</summary>
        public bool Remove(OpcUaVariable item)
        {
            lock (_lock)
            {
                if (Items.TryGetValue(item, out var monitoredItem))
                {
                    // The handler runs before removal, so a failed server removal keeps the
                    // variable in the collection.
                    OnCollectionChanged(SubscriptionChangeKind.Remove, item, monitoredItem);

                    return Items.Remove(item);
                }
            }

            return false;
        }

        /// <summary>Removes all items from the collection.</summary>
        public void Clear()
        {
            lock (_lock)
            {
                // The handler sees the full dictionary before it is emptied; a throw leaves the
                // entries in place.
                OnCollectionChanged(SubscriptionChangeKind.Reset, null, null);

                Items.Clear();
            }
        }

        /// <summary>Determines whether the collection contains a specific value.</summary>
        public bool Contains(OpcUaVariable item)
        {
            lock (_lock)
            {
                return Items.ContainsKey(item);
            }
        }

        /// <summary>Copies the elements of the collection to an array, starting at a particular array index.</summary>
        /// <param name="array">The destination <see cref="Array"/>.</param>
        /// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
        public void CopyTo(OpcUaVariable[] array, int arrayIndex)
        {
            lock (_lock)
            {
                Items.Keys.CopyTo(array, arrayIndex);
            }
        }

        /// <summary>Gets the number of variables in the collection.</summary>
        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return Items.Count;
                }
            }
        }

        /// <summary>Always returns false. The <see cref="Add"/> method is always allowed.</summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>Returns an enumerator that iterates through the collection.</summary>
        public IEnumerator<OpcUaVariable> GetEnumerator()
        {
            // The enumerator takes the lock; this assumes SafeEnumerator holds it until disposed,
            // so a foreach must finish before other threads can change the collection.
            return new SafeEnumerator<OpcUaVariable>(Items.Keys.GetEnumerator(), _lock);
        }

        /// <summary>Returns an enumerator that iterates through the collection.</summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return new SafeEnumerator<OpcUaVariable>(Items.Keys.GetEnumerator(), _lock);
        }
    }
}
