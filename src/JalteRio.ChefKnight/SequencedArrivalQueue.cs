using System.Collections.Generic;

namespace JalteRio.ChefKnight
{
    /// <summary>
    /// Commits items to their consumer in their entry order. An item may finish waiting outside this
    /// queue at any time; the queue retains only its position and commits once every earlier entry has
    /// either committed or been cancelled.
    ///
    /// This deliberately does not make each waiting step ordered: many entries may wait concurrently,
    /// then become ready in any order.
    /// </summary>
    public sealed class SequencedArrivalQueue<T>
    {
        private readonly Queue<Reservation> _pending = new();

        public int PendingCount => _pending.Count;

        /// <summary>
        /// The commit position is fixed here, so call Reserve in the order items must reach the
        /// consumer.
        /// </summary>
        public Reservation Reserve(T item)
        {
            var reservation = new Reservation(item);
            _pending.Enqueue(reservation);
            return reservation;
        }

        public void Arrive(Reservation reservation, System.Action<T> onCommitted)
        {
            // Cancelled entries are ignored, so an arrival after cancellation never commits.
            if (reservation == null || reservation.Canceled) return;

            reservation.Arrived = true;
            // Every item unblocked by this flush goes to this call's callback, including entries
            // that arrived earlier.
            Flush(onCommitted);
        }

        public void Cancel(Reservation reservation, System.Action<T> onCommitted)
        {
            if (reservation == null || reservation.Canceled) return;

            reservation.Canceled = true;
            Flush(onCommitted);
        }

        /// <summary>
        /// Commits the longest run of arrived entries at the head and drops cancelled ones. With A,
        /// B, C reserved and C arriving first, nothing commits until A arrives and B either arrives
        /// or is cancelled.
        /// </summary>
        private void Flush(System.Action<T> onCommitted)
        {
            while (_pending.Count > 0)
            {
                var reservation = _pending.Peek();
                if (reservation.Canceled)
                {
                    _pending.Dequeue();
                    continue;
                }

                if (!reservation.Arrived) break;

                _pending.Dequeue();
                onCommitted?.Invoke(reservation.Item);
            }
        }

        /// <summary>
        /// Identifies one reserved queue position.
        /// </summary>
        public sealed class Reservation
        {
            internal Reservation(T item)
            {
                Item = item;
            }

            public T Item { get; }
            internal bool Arrived { get; set; }
            internal bool Canceled { get; set; }
        }
    }
}
