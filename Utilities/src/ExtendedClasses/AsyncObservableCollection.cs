using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace Utilities.ExtendedClasses
{
    /// <summary>
    /// An ObservableCollection that raises its events on the SynchronizationContext it was made on (inline when
    /// there is none), so a collection changed from a worker thread can be bound to a window.
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        private readonly SynchronizationContext m_Context = SynchronizationContext.Current;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            Raise(() => base.OnCollectionChanged(e));
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            Raise(() => base.OnPropertyChanged(e));
        }

        private void Raise(System.Action raise)
        {
            if (m_Context == null || SynchronizationContext.Current == m_Context)
                raise();
            else
                m_Context.Send(_ => raise(), null);
        }
    }
}
