/*
 * Fixed-size ring that keeps the newest Capacity items and overwrites the oldest once full. Every
 * read and write runs under one private lock. Items live in _buffer from _start onward, wrapping
 * modulo _capacity, so logical position i maps to slot (_start + i) % _capacity in the indexer and
 * in each copy or search method. Reads return items in new lists, and enumeration walks such a
 * list, so callers never see the array change under them.
 */
namespace PelreTo.Helpers.Core
{
    /// <summary>
    /// Thread-safe generic circular buffer implementation
    /// Replaces duplicate CircularBuffer implementations across the codebase
    /// </summary>
    /// <typeparam name="T">Type of items stored in the buffer</typeparam>
    public class CircularBuffer<T> : IEnumerable<T>
    {
        /// <summary>
        /// Slots outside the live window hold stale or default values and are never read.
        /// </summary>
        private readonly T[] _buffer;
        private readonly int _capacity;
        /// <summary>
        /// Physical slot of the oldest item; it moves only when a full buffer is written to, or on
        /// Clear.
        /// </summary>
        private int _start;
        private int _count;
        private readonly object _lock = new object();

        public int Count { get { lock (_lock) return _count; } }
        public int Capacity => _capacity;
        public bool IsFull { get { lock (_lock) return _count == _capacity; } }

        public CircularBuffer(int capacity)
        {
            if (capacity <= 0)
                throw new ArgumentException("Capacity must be greater than 0", nameof(capacity));

            _capacity = capacity;
            _buffer = new T[capacity];
        }

        public void Add(T item)
        {
            lock (_lock)
            {
                // Writes one past the newest item. Example with capacity 3, _start 0 and _count 3:
                // end is 3 % 3 = 0, so the oldest slot is overwritten and _start advances to 1,
                // which makes the former second item the oldest.
                var end = (_start + _count) % _capacity;
                _buffer[end] = item;

                if (_count < _capacity)
                    _count++;
                else
                    _start = (_start + 1) % _capacity;
            }
        }

        public void AddRange(IEnumerable<T> items)
        {
            // Each item takes the lock on its own, so Adds from other threads may interleave with
            // a range. Only the last Capacity items of a long range survive.
            foreach (var item in items)
            {
                Add(item);
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _start = 0;
                _count = 0;
                // Resetting the slots to default drops references to old items instead of leaving
                // them reachable from the array.
                Array.Clear(_buffer, 0, _capacity);
            }
        }

        /// <summary>
        /// Get item at specific index (0 = oldest, Count-1 = newest)
        /// </summary>
        public T this[int index]
        {
            get
            {
                lock (_lock)
                {
                    if (index < 0 || index >= _count)
                        throw new ArgumentOutOfRangeException(nameof(index));

                    var bufferIndex = (_start + index) % _capacity;
                    return _buffer[bufferIndex];
                }
            }
        }

        /// <summary>
        /// Convert to list - thread-safe snapshot
        /// </summary>
        public List<T> ToList()
        {
            lock (_lock)
            {
                var result = new List<T>(_count);
                for (int i = 0; i < _count; i++)
                {
                    var index = (_start + i) % _capacity;
                    result.Add(_buffer[index]);
                }
                return result;
            }
        }

        /// <summary>
        /// Get the last N items (most recent)
        /// </summary>
        public List<T> GetLast(int count)
        {
            lock (_lock)
            {
                // A count above the stored number is clamped, so asking for 10 of 4 returns all 4,
                // oldest to newest. A negative count makes the List constructor throw.
                count = Math.Min(count, _count);
                var result = new List<T>(count);

                for (int i = _count - count; i < _count; i++)
                {
                    var index = (_start + i) % _capacity;
                    result.Add(_buffer[index]);
                }

                return result;
            }
        }

        /// <summary>
        /// Find items matching a predicate
        /// </summary>
        public List<T> Where(Func<T, bool> predicate)
        {
            // The predicate runs while the lock is held, so Adds on other threads wait until the
            // scan ends.
            lock (_lock)
            {
                var result = new List<T>();

                for (int i = 0; i < _count; i++)
                {
                    var index = (_start + i) % _capacity;
                    if (predicate(_buffer[index]))
                        result.Add(_buffer[index]);
                }

                return result;
            }
        }

        /// <summary>
        /// Count items matching a condition
        /// </summary>
        public int CountWhere(Func<T, bool> predicate)
        {
            lock (_lock)
            {
                var result = 0;

                for (int i = 0; i < _count; i++)
                {
                    var index = (_start + i) % _capacity;
                    if (predicate(_buffer[index]))
                        result++;
                }

                return result;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Enumerates a copy, so adding to the buffer during a foreach neither throws nor
            // changes what the loop sees.
            return ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
