// Stand-in for the Prism 8 package (Prism.Core, not served here): the event aggregator and its events.
using System.Reflection;

namespace Prism.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new();
        // The UI thread's context, taken when the aggregator is created on it.
        private readonly SynchronizationContext? synchronizationContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (events)
            {
                if (!events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType { SynchronizationContext = synchronizationContext };
                    events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    public sealed class SubscriptionToken : IDisposable
    {
        private Action<SubscriptionToken>? unsubscribe;

        public SubscriptionToken(Action<SubscriptionToken> unsubscribe)
        {
            this.unsubscribe = unsubscribe;
        }

        public void Dispose()
        {
            unsubscribe?.Invoke(this);
            unsubscribe = null;
        }
    }

    public abstract class EventBase
    {
        private readonly List<Subscription> subscriptions = new();

        public SynchronizationContext? SynchronizationContext { get; set; }

        protected SubscriptionToken InternalSubscribe(Delegate action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            ArgumentNullException.ThrowIfNull(action);
            var subscription = new Subscription(new SubscriptionToken(Unsubscribe), action, threadOption, keepSubscriberReferenceAlive);
            lock (subscriptions)
            {
                subscriptions.Add(subscription);
            }
            return subscription.Token;
        }

        protected void InternalPublish(Action<Delegate> invoke)
        {
            var targets = new List<(Delegate Action, ThreadOption Option)>();
            lock (subscriptions)
            {
                // Subscribers held weakly and since collected drop out here.
                for (int i = subscriptions.Count - 1; i >= 0; i--)
                {
                    var action = subscriptions[i].GetAction();
                    if (action == null)
                    {
                        subscriptions.RemoveAt(i);
                        continue;
                    }
                    targets.Insert(0, (action, subscriptions[i].ThreadOption));
                }
            }
            foreach (var (action, option) in targets)
            {
                switch (option)
                {
                    case ThreadOption.UIThread when SynchronizationContext != null && SynchronizationContext != SynchronizationContext.Current:
                        SynchronizationContext.Post(_ => invoke(action), null);
                        break;
                    default:
                        invoke(action);
                        break;
                }
            }
        }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (subscriptions)
            {
                subscriptions.RemoveAll(x => x.Token == token);
            }
        }

        /// <summary>
        /// Unless kept alive, only a weak reference to the delegate's target is held, so a
        /// subscriber that is otherwise unreferenced can be collected.
        /// </summary>
        private sealed class Subscription
        {
            private readonly Delegate? strong;
            private readonly WeakReference? target;
            private readonly MethodInfo? method;
            private readonly Type? delegateType;

            public Subscription(SubscriptionToken token, Delegate action, ThreadOption threadOption, bool keepAlive)
            {
                Token = token;
                ThreadOption = threadOption;
                if (keepAlive || action.Target == null)
                {
                    strong = action;
                }
                else
                {
                    target = new WeakReference(action.Target);
                    method = action.Method;
                    delegateType = action.GetType();
                }
            }

            public SubscriptionToken Token { get; }

            public ThreadOption ThreadOption { get; }

            public Delegate? GetAction()
            {
                if (strong != null)
                {
                    return strong;
                }
                var instance = target!.Target;
                return instance == null ? null : method!.CreateDelegate(delegateType!, instance);
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action) => Subscribe(action, ThreadOption.PublisherThread);

        public SubscriptionToken Subscribe(Action action, bool keepSubscriberReferenceAlive) => Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive);

        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption) => Subscribe(action, threadOption, false);

        public virtual SubscriptionToken Subscribe(Action action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            return InternalSubscribe(action, threadOption, keepSubscriberReferenceAlive);
        }

        public virtual void Publish() => InternalPublish(action => ((Action)action)());
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action) => Subscribe(action, ThreadOption.PublisherThread);

        public SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive) => Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive);

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption) => Subscribe(action, threadOption, false);

        public virtual SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            return InternalSubscribe(action, threadOption, keepSubscriberReferenceAlive);
        }

        public virtual void Publish(TPayload payload) => InternalPublish(action => ((Action<TPayload>)action)(payload));
    }
}
