/*
 * Stores listeners per exact command type under one lock, wrapping each typed callback in an
 * untyped delegate so lists share one proxy type. Readers get copies. A type's entry is removed
 * once its list empties, so ContainsKey and Any report only types with live listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using CyveZo.XPlatform.Logging;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Internal
{
    internal class CommandListenerContainer
    {
        private readonly ILogger _logger;
        private readonly object _lock = new object();

        private readonly Dictionary<Type, List<CommandListenerProxy>> _listeners;

        public CommandListenerContainer(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _listeners = new Dictionary<Type, List<CommandListenerProxy>>();
        }

        /// <summary>
        /// Returns a read-only copy made under the lock, or null when the type has no listeners;
        /// callers iterate the copy without holding the lock.
        /// </summary>
        public IReadOnlyList<CommandListenerProxy> this[Type commandType]
        {
            get
            {
                lock (_lock)
                {
                    return _listeners.TryGetValue(commandType, out var list)
                        ? list?.ToList().AsReadOnly()
                        : null;
                }
            }
        }

        public void RegisterListener<T>(CommandListener<T> callback) where T : CommandBase
        {
            // Casts the untyped command back to T. The cast holds because dispatch looks up by the
            // command's runtime type, which equals typeof(T).
            Task<ResponseBase> CommandWrapper(object sender, object command)
            {
                return callback((T)command);
            }
            lock (_lock)
            {
                if (!_listeners.ContainsKey(typeof(T)))
                {
                    _listeners[typeof(T)] = new List<CommandListenerProxy>();
                }

                // Registering the same callback twice adds two entries, so it is called twice per
                // command.
                _listeners[typeof(T)].Add(new CommandListenerProxy(callback, new CommandListener(CommandWrapper)));
            }
        }

        public void UnregisterListener<T>(CommandListener<T> callback) where T : CommandBase
        {
            lock (_lock)
            {
                if (!_listeners.ContainsKey(typeof(T)))
                {
                    _logger.Warn("CommandListenerContainer.UnregisterListener: Unknown type: " + typeof(T).Name + ")");
                    return;
                }

                var list = _listeners[typeof(T)];
                // Matching uses delegate equality, so callers must pass the same delegate they
                // registered. Only the first match is removed. First throws
                // InvalidOperationException when the type is known but the callback is not.
                list.Remove(list.First(x => x.Callback.Equals(callback)));
                if (!list.Any())
                {
                    _listeners.Remove(typeof(T));
                }
            }
        }

        public bool ContainsKey(Type commandType)
        {
            if (commandType == null)
            {
                return false;
            }

            lock (_lock)
            {
                return _listeners.ContainsKey(commandType);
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
