/*
 * Routes incoming commands to registered listeners and gathers their responses. Listeners live in
 * two places: one container keyed only by command type, and a concurrent dictionary of containers
 * keyed by a CombinedGuidKey built from device, service, characteristic or descriptor ids.
 * ProcessCommandAsync first asks the type-only container. For device commands it then builds the
 * most specific key the command carries, asks the matching keyed container and appends that
 * result. A handled flag passes between these steps, so a miss is reported as an error only when
 * no earlier step found a listener.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleDevice;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleCharacteristic;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleDescriptor;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleService;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using CyveZo.XPlatform.RemoteCommunication.Domain.Utility;
using CyveZo.XPlatform.Logging;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Internal
{
    internal class CommandDispatcher : ICommandDispatcher, ICommandListener
    {
        /// <summary>
        /// Holds listeners that receive every command of their registered type, whichever device or
        /// attribute the command targets.
        /// </summary>
        private readonly CommandListenerContainer _listenersNoId;

        /// <summary>
        /// Holds one container per device, service, characteristic or descriptor key. A key stays
        /// present only while its container holds at least one listener, because UnregisterListener
        /// removes emptied containers.
        /// </summary>
        private readonly ConcurrentDictionary<CombinedGuidKey, CommandListenerContainer> _listenersWithId;

        /// <summary>
        /// Keyed registrations and unregistrations take this lock, so a container is never removed
        /// while a listener is being added to it.
        /// </summary>
        private readonly object _listenersWithIdLock = new object();

        /// <summary>
        /// One shared zero-length array is returned on every miss, so unhandled commands allocate
        /// no result list.
        /// </summary>
        private static readonly ResponseBase[] EmptyResponse = Array.Empty<ResponseBase>();
        private readonly ILogger _logger;

        /// <summary>
        /// Subscribes to the router as the last step, after the logger and both containers exist,
        /// so any call the router makes on this instance finds them set. A null loggerFactory falls
        /// back to a NullLoggerFactory.
        /// </summary>
        public CommandDispatcher(IRemoteChannelPeripheralRouter peripheralRouter, ILoggerFactory loggerFactory)
        {
            if (loggerFactory == null)
            {
                loggerFactory = new NullLoggerFactory();
            }
            _logger = loggerFactory.CreateLogger("CommandDispatcher");

            _listenersNoId = new CommandListenerContainer(_logger);
            _listenersWithId = new ConcurrentDictionary<CombinedGuidKey, CommandListenerContainer>();
            peripheralRouter.RegisterListener(this);
        }

        /// <summary>
        /// Responses from type-only listeners come first, then keyed ones. For example, a
        /// characteristic command with one type-only listener and one listener on that
        /// characteristic yields two responses.
        /// </summary>
        public async Task<IEnumerable<ResponseBase>> ProcessCommandAsync(CommandBase command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }
            _logger.Debug($"ProcessCommandAsync: type={command.CommandType} : {command}");

            var responses = new List<ResponseBase>();
            var handled = false;
            // The lookup uses the exact runtime type, so a listener registered for a base command
            // type does not receive derived commands.
            if (_listenersNoId.ContainsKey(command.GetType()))
            {
                responses.AddRange(await HandleSingleMessage(_listenersNoId, command, false).ConfigureAwait(false));
                handled = true;
            }

            // Only the first matching type test below is used, so each device command is looked up
            // under exactly one key. The tests run from descriptor (four ids) down to device (one
            // id).
            if (command is DeviceCommandBase deviceCommand)
            {
                if (deviceCommand is DescriptorCommandBase descriptorCommand)
                {
                    responses.AddRange(await HandleDescriptorMessage(descriptorCommand, handled).ConfigureAwait(false));
                }
                else if (deviceCommand is CharacteristicCommandBase characteristicCommandBase)
                {
                    responses.AddRange(await HandleCharacteristicMessage(characteristicCommandBase, handled).ConfigureAwait(false));
                }
                else if (deviceCommand is ServiceCommandBase serviceCommand)
                {
                    responses.AddRange(await HandleServiceMessage(serviceCommand, handled).ConfigureAwait(false));
                }
                else
                {
                    responses.AddRange(await HandleDeviceMessage(deviceCommand, handled).ConfigureAwait(false));
                }

                // Set for any device command, even when no keyed container matched. The error
                // below therefore fires only for non-device commands that no type-only listener
                // took; keyed misses are logged inside HandleCombinedMessage instead.
                handled = true;
            }

            if (handled == false)
            {
                _logger.Error($"ProcessCommandAsync: Received command '{command.CommandType}' with no listener");
                return EmptyResponse;
            }

            return responses;
        }

        /// <summary>
        /// Each of the four builders below turns the command's ids into a key that must equal the
        /// one its Register...Listener counterpart builds from the BLE object; otherwise dispatch
        /// never finds the container.
        /// </summary>
        private Task<IEnumerable<ResponseBase>> HandleDeviceMessage(DeviceCommandBase deviceCommand, 
            bool handled)
        {
            var deviceId = deviceCommand.DeviceId;
            var combinedGuidKey = CombinedGuidKey.DeviceKey(deviceId);
            return HandleCombinedMessage(combinedGuidKey, deviceId, deviceCommand, handled);
        }

        private Task<IEnumerable<ResponseBase>> HandleServiceMessage(ServiceCommandBase command, bool handled)
        {
            var deviceId = command.DeviceId;
            var combinedGuidKey = CombinedGuidKey.ServiceKey(deviceId, command.ServiceId);
            return HandleCombinedMessage(combinedGuidKey, deviceId, command, handled);
        }

        private Task<IEnumerable<ResponseBase>> HandleCharacteristicMessage(CharacteristicCommandBase characteristicCommand, 
            bool handled)
        {
            var deviceId = characteristicCommand.DeviceId;
            var combinedGuidKey = CombinedGuidKey.CharacteristicKey(deviceId, characteristicCommand.ServiceId, characteristicCommand.CharacteristicId);
            return HandleCombinedMessage(combinedGuidKey, deviceId, characteristicCommand, handled);
        }

        private Task<IEnumerable<ResponseBase>> HandleDescriptorMessage(DescriptorCommandBase command, bool handled)
        {
            var deviceId = command.DeviceId;
            var combinedGuidKey = CombinedGuidKey.DescriptorKey(deviceId, command.ServiceId, command.CharacteristicId, command.DescriptorId);
            return HandleCombinedMessage(combinedGuidKey, deviceId, command, handled);
        }

        /// <summary>
        /// TryGetValue needs no outer lock because the dictionary is concurrent. A miss returns the
        /// shared empty array and logs an error only when nothing else handled the command.
        /// </summary>
        private async Task<IEnumerable<ResponseBase>> HandleCombinedMessage(CombinedGuidKey key, Guid deviceId, 
            CommandBase commandObject, bool handled)
        {
            if (!_listenersWithId.TryGetValue(key, out var container))
            {
                if (handled == false)
                {
                    _logger.Error($"Unhandled command for device '{deviceId}' received of type '{commandObject.GetType()}', key: {key}");
                }

                return EmptyResponse;
            }

            return await HandleSingleMessage(container, commandObject, handled).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes a copy of the listeners for the command's exact type, starts every listener's
        /// Dispatch at once and waits for all of them. If any listener throws, the exception is
        /// logged and does not reach ProcessCommandAsync, but this container then contributes no
        /// responses, even from listeners that succeeded.
        /// </summary>
        private async Task<IEnumerable<ResponseBase>> HandleSingleMessage(CommandListenerContainer container, CommandBase commandObject, bool handled)
        {
            var responses = new List<ResponseBase>();
            // Null when this container has no listener for the type. A non-null list is a copy, so
            // listeners may register or unregister while the tasks run.
            var listeners = container[commandObject.GetType()];
            if (listeners != null)
            {
                try
                {
                    var tasks = listeners.Select(x =>
                    {
                        return x.Dispatch(commandObject);
                    }).ToArray();
                    var result = await Task.WhenAll(tasks).ConfigureAwait(false);
                    // Results keep registration order, since Task.WhenAll returns them in the
                    // order of the tasks array.
                    responses.AddRange(result);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"listener for command type '{commandObject.GetType()} with id {commandObject.Id}' threw exception: {ex.Message}");
                }
            }
            else if (handled == false)
            {
                // Only a warning, because the caller already found a container; nothing is logged
                // if an earlier step handled the command.
                _logger.Warn($"Unhandled command received of type '{commandObject.GetType()}'");
            }

            return responses;
        }

        // To register listeners without ID - or devices where the ID is known at registration time.
        public void RegisterListener<T>(CommandListener<T> callback) where T : CommandBase
        {
            _listenersNoId.RegisterListener<T>(callback);
        }

        public void UnregisterListener<T>(CommandListener<T> callback) where T : CommandBase
        {
            _listenersNoId.UnregisterListener<T>(callback);
        }

        public void RegisterDeviceListener<T>(IBleDevice device, CommandListener<T> callback) where T : CommandBase
        {
            RegisterListener<T>(CombinedGuidKey.DeviceKey(device), callback);
        }

        public void UnregisterDeviceListener<T>(IBleDevice device, CommandListener<T> callback) where T : CommandBase
        {
            UnregisterListener<T>(CombinedGuidKey.DeviceKey(device), callback);
        }

        public void RegisterServiceListener<T>(IBleService service, CommandListener<T> callback) where T : CommandBase
        {
            RegisterListener<T>(CombinedGuidKey.ServiceKey(service), callback);
        }

        public void UnregisterServiceListener<T>(IBleService service, CommandListener<T> callback) where T : CommandBase
        {
            UnregisterListener<T>(CombinedGuidKey.ServiceKey(service), callback);
        }

        public void RegisterCharacteristicListener<T>(IBleCharacteristic characteristic, CommandListener<T> callback) where T : CommandBase
        {
            RegisterListener(CombinedGuidKey.CharacteristicKey(characteristic), callback);
        }

        public void UnregisterCharacteristicListener<T>(IBleCharacteristic characteristic, CommandListener<T> callback) where T : CommandBase
        {
            UnregisterListener(CombinedGuidKey.CharacteristicKey(characteristic), callback);
        }

        public void RegisterDescriptorListener<T>(IBleDescriptor descriptor, CommandListener<T> callback) where T : CommandBase
        {
            RegisterListener(CombinedGuidKey.DescriptorKey(descriptor), callback);
        }

        public void UnregisterDescriptorListener<T>(IBleDescriptor descriptor, CommandListener<T> callback) where T : CommandBase
        {
            UnregisterListener(CombinedGuidKey.DescriptorKey(descriptor), callback);
        }

        /// <summary>
        /// GetOrAdd and the add run inside one lock so UnregisterListener cannot drop the container
        /// between lookup and add. Without the lock, a listener could land in a container that is
        /// no longer in the dictionary and never be called.
        /// </summary>
        private void RegisterListener<T>(CombinedGuidKey key, CommandListener<T> callback) where T : CommandBase
        {
            lock (_listenersWithIdLock)
            {
                _listenersWithId.GetOrAdd(key, _ => new CommandListenerContainer(_logger))
                    .RegisterListener(callback);
            }
        }

        /// <summary>
        /// Unregistering from an unknown key only logs an error. When the container's last command
        /// type empties, the container is dropped so stale keys do not pile up, and a later
        /// registration creates a fresh one.
        /// </summary>
        private void UnregisterListener<T>(CombinedGuidKey key, CommandListener<T> callback) where T : CommandBase
        {
            lock (_listenersWithIdLock)
            {
                if (!_listenersWithId.ContainsKey(key))
                {
                    _logger.Error($"Unable to identify listener with Key={key}");
                    return;
                }

                // The lock guarantees that the key found above is still present here.
                var container = _listenersWithId[key];
                container.UnregisterListener(callback);
                if (!container.Any())
                {
                    _listenersWithId.TryRemove(key, out _);
                }
            }
        }
    }
}
