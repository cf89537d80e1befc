using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// Enumerator that locks a collection while enumerating
    /// </summary>
    /// <typeparam name="T">Type to enumerate</typeparam>
    /// <remarks>
    /// This enumerator allows enumerating in a thread-safe way
    /// if the object being enumerated supports synchronization.
    /// </remarks>
    public sealed class SafeEnumerator<T> : IEnumerator<T>, IDisposable
    {
        readonly IEnumerator<T> _iterator;
        readonly object _lock;

        /// <summary>
        /// Creates a new safe enumerator
        /// </summary>
        /// <param name="inner">Enumerator being used</param>
        /// <param name="lock">Object being synchronized</param>
        public SafeEnumerator(IEnumerator<T> inner, object @lock)
        {
            _iterator = inner;
            _lock = @lock;
            // Monitor is reentrant, so the same thread can enumerate again while holding the lock.
            Monitor.Enter(_lock);
        }

        /// <summary>
        /// Disposes the inner enumerator and realeases the lock
        /// </summary>
        public void Dispose()
        {
            _iterator.Dispose();
            Monitor.Exit(_lock);
        }

        /// <summary>
        /// Advances the enumerator to the next element of the collection.
        /// </summary>
        /// <returns>true if the enumerator was successfully advanced to the next element; false if the enumerator has passed the end of the collection.</returns>
        public bool MoveNext()
        {
            return _iterator.MoveNext();
        }

        /// <summary>
        /// Sets the enumerator to its initial position, which is before the first element in the collection.
        /// </summary>
        public void Reset()
        {
            _iterator.Reset();
        }

        /// <summary>
        /// Current element being enumerated
        /// </summary>
        public T Current
        {
            get
            {
                return _iterator.Current;
            }
        }

        /// <summary>
        /// Current element being enumerated
        /// </summary>
        object IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }
    }

    /// <summary>
    /// Holds a Monitor lock for the lifetime of a using block; Dispose must run on the thread that
    /// constructed it.
    /// </summary>
    public sealed class Lock : IDisposable
    {
        readonly object _lock;

        public Lock(object @lock)
        {
            _lock = @lock;
            Monitor.Enter(_lock);
        }

        public void Dispose()
        {
            Monitor.Exit(_lock);
        }
    }
}
