/*
 * Holds a registered event callback for equality checks together with the untyped delegate that
 * runs it. Null events are rejected before the delegate is invoked with a null sender.
 */
using System;
using System.Threading.Tasks;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Internal
{
    internal class EventListenerProxy
    {
        private readonly EventListener _listener;

        public object Callback { get; }

        public EventListenerProxy(object callback, EventListener listener)
        {
            Callback = callback ?? throw new ArgumentNullException(nameof(callback));
            _listener = listener ?? throw new ArgumentNullException(nameof(listener));
        }

        public Task Dispatch(EventBase eventBase)
        {
            // Unlike DispatchEvent, which logs and returns on a null event, this throws
            // ArgumentNullException.
            if (eventBase == null)
            {
                throw new ArgumentNullException(nameof(eventBase));
            }

            return _listener(null, eventBase);
        }
    }
}
