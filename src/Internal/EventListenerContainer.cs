/*
 * Keeps event listeners per exact event type under one lock, wrapping each typed callback in an
 * untyped delegate that casts back to T. The indexer returns a copy. A type is removed when its
 * last listener leaves, so ContainsKey reports only types that have listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Central.Master;


namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Internal
{
    class EventListenerContainer
    {
        private readonly object _lock = new object();
        private readonly ILogger _logger;

        private readonly Dictionary<Type, List<EventListenerProxy>> _listeners;

        public EventListenerContainer(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _listeners = new Dictionary<Type, List<EventListenerProxy>>();
        }

        public IList<EventListenerProxy> this[Type eventType]
        {
            get
            {
                lock (_lock)
                {
                    // The copy is a new List, so changes the caller makes to it do not reach the
                    // stored list.
                    return _listeners.TryGetValue(eventType, out var list) ? list.ToList() : null;
                }
            }
        }

        public void RegisterListener<T>(EventListener<T> callback) where T : EventBase
        {
            lock (_lock)
            {
                if (!_listeners.ContainsKey(typeof(T)))
                {
                    _listeners[typeof(T)] = new List<EventListenerProxy>();
                }

                // The cast in the lambda holds because lookups use the event's runtime type, which
                // is typeof(T). The original callback is kept for the equality test in
                // UnregisterListener.
                _listeners[typeof(T)].Add(new EventListenerProxy(callback, (sender, x) => callback(sender, (T)x)));
            }
        }

        public void UnregisterListener<T>(EventListener<T> callback) where T : EventBase
        {
            lock (_lock)
            {
                if (!_listeners.ContainsKey(typeof(T)))
                {
                    _logger.Warn("EventListenerContainer.UnregisterListener: Unknown type: " + typeof(T).Name + ")");
                    return;
                }

                var list = _listeners[typeof(T)];
                // Removes the first entry whose callback equals the given delegate. First throws
                // InvalidOperationException when the type is known but that delegate was never
                // registered.
                list.Remove(list.First(x => x.Callback.Equals(callback)));
                if (!list.Any())
                {
                    _listeners.Remove(typeof(T));
                }
            }
        }

        public bool ContainsKey(Type eventType)
        {
            if (eventType == null)
            {
                return false;
            }

            lock (_lock)
            {
                return _listeners.ContainsKey(eventType);
            }
        }

        public bool Any()
        {
            lock (_lock)
            {
                return _listeners.Any();
            }
        }
    }
}
