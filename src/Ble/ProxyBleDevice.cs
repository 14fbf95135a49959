/*
 * Connects one BLE device to a remote side. Commands that arrive through the dispatcher are
 * handled by methods that call the device and answer with a response. Device events are sent on as
 * event messages through the router. Command listeners are registered at construction, but device
 * event handlers are attached only when a Connect command runs; they are detached again on
 * Disconnect, Reset, a failed Connect and Dispose. Each discovered service gets a ProxyBleService,
 * kept in a map under a lock until ForgetServices or Dispose disposes it. Every command and event
 * handler catches exceptions and turns them into a logged error response or a log entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.Ble.Contracts.Events;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleDevice;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using CyveZo.XPlatform.RemoteCommunication.Peripheral.Extensions;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Ble
{
    /// <summary>
    /// Created for a single device and serves only that device, so every registration and outgoing
    /// message is keyed by its DeviceId.
    /// </summary>
    internal sealed class ProxyBleDevice : IDisposable
    {
        /// <summary>
        /// The wrapped device; every command reads from or acts on it, and its events are the
        /// source of all outgoing event messages.
        /// </summary>
        private readonly IBleDevice _bleDevice;
        /// <summary>
        /// Guards every read and write of _services; DiscoverServices, ForgetServices and Dispose
        /// each take it before touching the map.
        /// </summary>
        private readonly object _servicesLock = new object();
        private readonly IRemoteChannelPeripheralRouter _remoteChannelPeripheralRouter;
        private readonly ICommandDispatcher _commandDispatcher;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;

        /// <summary>
        /// Set only at the end of Dispose, so a second Dispose call does nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Last signal level passed on, or the device's level at construction;
        /// BleDeviceOnSignalStrengthChanged compares each new reading against it.
        /// </summary>
        private SignalStrength _currentSignalLevel;
        /// <summary>
        /// Keys are compared with IBleService's own equality, which decides whether a rediscovered
        /// service is treated as already proxied.
        /// </summary>
        private readonly Dictionary<IBleService, ProxyBleService> _services;

        /// <summary>
        /// Read in Disconnect's error path to decide whether event handlers must be reattached.
        /// </summary>
        public bool IsDisconnected => _bleDevice.State == DeviceState.Disconnected;

        public ProxyBleDevice(IBleDevice bleDevice,
                              IRemoteChannelPeripheralRouter peripheralRouter,
                              ICommandDispatcher commandDispatcher,
                              ILoggerFactory loggerFactory)
        {
            _bleDevice = bleDevice ?? throw new ArgumentNullException(nameof(bleDevice));
            _remoteChannelPeripheralRouter = peripheralRouter ?? throw new ArgumentNullException(nameof(peripheralRouter));
            _commandDispatcher = commandDispatcher ?? throw new ArgumentNullException(nameof(commandDispatcher));
            // A missing logger factory is replaced with a NullLoggerFactory; the other
            // dependencies are required.
            _loggerFactory = loggerFactory ?? new NullLoggerFactory();
            _logger = _loggerFactory.CreateLogger("ProxyBleDevice");

            // Seeding from the device means a first signal event at the same level is suppressed
            // rather than forwarded.
            _currentSignalLevel = _bleDevice.SignalStrength;
            
            _services = new Dictionary<IBleService, ProxyBleService>();
            // Only command listeners are set up here; device events stay unhooked until a Connect
            // command runs.
            ListenToExternalCommands();
            _logger.Debug($"ProxyBleDevice with id {bleDevice.DeviceId} created");
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // Device handlers are detached before the listeners so that no event reaches the
                // router while teardown runs. Dispose touches the device only to detach handlers,
                // and through UnregisterListeners.
                UnregisterDeviceEvents();
                UnregisterListeners();

                // The services lock is taken as in ForgetServices, since a discovery may still be
                // changing the map.
                lock (_servicesLock)
                {
                    // Each service proxy is disposed before the map is cleared, so none is left
                    // undisposed.
                    foreach (var service in _services)
                    {
                        service.Value.Dispose();
                    }

                    _services.Clear();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Detaches device events but leaves the command listeners registered, so later commands
        /// still reach this device. Because the Disconnected handler is already gone, the
        /// disconnect below sends no DisconnectedEvent.
        /// </summary>
        public async Task Reset()
        {
            UnregisterDeviceEvents();

            // Services are forgotten before disconnecting; the _services map is not cleared here,
            // only in ForgetServices and Dispose.
            await _bleDevice.ForgetServices().ConfigureAwait(false);
            await _bleDevice.Disconnect().ConfigureAwait(false);
        }

        private void RegisterDeviceEvents()
        {
            // Each += adds one more subscription, so calling this twice would forward every event
            // twice; Connect detaches first to prevent that.
            _bleDevice.Disconnected += BleDeviceOnDisconnected;
            _bleDevice.StateChanged += BleDeviceOnStateChanged;
            _bleDevice.ConnectionParameterUpdate += BleDeviceOnConnectionParameterUpdate;
            _bleDevice.MtuSizeChanged += BleDeviceOnMtuSizeChanged;
            _bleDevice.NameChanged += BleDeviceOnNameChanged;
            _bleDevice.PacketLengthUpdate += BleDeviceOnPacketLengthUpdate;
            _bleDevice.SignalStrengthChanged += BleDeviceOnSignalStrengthChanged;
        }

        private void UnregisterDeviceEvents()
        {
            _bleDevice.Disconnected -= BleDeviceOnDisconnected;
            _bleDevice.StateChanged -= BleDeviceOnStateChanged;
            _bleDevice.ConnectionParameterUpdate -= BleDeviceOnConnectionParameterUpdate;
            _bleDevice.MtuSizeChanged -= BleDeviceOnMtuSizeChanged;
            _bleDevice.NameChanged -= BleDeviceOnNameChanged;
            _bleDevice.PacketLengthUpdate -= BleDeviceOnPacketLengthUpdate;
            _bleDevice.SignalStrengthChanged -= BleDeviceOnSignalStrengthChanged;
        }

        /// <summary>
        /// Maps each command type to its handler for this device; the dispatcher routes an incoming
        /// command to the matching handler and sends back the returned response.
        /// </summary>
        private void ListenToExternalCommands()
        {
            _commandDispatcher.RegisterDeviceListener(_bleDevice, new CommandListener<ConnectCommand>(Connect));
            _commandDispatcher.RegisterDeviceListener(_bleDevice, new CommandListener<DiscoverServicesCommand>(DiscoverServices));
            _commandDispatcher.RegisterDeviceListener(_bleDevice, new CommandListener<DisconnectCommand>(Disconnect));
            _commandDispatcher.RegisterDeviceListener(_bleDevice, new CommandListener<GetNameCommand>(GetName));
            _commandDispatcher.RegisterDeviceListener(_bleDevice, new CommandListener<NegotiateMtuSizeCommand>(NegotiateMtuSize));
            _commandDispatcher.RegisterDeviceListener(_bleDevice, new CommandListener<ForgetServicesCommand>(ForgetServices));
            _commandDispatcher.RegisterDeviceListener(_bleDevice, new CommandListener<UpdatePacketLengthCommand>(UpdatePacketLength));
            _commandDispatcher.RegisterDeviceListener(_bleDevice, new CommandListener<GetMtuSizeCommand>(GetMtuSize));
            _commandDispatcher.RegisterDeviceListener(_bleDevice, new CommandListener<GetRssiCommand>(GetRssi));
            _commandDispatcher.RegisterDeviceListener(_bleDevice, new CommandListener<GetStateCommand>(GetState));
        }

        /// <summary>
        /// Builds new listener objects with the same handlers and command types as
        /// ListenToExternalCommands, one for each registration made there.
        /// </summary>
        private void UnregisterListeners()
        {
            _commandDispatcher.UnregisterDeviceListener(_bleDevice, new CommandListener<ConnectCommand>(Connect));
            _commandDispatcher.UnregisterDeviceListener(_bleDevice, new CommandListener<DiscoverServicesCommand>(DiscoverServices));
            _commandDispatcher.UnregisterDeviceListener(_bleDevice, new CommandListener<DisconnectCommand>(Disconnect));
            _commandDispatcher.UnregisterDeviceListener(_bleDevice, new CommandListener<GetNameCommand>(GetName));
            _commandDispatcher.UnregisterDeviceListener(_bleDevice, new CommandListener<NegotiateMtuSizeCommand>(NegotiateMtuSize));
            _commandDispatcher.UnregisterDeviceListener(_bleDevice, new CommandListener<ForgetServicesCommand>(ForgetServices));
            _commandDispatcher.UnregisterDeviceListener(_bleDevice, new CommandListener<UpdatePacketLengthCommand>(UpdatePacketLength));
            _commandDispatcher.UnregisterDeviceListener(_bleDevice, new CommandListener<GetMtuSizeCommand>(GetMtuSize));
            _commandDispatcher.UnregisterDeviceListener(_bleDevice, new CommandListener<GetRssiCommand>(GetRssi));
            _commandDispatcher.UnregisterDeviceListener(_bleDevice, new CommandListener<GetStateCommand>(GetState));
        }

        /// <summary>
        /// Detaches handlers, disconnects, then sends the disconnect event itself. If the
        /// disconnect throws and the device is still connected, the handlers are reattached so
        /// events keep flowing.
        /// </summary>
        private async Task<ResponseBase> Disconnect(DisconnectCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);

            try
            {
                // Detaching first keeps the device's own Disconnected event from reaching the
                // router during this call.
                UnregisterDeviceEvents();
                await _bleDevice.Disconnect().ConfigureAwait(false);
                // The handler is called directly because it was detached above, so the remote side
                // still receives exactly one DisconnectedEvent for a commanded disconnect.
                BleDeviceOnDisconnected(this, new DisconnectedEventArgs(22));
                return new DisconnectResponse {Id = command.Id, DeviceId = _bleDevice.DeviceId};
            }
            catch (Exception exception)
            {
                // A device left connected gets its handlers back, detached above.
                if (!IsDisconnected)
                {
                    RegisterDeviceEvents();
                }
                _logger.Error(exception, "Exception occurred while handling DiscoverServicesCommand: " + exception.Message);
                return new DisconnectResponse(ResponseErrors.UnknownError, $"Exception occurred while handling DiscoverServicesCommand with Id {command.Id}, {_bleDevice.DeviceId} {exception.Message}")
                    { Id = command.Id, DeviceId = _bleDevice.DeviceId };
            }
        }

        /// <summary>
        /// Attaches device handlers before connecting so that state changes raised during the
        /// connect are already forwarded.
        /// </summary>
        private async Task<ResponseBase> Connect(ConnectCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);

            try
            {
                // Removing before adding keeps exactly one subscription per event when Connect is
                // sent repeatedly.
                UnregisterDeviceEvents();
                RegisterDeviceEvents();
                await _bleDevice.Connect().ConfigureAwait(false);
                return new ConnectResponse {Id = command.Id, DeviceId = _bleDevice.DeviceId};
            }
            catch (Exception exception)
            {
                // After a failed connect nothing stays attached; a later Connect attaches the
                // handlers again.
                UnregisterDeviceEvents();
                _logger.Error(exception, $"Exception occurred while handling ConnectCommand with id {command.Id}: {exception.Message}");
                return new ConnectResponse(ResponseErrors.UnknownError, $"Exception occurred while handling ConnectCommand with id {command.Id} {exception.Message}")
                    { Id = command.Id, DeviceId = _bleDevice.DeviceId };
            }
        }

        /// <summary>
        /// Asks the device for the requested service ids and adds a proxy only for services not yet
        /// in the map. Existing proxies are kept, and services missing from this result stay in the
        /// map until ForgetServices or Dispose.
        /// </summary>
        private async Task<ResponseBase> DiscoverServices(DiscoverServicesCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);

            try
            {
                // ToList runs the discovery result once, so the later Except and Select both see
                // the same list.
                var services = (await _bleDevice.DiscoverServices(command.Parameters.ServiceIds).ConfigureAwait(false)).ToList();
                lock (_servicesLock)
                {
                    // The ToList runs the lazy Except before the loop writes to the dictionary;
                    // enumerating Keys while adding would throw. Example: map holds A, discovery
                    // returns A and B, so only B gets a new proxy.
                    foreach (var bleService in services.Except(_services.Keys).ToList())
                    {
                        _services[bleService] = new ProxyBleService(bleService, _remoteChannelPeripheralRouter, _commandDispatcher, _loggerFactory);
                    }
                }

                // The response lists the UUIDs of all discovered services, including those that
                // already had a proxy.
                return new DiscoverServicesResponse {Id = command.Id, DeviceId = _bleDevice.DeviceId, Services = services.Select(s => s.Uuid).ToArray()};
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Exception occurred while handling DiscoverServicesCommand with id {command.Id}: {exception.Message}");
                return new DiscoverServicesResponse(ResponseErrors.UnknownError, $"Exception occurred while handling DiscoverServicesCommand with id {command.Id} {exception.Message}")
                    { Id = command.Id, DeviceId = _bleDevice.DeviceId };
            }
        }

        private async Task<ResponseBase> GetName(GetNameCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);

            try
            {
                // Reads Name synchronously; wrapping in Task.FromResult keeps the async signature
                // without real waiting.
                return await Task.FromResult(new GetNameResponse {Id = command.Id, DeviceId = _bleDevice.DeviceId, Name = _bleDevice.Name}).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Exception occurred while handling GetName command with id {command.Id}: {exception.Message}");
                return await Task.FromResult(new GetNameResponse(ResponseErrors.UnknownError, $"Error handing GetName with id {command.Id} {exception.Message}")
                    { Id = command.Id, DeviceId = _bleDevice.DeviceId}).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Not async, so the try only catches exceptions from building the response. Returning a
        /// completed task means the error shows up as an error response rather than a faulted task.
        /// </summary>
        private Task<ResponseBase> GetState(GetStateCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);

            try
            {
                // The cast to ResponseBase is needed because Task<T> is not covariant.
                return Task.FromResult((ResponseBase) new GetStateResponse {DeviceId = _bleDevice.DeviceId, State = _bleDevice.State, Id = command.Id});
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Exception occurred while handling GetState command with id {command.Id}: {exception.Message}");
                return Task.FromResult((ResponseBase)new GetStateResponse(ResponseErrors.UnknownError, $"Error handing GetState with id {command.Id} {exception.Message}")
                    { Id = command.Id });
            }
        }

        private Task<ResponseBase> GetRssi(GetRssiCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);

            try
            {
                return Task.FromResult((ResponseBase) new GetRssiResponse {DeviceId = _bleDevice.DeviceId, Rssi = _bleDevice.Rssi, Id = command.Id});
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Exception occurred while handling GetRssi command with id {command.Id}: {exception.Message}");
                return Task.FromResult((ResponseBase)new GetRssiResponse(ResponseErrors.UnknownError, $"Error handing GetRssi command with id {command.Id} {exception.Message}")
                    { Id = command.Id, DeviceId = _bleDevice.DeviceId});
            }
        }

        private Task<ResponseBase> GetMtuSize(GetMtuSizeCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);

            try
            {
                return Task.FromResult((ResponseBase)new GetMtuSizeResponse {DeviceId = _bleDevice.DeviceId, MtuSize = _bleDevice.MtuSize, Id = command.Id});
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Exception occurred while handling GetMtuSize command with id {command.Id}: {exception.Message}");
                return Task.FromResult((ResponseBase)new GetMtuSizeResponse(ResponseErrors.UnknownError, $"Error handing GetMtuSize command with id {command.Id} {exception.Message}")
                    {Id = command.Id, DeviceId = _bleDevice.DeviceId});
            }
        }

        /// <summary>
        /// Passes the requested length to the device. The response holds no length; an actual
        /// change comes back later as a PacketLengthUpdateEvent if handlers are attached.
        /// </summary>
        private async Task<ResponseBase> UpdatePacketLength(UpdatePacketLengthCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);

            try
            {
                await _bleDevice.UpdatePacketLength(command.Parameters.RequestedLength).ConfigureAwait(false);
                return new UpdatePacketLengthResponse {DeviceId = _bleDevice.DeviceId, Id = command.Id};
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Exception occurred while handling UpdatePacketLength command with id {command.Id}: {exception.Message}");
                return await Task.FromResult(new UpdatePacketLengthResponse(ResponseErrors.UnknownError, $"Error handing UpdatePacketLength command with id {command.Id} {exception.Message}")
                    {Id = command.Id, DeviceId = _bleDevice.DeviceId}).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Forgets services on the device first, then disposes and drops every proxy. If the device
        /// call throws, the proxies and map stay untouched.
        /// </summary>
        private async Task<ResponseBase> ForgetServices(ForgetServicesCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);

            try
            {
                await _bleDevice.ForgetServices().ConfigureAwait(false);
                lock (_servicesLock)
                {
                    foreach (var proxyBleService in _services)
                    {
                        proxyBleService.Value.Dispose();
                    }

                    _services.Clear();
                }

                return new ForgetServicesResponse {DeviceId = _bleDevice.DeviceId, Id = command.Id};
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Exception occurred while handling ForgetServices command with id {command.Id}: {exception.Message}");
                return await Task.FromResult(new ForgetServicesResponse(ResponseErrors.UnknownError, $"Error handing ForgetServices command with id {command.Id} {exception.Message}")
                    {Id = command.Id, DeviceId = _bleDevice.DeviceId}).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Lets the device negotiate and replies with the MtuSize read after the await, which is
        /// the negotiated value as the device reports it.
        /// </summary>
        private async Task<ResponseBase> NegotiateMtuSize(NegotiateMtuSizeCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);

            try
            {
                await _bleDevice.NegotiateMtu().ConfigureAwait(false);
                return new NegotiateMtuSizeResponse {DeviceId = _bleDevice.DeviceId, MtuSize = _bleDevice.MtuSize, Id = command.Id};
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"Exception occurred while handling NegotiateMtuSize command with id {command.Id}: {exception.Message}");
                return await Task.FromResult(new NegotiateMtuSizeResponse(ResponseErrors.UnknownError, $"Error handing NegotiateMtuSize command with id {command.Id} {exception.Message}")
                    {Id = command.Id}).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Event handlers are async void, so an exception would not reach the raiser; each one
        /// catches and logs it instead. Also called directly from Disconnect.
        /// </summary>
        private async void BleDeviceOnDisconnected(object sender, DisconnectedEventArgs e)
        {
            try
            {
                await _remoteChannelPeripheralRouter.SendAsync(new DisconnectedEvent(_bleDevice.DeviceId, e.Reason)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Exception occurred while SendAsync");
            }
        }

        /// <summary>
        /// Forwards both old and new state so the remote side can follow transitions without asking
        /// for state.
        /// </summary>
        private async void BleDeviceOnStateChanged(object sender, StateChangeEventArgs e)
        {
            try
            {
                await _remoteChannelPeripheralRouter.SendAsync(new StateChangedEvent(_bleDevice.DeviceId, e.OldState, e.NewState)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Exception occurred while SendAsync");
            }
        }

        private async void BleDeviceOnSignalStrengthChanged(object sender, SignalStrengthChangedEventArgs e)
        {
            try
            {
                // The signal strength often changes between two levels, which leads to a lot of signal 
                // strength updates - and these updates would of course flood the remote part of the system.
                // Therefore we will only pass on signal strengths if they are 
                // different from the current signal strength level:
                if(_currentSignalLevel == e.SignalStrength) return;
                // Updated before the send, so a failed send still counts this level as current and
                // the same level is not retried.
                _currentSignalLevel = e.SignalStrength;

                // Example: with current level A, readings A, B, B, A forward only B and then A.
                await _remoteChannelPeripheralRouter.SendAsync(new SignalStrengthChangedEvent(_bleDevice.DeviceId, e.SignalStrength)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Exception occurred while SendAsync");
            }
        }

        /// <summary>
        /// Forwards the receive and transmit octet limits the device reports after a packet length
        /// change.
        /// </summary>
        private async void BleDeviceOnPacketLengthUpdate(object sender, PacketLengthUpdateEventArgs e)
        {
            try
            {
                await _remoteChannelPeripheralRouter.SendAsync(new PacketLengthUpdateEvent(_bleDevice.DeviceId, e.MaxRxOctets, e.MaxTxOctets)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Exception occurred while SendAsync");
            }
        }

        private async void BleDeviceOnNameChanged(object sender, NameChangedEventArgs e)
        {
            try
            {
                await _remoteChannelPeripheralRouter.SendAsync(new NameChangedEvent(_bleDevice.DeviceId, e.DeviceName)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Exception occurred while SendAsync");
            }
        }

        /// <summary>
        /// Both old and new MTU sizes are sent, unlike NegotiateMtuSize's response, which carries
        /// only the current size.
        /// </summary>
        private async void BleDeviceOnMtuSizeChanged(object sender, MtuSizeChangedEventArgs e)
        {
            try
            {
                await _remoteChannelPeripheralRouter.SendAsync(new MtuSizeChangedEvent(_bleDevice.DeviceId, e.OldMtuSize, e.MtuSize)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Exception occurred while SendAsync");
            }
        }

        /// <summary>
        /// Forwards latency, connection interval bounds and supervision timeout as the event
        /// arguments give them.
        /// </summary>
        private async void BleDeviceOnConnectionParameterUpdate(object sender, ConnectionParametersUpdateEventArgs e)
        {
            try
            {
                await _remoteChannelPeripheralRouter.SendAsync(
                    new ConnectionParameterUpdateEvent(_bleDevice.DeviceId, e.Latency, e.MaxConnectionIntervalMs, e.MinConnectionIntervalMs, e.SupervisionTimeoutMs)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Exception occurred while SendAsync");
            }
        }
    }
}
