using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SystemMonitoring.Common
{
    /// <summary>
    /// An event reported by a driver; it applies itself to the diff being built.
    /// </summary>
    public abstract class MonitoringEvent
    {
        public abstract void ApplyTo(DiffFileData diff);
    }

    /// <summary>
    /// Events pass from the driver threads to the processing thread through this queue. Events
    /// arriving while intake is closed are dropped.
    /// </summary>
    public abstract class MonitoringEventsQueue : IDisposable
    {
        private readonly ConcurrentQueue<MonitoringEvent> _events = new ConcurrentQueue<MonitoringEvent>();
        private readonly AutoResetEvent _eventAdded = new AutoResetEvent(false);
        private volatile bool _adding;
        private long _processed;

        /// <summary>Signalled when an event was queued</summary>
        public WaitHandle EventAddedWaitHandler
        {
            get { return _eventAdded; }
        }

        public void AddEvent(MonitoringEvent evt)
        {
            if (!_adding)
            {
                return;
            }
            _events.Enqueue(evt);
            _eventAdded.Set();
        }

        /// <summary>Applies every queued event in arrival order</summary>
        public void ProcessEvents()
        {
            MonitoringEvent evt;
            while (_events.TryDequeue(out evt))
            {
                ProcessEvent(evt);
                Interlocked.Increment(ref _processed);
            }
        }

        protected abstract void ProcessEvent(MonitoringEvent evt);

        /// <summary>Writes the result to fileName; null writes nothing</summary>
        public abstract void Save(string fileName);

        public virtual void Clear()
        {
            MonitoringEvent evt;
            while (_events.TryDequeue(out evt))
            {
            }
            Interlocked.Exchange(ref _processed, 0);
        }

        public void StartAddingEventsToQueue()
        {
            _adding = true;
        }

        public void StopAddingEventsToQueue()
        {
            _adding = false;
        }

        public long GetProcessedEventsAmount()
        {
            return Interlocked.Read(ref _processed);
        }

        public int GetEventsInQueAmount()
        {
            return _events.Count;
        }

        public virtual void Dispose()
        {
            StopAddingEventsToQueue();
            Clear();
        }
    }
}
