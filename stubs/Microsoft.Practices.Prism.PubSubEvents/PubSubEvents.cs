// Stand-in for Microsoft.Practices.Prism.PubSubEvents (Prism's event aggregator): only the members the MSI editor calls
// (EventAggregator.GetEvent, PubSubEvent<T>.Subscribe/Publish, ThreadOption).
namespace Microsoft.Practices.Prism.PubSubEvents
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>Where a subscriber is called.</summary>
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    /// <summary>Base of the events the aggregator holds.</summary>
    public abstract class EventBase
    {
        /// <summary>The context of the thread that made the aggregator (the UI thread), used for ThreadOption.UIThread.</summary>
        public SynchronizationContext SynchronizationContext { get; set; }
    }

    /// <summary>An event with a payload of type <typeparamref name="TPayload"/>.</summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<KeyValuePair<Action<TPayload>, ThreadOption>> subscribers = new List<KeyValuePair<Action<TPayload>, ThreadOption>>();

        public void Subscribe(Action<TPayload> action)
        {
            Subscribe(action, ThreadOption.PublisherThread);
        }

        public void Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            lock (subscribers)
            {
                subscribers.Add(new KeyValuePair<Action<TPayload>, ThreadOption>(action, threadOption));
            }
        }

        public void Publish(TPayload payload)
        {
            KeyValuePair<Action<TPayload>, ThreadOption>[] current;
            lock (subscribers)
            {
                current = subscribers.ToArray();
            }

            foreach (var subscriber in current)
            {
                var action = subscriber.Key;
                switch (subscriber.Value)
                {
                    case ThreadOption.UIThread:
                        if (SynchronizationContext != null && SynchronizationContext != SynchronizationContext.Current)
                        {
                            SynchronizationContext.Post(_ => action(payload), null);
                        }
                        else
                        {
                            action(payload);
                        }

                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(() => action(payload));
                        break;
                    default:
                        action(payload);
                        break;
                }
            }
        }
    }

    /// <summary>Holds one instance of each event type.</summary>
    public class EventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext synchronizationContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (events)
            {
                EventBase existing;
                if (!events.TryGetValue(typeof(TEventType), out existing))
                {
                    existing = new TEventType { SynchronizationContext = synchronizationContext };
                    events[typeof(TEventType)] = existing;
                }

                return (TEventType)existing;
            }
        }
    }
}
