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

    /// <summary>
    /// An event with a payload of type <typeparamref name="TPayload"/>. As in Prism, a subscriber is held weakly: a control
    /// that subscribes and is dropped does not stay alive through the event (static methods and lambdas are held strongly).
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Subscription> subscriptions = new List<Subscription>();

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

            lock (subscriptions)
            {
                subscriptions.Add(new Subscription(action, threadOption));
            }
        }

        public void Publish(TPayload payload)
        {
            var current = new List<KeyValuePair<Action<TPayload>, ThreadOption>>();
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => s.GetAction() == null);
                foreach (var subscription in subscriptions)
                {
                    current.Add(new KeyValuePair<Action<TPayload>, ThreadOption>(subscription.GetAction(), subscription.ThreadOption));
                }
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

        private sealed class Subscription
        {
            private readonly Action<TPayload> strong;
            private readonly WeakReference target;
            private readonly System.Reflection.MethodInfo method;

            public Subscription(Action<TPayload> action, ThreadOption threadOption)
            {
                ThreadOption = threadOption;
                // A lambda's closure lives only in the delegate: it is held strongly, or it would be collected at once.
                if (action.Target == null || action.Target.GetType().IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false))
                {
                    strong = action;
                }
                else
                {
                    target = new WeakReference(action.Target);
                    method = action.Method;
                }
            }

            public ThreadOption ThreadOption { get; }

            /// <summary>The delegate, or null once its target is collected.</summary>
            public Action<TPayload> GetAction()
            {
                if (strong != null)
                {
                    return strong;
                }

                var alive = target.Target;
                return alive == null ? null : (Action<TPayload>)Delegate.CreateDelegate(typeof(Action<TPayload>), alive, method);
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
