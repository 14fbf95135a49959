/*
 * Pairs a registered callback, kept only as an object for equality checks during unregistration,
 * with the untyped delegate that actually runs it.
 */
using System;
using System.Threading.Tasks;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Internal
{
    internal class CommandListenerProxy
    {
        private readonly CommandListener _listener;

        public object Callback { get; }

        public CommandListenerProxy(object callback, CommandListener commandListener)
        {
            Callback = callback ?? throw new ArgumentNullException(nameof(callback));
            _listener = commandListener ?? throw new ArgumentNullException(nameof(commandListener));
        }

        public Task<ResponseBase> Dispatch(CommandBase command)
        {
            // The sender is always null.
            return _listener(null, command);
        }
    }
}
