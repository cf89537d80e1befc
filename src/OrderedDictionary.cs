using System.Collections.Generic;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// A dictionary that keeps its entries in the order they were first added, so they can be
    /// read by key and by position. Setting an existing key replaces the value in its place.
    /// </summary>
    internal class OrderedDictionary<TKey, TValue>
    {
        readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();
        readonly List<TKey> _keys = new List<TKey>();

        /// <summary>
        /// A missing key throws KeyNotFoundException.
        /// </summary>
        public TValue this[TKey key]
        {
            get { return _values[key]; }
            set
            {
                if (!_values.ContainsKey(key))
                    _keys.Add(key);
                _values[key] = value;
            }
        }

        public TValue this[int index]
        {
            get { return _values[_keys[index]]; }
        }

        public int Count
        {
            get { return _keys.Count; }
        }

        /// <summary>
        /// The values in order, as a copy.
        /// </summary>
        public List<TValue> Values
        {
            get { return _keys.ConvertAll(key => _values[key]); }
        }

        public bool ContainsKey(TKey key)
        {
            return _values.ContainsKey(key);
        }

        public bool ContainsValue(TValue value)
        {
            return _values.ContainsValue(value);
        }

        public bool Remove(TKey key)
        {
            return _values.Remove(key) && _keys.Remove(key);
        }

        public void Clear()
        {
            _values.Clear();
            _keys.Clear();
        }
    }
}
