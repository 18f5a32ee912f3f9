using System.Collections.Concurrent;

namespace Utilities.ExtendedClasses
{
    public delegate void ItemEnqueuedEventHandler(object sender);

    /// <summary>
    /// A ConcurrentQueue that raises ItemEnqueued after each Enqueue.
    /// </summary>
    public class NotifyingConcurrentQueue<T> : ConcurrentQueue<T>
    {
        public event ItemEnqueuedEventHandler ItemEnqueued;

        public new void Enqueue(T item)
        {
            base.Enqueue(item);
            ItemEnqueued?.Invoke(this);
        }
    }
}
