using System;
using System.Text.Json;

namespace ZenviVia.Core
{
    /// <summary>
    /// Caches one value per file last-write time; a load started before Invalidate() cannot publish
    /// its result afterward.
    /// </summary>
    public sealed class FileBackedCache<T> where T : class
    {
        private readonly object _gate = new object();
        private T _value;
        private DateTime _stamp;      // last-write time the cached value reflects
        private long _generation;     // bumped by Invalidate(); gates stale Publish()

        public bool TryGet(DateTime stamp, out T value)
        {
            lock (_gate)
            {
                // A null value never counts as a hit, even when the stamps match.
                if (_value != null && _stamp == stamp) { value = _value; return true; }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Callers capture this token before reading the file and hand it to Publish(), so an
        /// Invalidate() in between makes that result drop.
        /// </summary>
        public long BeginLoad()
        {
            lock (_gate) { return _generation; }
        }

        /// <param name="token">Must be the value BeginLoad() returned before starting this load.</param>
        /// <param name="value">Freshly-loaded value.</param>
        /// <param name="stamp">File last-write time, captured alongside the value.</param>
        public void Publish(long token, T value, DateTime stamp)
        {
            // A MinValue stamp would match the stamp Invalidate() leaves behind, so it is never
            // stored.
            if (stamp == DateTime.MinValue) return;  // guard: stat failed after a valid read; never cache at MinValue
            lock (_gate)
            {
                if (_generation != token) return;  // stale: an Invalidate() happened during this load
                _value = value;
                _stamp = stamp;
            }
        }

        public void Invalidate()
        {
            lock (_gate) { _generation++; _value = null; _stamp = DateTime.MinValue; }
        }
    }
}
