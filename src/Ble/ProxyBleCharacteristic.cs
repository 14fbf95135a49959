/*
 * Exposes one BLE characteristic to remote commands and forwards its pushed values to the remote
 * side. The constructor subscribes to the characteristic's notification and indication events and
 * registers five command handlers with the dispatcher, keyed to this characteristic. Each handler
 * awaits the matching characteristic operation and turns both success and exceptions into a
 * response carrying the command's Id, so failures reach the caller as error responses rather than
 * thrown exceptions. Incoming notifications and indications are copied into device events and sent
 * through the peripheral router. Descriptors found by discovery get their own proxy, kept in a
 * locked dictionary and disposed together with this object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.Ble.Contracts.Events;
using CyveZo.XPlatform.Ble.Contracts.Exceptions;
using CyveZo.XPlatform.Ble.Contracts.Helpers;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleCharacteristic;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using CyveZo.XPlatform.RemoteCommunication.Peripheral.Extensions;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Ble
{
    /// <summary>
    /// Disposal runs only through explicit Dispose calls; there is no finalizer, so until Dispose
    /// runs the event subscriptions keep this object reachable from the characteristic.
    /// </summary>
    internal sealed class ProxyBleCharacteristic : IDisposable
    {
        private readonly IBleCharacteristic _bleCharacteristic;
        private readonly IRemoteChannelPeripheralRouter _remoteChannelPeripheralRouter;
        private readonly ICommandDispatcher _commandDispatcher;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;
        /// <summary>
        /// Set at the end of Dispose so a second call does nothing; the command handlers do not
        /// check it.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Holds one proxy per discovered descriptor, using the descriptor type's own equality for
        /// lookups; entries are only added by DiscoverDescriptors and only removed when Dispose
        /// clears the whole map.
        /// </summary>
        private readonly Dictionary<IBleDescriptor, ProxyBleDescriptor> _descriptors;
        /// <summary>
        /// Guards every access to _descriptors, both the additions in DiscoverDescriptors and the
        /// dispose-and-clear in Dispose, since dispatched commands and disposal can run on
        /// different threads.
        /// </summary>
        private readonly object _descriptorsLock = new object();
        /// <summary>
        /// Shared zero-length result for discoveries that find nothing, so an empty response does
        /// not allocate a new array each time.
        /// </summary>
        private static readonly Uuid[] EmptyUuidList = Array.Empty<Uuid>();
        public ProxyBleCharacteristic(IBleCharacteristic characteristic, IRemoteChannelPeripheralRouter remoteChannelPeripheralRouter, ICommandDispatcher commandDispatcher, ILoggerFactory loggerFactory)
        {
            _bleCharacteristic = characteristic ?? throw new ArgumentNullException(nameof(characteristic));
            _remoteChannelPeripheralRouter = remoteChannelPeripheralRouter ?? throw new ArgumentNullException(nameof(remoteChannelPeripheralRouter));
            _commandDispatcher = commandDispatcher ?? throw new ArgumentNullException(nameof(commandDispatcher));
            // A missing logger factory is tolerated by falling back to a no-op factory, unlike the
            // three required dependencies above, which throw.
            _loggerFactory = loggerFactory ?? new NullLoggerFactory();
            _logger = _loggerFactory.CreateLogger(nameof(ProxyBleCharacteristic));
            // These subscriptions make the characteristic hold a reference to this object until
            // Dispose removes them.
            _bleCharacteristic.NotificationReceived += OnNotificationReceived;
            _bleCharacteristic.IndicationReceived += OnIndicationReceived;
            _descriptors = new Dictionary<IBleDescriptor, ProxyBleDescriptor>();

            // Registration comes after every field is assigned, because DiscoverDescriptors uses
            // _descriptors and a handler invoked during registration would otherwise find it null.
            RegisterListeners();
            _logger.Debug($"{nameof(ProxyBleCharacteristic)} with Uuid {characteristic.Uuid} created");
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                if (_bleCharacteristic != null)
                {
                    _bleCharacteristic.NotificationReceived -= OnNotificationReceived;
                    _bleCharacteristic.IndicationReceived -= OnIndicationReceived;
                    if (_commandDispatcher != null)
                    {
                        // Removes the same five pairs added in RegisterListeners; the order
                        // differs but each type is matched with the same method group, and
                        // method-group delegates compare equal when target and method match.
                        _commandDispatcher.UnregisterCharacteristicListener<ReadCharacteristicCommand>(_bleCharacteristic, ReadCharacteristic);
                        _commandDispatcher.UnregisterCharacteristicListener<DiscoverDescriptorsCommand>(_bleCharacteristic, DiscoverDescriptors);
                        _commandDispatcher.UnregisterCharacteristicListener<WriteCharacteristicCommand>(_bleCharacteristic, WriteCharacteristic);
                        _commandDispatcher.UnregisterCharacteristicListener<SetIndicationsStatusCommand>(_bleCharacteristic, SetIndicationsStatus);
                        _commandDispatcher.UnregisterCharacteristicListener<SetNotificationsStatusCommand>(_bleCharacteristic, SetNotificationsStatus);
                    }
                }
                // Each descriptor proxy is disposed before the map is cleared, so its own
                // dispatcher registrations are released along with this object's.
                lock (_descriptorsLock)
                {
                    foreach (var proxyDescriptor in _descriptors)
                    {
                        proxyDescriptor.Value.Dispose();
                    }
                    _descriptors.Clear();
                }
                // Set only after all cleanup steps succeed; if a descriptor proxy throws while
                // disposing, the flag stays false and a later call runs the cleanup again.
                _disposed = true;
            }
        }

        /// <summary>
        /// Sends Parameters.Value using the write mode chosen by WriteWithoutResponse. The
        /// authentication catch must precede the general one, because C# picks the first matching
        /// clause, and it maps to InsufficientAuthenticationError; every other exception becomes
        /// InternalServerError.
        /// </summary>
        private async Task<ResponseBase> WriteCharacteristic(WriteCharacteristicCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);
            try
            {
                // Checking the level first avoids building the hex string of the payload when
                // tracing is off.
                if (_logger.IsTraceEnabled)
                {
                    _logger.Trace($"{nameof(WriteCharacteristic)}: Id={command.Id}, DeviceId={command.DeviceId}, CharacteristicId={command.CharacteristicId}, Data={command.Parameters.Value.ToHexString(false)}");
                }
                await _bleCharacteristic.Write(command.Parameters.Value, command.Parameters.WriteWithoutResponse).ConfigureAwait(false);
                return new WriteCharacteristicResponse
                {
                    Id = command.Id
                };
            }
            catch (InsufficientAuthenticationException exception)
            {
                _logger.Warn(exception, $"Unable to write Characteristics: Insufficient-Authentication. id: {command.Id}.");
                return new WriteCharacteristicResponse(ResponseErrors.InsufficientAuthenticationError, $"Unable to write Characteristics: Insufficient-Authentication. id: {command.Id}.")
                {
                    Id = command.Id
                };
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Error handing {nameof(WriteCharacteristicCommand)} with id {command.Id}: {exception.Message}.");
                return new WriteCharacteristicResponse(ResponseErrors.InternalServerError, $"Error handing {nameof(WriteCharacteristic)} command with id {command.Id} {exception.Message}")
                {
                    Id = command.Id
                };
            }
        }

        /// <summary>
        /// Returns the bytes read in Value on success; errors follow the same two-level mapping as
        /// WriteCharacteristic, authentication first, then everything else.
        /// </summary>
        private async Task<ResponseBase> ReadCharacteristic(ReadCharacteristicCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);
            try
            {
                var result = await _bleCharacteristic.Read().ConfigureAwait(false);
                if (_logger.IsTraceEnabled)
                {
                    _logger.Trace($"{nameof(ReadCharacteristic)}: Id={command.Id}, DeviceId={command.DeviceId}, CharacteristicId={command.CharacteristicId}, Data={result.ToHexString(false)}");
                }
                return new ReadCharacteristicResponse
                {
                    Id = command.Id,
                    Value = result
                };
            }
            catch (InsufficientAuthenticationException exception)
            {
                _logger.Warn(exception, $"Unable to read Characteristics: Insufficient-Authentication. id: {command.Id}.");
                return new ReadCharacteristicResponse(ResponseErrors.InsufficientAuthenticationError, $"Unable to read Characteristics: Insufficient-Authentication. id: {command.Id}.")
                {
                    Id = command.Id
                };
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Error handing {nameof(ReadCharacteristicCommand)} with id {command.Id}: {exception.Message}.");
                // Unlike the other handlers, this message also carries the exception's type name.
                return new ReadCharacteristicResponse(ResponseErrors.InternalServerError, $"Error handing {nameof(ReadCharacteristic)} command with id {command.Id} / {exception.GetType().Name} {exception.Message}")
                {
                    Id = command.Id
                };
            }
        }

        /// <summary>
        /// Parameters.Enable selects enabling or disabling notifications. There is no separate
        /// authentication catch here, so an authentication failure is reported as
        /// InternalServerError.
        /// </summary>
        private async Task<ResponseBase> SetNotificationsStatus(SetNotificationsStatusCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);
            try
            {
                if (command.Parameters.Enable)
                {
                    await _bleCharacteristic.EnableNotifications().ConfigureAwait(false);
                }
                else
                {
                    await _bleCharacteristic.DisableNotifications().ConfigureAwait(false);
                }
                return new SetNotificationsStatusResponse
                {
                    Id = command.Id
                };
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Error handing {nameof(SetNotificationsStatusCommand)} with id {command.Id}: {exception.Message}.");
                return new SetNotificationsStatusResponse(ResponseErrors.InternalServerError, $"Error handing {nameof(SetNotificationsStatus)} command with id {command.Id} {exception.Message}") { Id = command.Id };
            }
        }

        /// <summary>
        /// Mirrors SetNotificationsStatus for indications, with the same Enable switch and the same
        /// single error mapping.
        /// </summary>
        private async Task<ResponseBase> SetIndicationsStatus(SetIndicationsStatusCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);
            try
            {
                if (command.Parameters.Enable)
                {
                    await _bleCharacteristic.EnableIndications().ConfigureAwait(false);
                }
                else
                {
                    await _bleCharacteristic.DisableIndications().ConfigureAwait(false);
                }
                return new SetIndicationsStatusResponse
                {
                    Id = command.Id
                };
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Error handing {nameof(SetIndicationsStatusCommand)} with id {command.Id}: {exception.Message}.");
                return new SetIndicationsStatusResponse(ResponseErrors.InternalServerError, $"Error handing {nameof(SetIndicationsStatus)} command with id {command.Id} {exception.Message}") { Id = command.Id };
            }
        }

        /// <summary>
        /// Discovers descriptors filtered by the requested UUIDs, creates proxies only for
        /// descriptors not seen before, and answers with the UUIDs of everything found in this
        /// call, including already known ones.
        /// </summary>
        private async Task<ResponseBase> DiscoverDescriptors(DiscoverDescriptorsCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);
            try
            {
                var result = await _bleCharacteristic.DiscoverDescriptors(command.Parameters.DescriptorUuids).ConfigureAwait(false);
                // Materialized once so the discovery result is not enumerated again by both the
                // loop and the response builder.
                var discoveredDescriptors = result.ToList();
                lock (_descriptorsLock)
                {
                    // Except reads the current keys into a set before yielding, so adding entries
                    // inside the loop does not disturb the enumeration; it also drops duplicates.
                    // Example: keys {A} and discovered [A, B, B] create one proxy, for B.
                    foreach (var descriptor in discoveredDescriptors.Except(_descriptors.Keys))
                    {
                        _descriptors[descriptor] = new ProxyBleDescriptor(descriptor, _commandDispatcher, _loggerFactory);
                    }
                }
                return new DiscoverDescriptorsResponse
                {
                    Id = command.Id,
                    Descriptors = GetDiscoveredDescriptors(discoveredDescriptors)
                };
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Error handing {nameof(DiscoverDescriptorsCommand)} with id {command.Id}: {exception.Message}.");
                return new DiscoverDescriptorsResponse(ResponseErrors.InternalServerError, $"Error handing {nameof(DiscoverDescriptors)} command with id {command.Id} {exception.Message}") { Id = command.Id };
            }
        }

        /// <summary>
        /// Runs as async void, so the send is wrapped in try/catch; an exception escaping here
        /// would not reach any caller.
        /// </summary>
        private async void OnNotificationReceived(object sender, NotificationReceivedEventArgs e)
        {
            _logger.Debug($"Notification received: {e.Characteristic.Uuid}");
            // Service and device ids come from the wrapped characteristic, not from
            // e.Characteristic, which is used only for the log line.
            var deviceEvent = new NotificationReceivedEvent(_bleCharacteristic.Service.Device.DeviceId)
            {
                ServiceId = _bleCharacteristic.Service.Uuid,
                CharacteristicId = _bleCharacteristic.Uuid,
                Data = e.Data.ToArray() // copy data, might go out of scope from where they are currently called
            };
            try
            {
                await _remoteChannelPeripheralRouter.SendAsync(deviceEvent).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to send");
            }
        }

        /// <summary>
        /// Same flow as OnNotificationReceived, but builds an IndicationReceivedEvent.
        /// </summary>
        private async void OnIndicationReceived(object sender, IndicationReceivedEventArgs e)
        {
            _logger.Debug($"Indication received: {e.Characteristic.Uuid}");
            var deviceEvent = new IndicationReceivedEvent(_bleCharacteristic.Service.Device.DeviceId)
            {
                ServiceId = _bleCharacteristic.Service.Uuid,
                CharacteristicId = _bleCharacteristic.Uuid,
                Data = e.Data.ToArray() // copy data, might go out of scope from where they are currently called
            };
            try
            {
                await _remoteChannelPeripheralRouter.SendAsync(deviceEvent).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to send");
            }
        }

        /// <summary>
        /// Maps descriptors to their UUIDs in discovery order, keeping duplicates; a null or empty
        /// input returns the shared empty array. Example: [A, B] gives [A.Uuid, B.Uuid].
        /// </summary>
        private static Uuid[] GetDiscoveredDescriptors(IEnumerable<IBleDescriptor> result)
        {
            var discoveredDescriptors = result?.ToArray();
            if (discoveredDescriptors == null || !discoveredDescriptors.Any())
            {
                return EmptyUuidList;
            }
            return discoveredDescriptors.Select(x => x.Uuid).ToArray();
        }

        /// <summary>
        /// Binds each of the five command types to this characteristic; Dispose unregisters exactly
        /// these pairs, so a handler added here needs a matching removal there.
        /// </summary>
        private void RegisterListeners()
        {
            _commandDispatcher.RegisterCharacteristicListener<DiscoverDescriptorsCommand>(_bleCharacteristic, DiscoverDescriptors);
            _commandDispatcher.RegisterCharacteristicListener<ReadCharacteristicCommand>(_bleCharacteristic, ReadCharacteristic);
            _commandDispatcher.RegisterCharacteristicListener<WriteCharacteristicCommand>(_bleCharacteristic, WriteCharacteristic);
            _commandDispatcher.RegisterCharacteristicListener<SetIndicationsStatusCommand>(_bleCharacteristic, SetIndicationsStatus);
            _commandDispatcher.RegisterCharacteristicListener<SetNotificationsStatusCommand>(_bleCharacteristic, SetNotificationsStatus);
        }
    }
}
