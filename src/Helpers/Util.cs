using System;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

using Opc.Ua;

namespace CYVIVEX.Interface.Module.OPCUA.Helpers
{
    /// <summary>
    /// Joins appended items with a separator and returns Default when nothing was appended.
    /// </summary>
    class ListStringBuilder
    {
        private StringBuilder _sb = new StringBuilder();
        private readonly string _separator;

        public string Default { get; set; }

        public ListStringBuilder()
            : this(", ")
        {
        }

        public ListStringBuilder(string separator)
        {
            _separator = separator;
        }

        public void Append(string text)
        {
            if (_sb.Length > 0) _sb.Append(_separator);
            _sb.Append(text);
        }

        public void AppendFormat(string format, params object[] args)
        {
            if (_sb.Length > 0) _sb.Append(_separator);
            _sb.Append(string.Format(format, args));
        }

        /// <summary>
        /// Replaces everything appended so far; later appends are separated from this text.
        /// </summary>
        public void Set(string text)
        {
            _sb.Clear();
            _sb.Append(text);
        }

        public override string ToString()
        {
            if (_sb.Length == 0)
                return Default;
            return _sb.ToString();
        }
    }

    /// <summary>
    /// Carries the missing key so callers can report which lookup failed.
    /// </summary>
    [Serializable]
    class KnownKeyNotFoundException : KeyNotFoundException
    {
        public object Key { get; private set; }

        public KnownKeyNotFoundException(object key, string message)
            : base(message)
        {
            Key = key;
        }

        public KnownKeyNotFoundException(object key, string message, Exception innerException)
            : base(message, innerException)
        {
            Key = key;
        }
    }


    public static class Util
    {
        public static string FormatWith(this string formatString, params object[] arguments)
        {
            return string.Format(formatString, arguments);
        }

        /// <summary>
        /// Gets the value associated with the specified key (throws exception if key is not found)
        /// </summary>
        /// <returns>Value of dictionary entry</returns>
        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            try
            {
                return dictionary[key];
            }
            catch (KeyNotFoundException knfe)
            {
                throw new KnownKeyNotFoundException(key, "Key not found", knfe);
            }
        }

        /// <summary>
        /// Splits "a=1; b ; c=" into (a,1), (b,null), (c,""); only the first '=' separates, and an
        /// empty input yields one empty key.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> SplitKeyValueList(string keyValueList)
        {
            foreach (var entry in keyValueList.Split(';'))
            {
                var idx = entry.IndexOf('=');
                if (idx >= 0)
                {
                    yield return new KeyValuePair<string, string>(entry.Substring(0, idx).Trim(), entry.Substring(idx + 1).Trim());
                }
                else
                {
                    yield return new KeyValuePair<string, string>(entry.Trim(), null);
                }
            }
        }

        /// <summary>
        /// Ignores all exceptions thrown by callback code
        /// </summary>
        /// <param name="codeBlock">Delegate with code to execute</param>
        public static void IgnoreExceptions(Action codeBlock)
        {
            try
            {
                codeBlock();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unboxes wrapped extension object into specific type or direct object
        /// </summary>
        /// <typeparam name="TResult">Type to cast to</typeparam>
        /// <param name="obj">Object to unbox</param>
        /// <returns>The unboxed object or <c>null</c> if the cast fails</returns>
        public static TResult UnboxExtensionObject<TResult>(this object obj) where TResult : class
        {
            var src = obj as TResult;
            if (src != null) return src;
            var ext = obj as ExtensionObject;
            if (ext != null)
                return ext.Body as TResult;
            return null;
        }

        /// <summary>
        /// Validates and adds read value id collection
        /// </summary>
        /// <param name="collection">Collection being updated</param>
        /// <param name="valueId">Attribute read id being added</param>
        /// <exception cref="Opc.Ua.ServiceResultException">If the read id is invalid the the OPC UA
        /// framework will throw an appropiate exception</exception>
        public static void ValidateAndAdd(this ReadValueIdCollection collection, ReadValueId valueId)
        {
            // Validate returns null for a valid entry; only a non-good result aborts the add.
            var result = ReadValueId.Validate(valueId);
            if (result != null && StatusCode.IsNotGood(result.StatusCode))
                throw new ServiceResultException(result);

            collection.Add(valueId);
        }

        /// <summary>
        /// Validates and adds write value collection
        /// </summary>
        /// <param name="collection">Collection being updated</param>
        /// <param name="valueId">Attribute write value being added</param>
        /// <exception cref="Opc.Ua.ServiceResultException">If the write value is invalid the the OPC UA
        /// framework will throw an appropiate exception</exception>
        public static void ValidateAndAdd(this WriteValueCollection collection, WriteValue valueId)
        {
            var result = WriteValue.Validate(valueId);
            if (result != null && StatusCode.IsNotGood(result.StatusCode))
                throw new ServiceResultException(result);

            collection.Add(valueId);
        }

        /// <summary>
        /// Null-safe comparison of objects
        /// </summary>
        /// <param name="obj">First object</param>
        /// <param name="other">Second object</param>
        /// <returns>true if the object being queried is equal to the other object</returns>
        internal static bool SafeEquals(this object obj, object other)
        {
            // Two nulls count as equal; otherwise the first object's Equals decides.
            if (obj == null && other == null)
                return true;

            if(obj == null || other == null)
                return false;

            return obj.Equals(other);
        }

        /// <summary>
        /// Converts an existing array of one type into another type
        /// </summary>
        /// <param name="source">Source array to convert</param>
        /// <param name="convert">Conversion function</param>
        /// <typeparam name="TFromType">The type being converted from</typeparam>
        /// <typeparam name="TToType">The type being converted to</typeparam>
        /// <returns>The converted array</returns>
        public static Array ConvertArray<TFromType, TToType>(Array source, Func<TFromType, TToType> convert)
        {
            var rank = source.Rank;
            var lowerBounds = new int[rank];
            var lengths = new int[rank];
            for (var i = 0; i < rank; i++)
            {
                lowerBounds[i] = source.GetLowerBound(i);
                lengths[i] = source.GetLength(i);
            }
            var target = Array.CreateInstance(typeof(TToType), lengths, lowerBounds);
            var index = new int[rank];
            // A rank of zero cannot occur for a real array; the guard keeps rank - 1 non-negative.
            if (rank>0)
                ConvertArrayElements(source, target, rank - 1, ref index, lowerBounds, lengths, convert);
            return target;
        }

        /// <summary>
        /// Recurses from the last dimension down, filling one index slot per level and converting
        /// elements at dimension 0.
        /// </summary>
        private static void ConvertArrayElements<TFromType, TToType>(Array source, Array target,
            int rank, ref int[] index, int[] lbounds, int[] lengths,
            Func<TFromType, TToType> convert)
        {
            int lb = lbounds[rank];
            int ub = lbounds[rank] + lengths[rank];
            if (rank == 0)
            {
                for (int i = lb; i < ub; i++)
                {
                    index[rank] = i;
                    target.SetValue(convert((TFromType)source.GetValue(index)), index);
                }
            }
            else
            {
                for (int i = lb; i < ub; i++)
                {
                    index[rank] = i;
                    ConvertArrayElements(source, target, rank - 1, ref index, lbounds, lengths, convert);
                }
            }
        }
    }
}
