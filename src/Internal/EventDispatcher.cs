/*
 * Delivers events from the router to at most one listener per event type, looked up by the event's
 * exact runtime type. The constructor registers this dispatcher with the router and Dispose
 * unregisters it. Listeners stay in the container after disposal.
 */
using System;
using System.Threading.Tasks;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Central.Master;


namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Internal
{
    class EventDispatcher : IEventDispatcher, IDisposable
    {
        private readonly ILogger _logger;
        private readonly EventListenerContainer _listenersNoId;
        private readonly IRemoteChannelPeripheralRouter _router;
        private readonly object _registerLock = new object();
        private bool _disposed;

        public EventDispatcher(IRemoteChannelPeripheralRouter peripheralRouter, ILoggerFactory loggerFactory)
        {
            if (loggerFactory == null)
            {
                loggerFactory = new NullLoggerFactory();
            }
            _logger = loggerFactory.CreateLogger("EventDispatcher");

            _listenersNoId = new EventListenerContainer(_logger);
            _router = peripheralRouter ?? throw new ArgumentNullException(nameof(peripheralRouter));
            _router.RegisterEventDispatcher(this);
        }

        /// <summary>
        /// A null event is logged and ignored rather than thrown. Listeners run one after another,
        /// each awaited before the next. An exception ends dispatch and propagates to the caller.
        /// Because of the single-listener rule below, the list holds at most one entry.
        /// </summary>
        public async Task DispatchEvent(EventBase eventObject)
        {
            if (eventObject == null)
            {
                _logger.Error("DispatchEvent: eventObject == null");
                return;
            }

            //Dispatch the base event.
            // A copy, so listeners may register or unregister during dispatch; null when none.
            var callbackList = _listenersNoId[eventObject.GetType()];
            if (callbackList != null)
            {
                foreach (var listener in callbackList)
                    await listener.Dispatch(eventObject).ConfigureAwait(false);
            }
            
        }

        public void RegisterEventListener<T>(EventListener<T> callback) where T : EventBase
        {
            // Allows one listener per event type; a second registration is logged and ignored. The
            // lock keeps two concurrent registrations from both passing the check.
            lock (_registerLock)
            {
                if (_listenersNoId.ContainsKey(typeof(T)))
                {
                    _logger.Error($"Listener of type {typeof(T)} already registered");
                    return;
                }
                _listenersNoId.RegisterListener(callback);
            }
        }
        
        /// <summary>
        /// Skips _registerLock; the container's own lock orders this against registration. Once it
        /// completes, a new listener of the same type can register.
        /// </summary>
        public void UnregisterEventListener<T>(EventListener<T> callback) where T : EventBase
        {
            _listenersNoId.UnregisterListener(callback);
        }

        /// <summary>
        /// Guarded by _disposed so the router sees only one unregistration; no other member checks
        /// the flag.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _router.UnregisterEventDispatcher(this);
                _disposed = true;
            }
        }
    }
}
