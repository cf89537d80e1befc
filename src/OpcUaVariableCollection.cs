/*
 * Keeps OpcUaVariable objects in an ordered dictionary under each variable's Key, so they can be
 * found by that key or by position. Additions, removals and clears are reported through
 * CollectionChanged to an internal listener. Adding by name needs the QueryVariable delegate to be
 * set first, and then goes through the same path as adding an object. Enumeration, copying and
 * Count all read the dictionary's values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CYVIVEX.Interface.Module.OPCUA.Helpers;

namespace CYVIVEX.Interface.Module.OPCUA
{
    public class OpcUaVariableCollection : ICollection<OpcUaVariable>
    {
        internal OrderedDictionary<string, OpcUaVariable> Items { get; private set; }
        internal Func<string, OpcUaVariable> QueryVariable;

        internal event Action<Internal.VariableChangeKind, OpcUaVariable> CollectionChanged;

        internal OpcUaVariableCollection()
        {
            Items = new OrderedDictionary<string, OpcUaVariable>();
        }

        void OnCollectionChanged(Internal.VariableChangeKind action, OpcUaVariable variable)
        {
            if (CollectionChanged != null)
                CollectionChanged(action, variable);
        }

        public void Add(OpcUaVariable item)
        {
            // Stored under Key, which is the browse name with any index range appended, or the
            // node identifier when there is no browse name.
            Items[item.Key] = item;
            OnCollectionChanged(Internal.VariableChangeKind.Add, item);
        }

        public void Add(string browseName)
        {
            if (QueryVariable == null)
                throw new InvalidOperationException(
                    "No variable query handler registered - method not supported");

            var variable = QueryVariable(browseName);
            if (variable == null)
                throw new OpcUaItemNotFoundException("Variable not found on server");

            Add(variable);
        }

        public bool Remove(OpcUaVariable item)
        {
            // The event fires before removal and even when the key is absent, so listeners see
            // Remove whatever the returned result.
            OnCollectionChanged(Internal.VariableChangeKind.Remove, item);
            return Items.Remove(item.Key);
        }

        public void Clear()
        {
            // Reset passes a null variable; listeners must not dereference it.
            OnCollectionChanged(Internal.VariableChangeKind.Reset, null);
            Items.Clear();
        }

        public bool Contains(OpcUaVariable item)
        {
            return Items.ContainsValue(item);
        }

        public bool Contains(string browseName)
        {
            return Items.ContainsKey(browseName);
        }

        public OpcUaVariable this[string browseName]
        {
            get { return Items[browseName]; }
        }

        public OpcUaVariable this[int index]
        {
            get { return Items[index]; }
        }

        public void CopyTo(OpcUaVariable[] array, int arrayIndex)
        {
            Items.Values.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get
            {
                return Items.Count;
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public IEnumerator<OpcUaVariable> GetEnumerator()
        {
            return Items.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Items.Values.GetEnumerator();
        }
    }
}
