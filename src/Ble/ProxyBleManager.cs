/*
 * Bridges a local BLE manager to a remote channel. Scan commands arriving through the command
 * dispatcher are run on the manager, and the manager's device, state and scan-state events are
 * relayed outward through the peripheral router. Each device reported as added gets a
 * ProxyBleDevice, held in a concurrent dictionary keyed by device id. Disconnected proxies are
 * pruned when a scan starts. ResetAsync resets and then releases all proxies, and Dispose unhooks
 * everything the constructor wired up before releasing them.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.Ble.Contracts.Events;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleManager;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using CyveZo.XPlatform.RemoteCommunication.Peripheral.Extensions;
using StartScanCommand = CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleManager.StartScanCommand;
using StopScanCommand = CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleManager.StopScanCommand;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Ble
{
    internal sealed class ProxyBleManager : IDisposable
    {
        private readonly IBleManager _bleManager;
        private readonly IRemoteChannelPeripheralRouter _remoteChannelPeripheralRouter;
        /// <summary>
        /// Written by the DeviceUpdate handler, pruned by StartScan and emptied by CleanupDevices,
        /// so it may be touched from event and command paths at once.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ProxyBleDevice> _devices;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ICommandDispatcher _commandDispatcher;
        private bool _disposed;
        private readonly ILogger _logger;
        public ProxyBleManager(IBleManager bleManager, IRemoteChannelPeripheralRouter peripheralRouter, ICommandDispatcher dispatcher, ILoggerFactory loggerFactory)
        {
            // A null logger factory falls back to NullLoggerFactory, and that fallback is handed
            // on to every device proxy. The dispatcher gets no explicit check, so a null one fails
            // at the first RegisterListener call below.
            _loggerFactory = loggerFactory ?? new NullLoggerFactory();
            _bleManager = bleManager ?? throw new ArgumentNullException(nameof(bleManager));
            _remoteChannelPeripheralRouter = peripheralRouter ?? throw new ArgumentNullException(nameof(peripheralRouter));
            _commandDispatcher = dispatcher;
            _devices = new ConcurrentDictionary<Guid, ProxyBleDevice>();
            _logger = (loggerFactory ?? new NullLoggerFactory()).CreateLogger("ProxyBleManager");
            // These method groups are the same ones passed to UnregisterListener in Dispose, which
            // is what lets the unregistration match them.
            dispatcher.RegisterListener<StartScanCommand>(StartScan);
            dispatcher.RegisterListener<StopScanCommand>(StopScan);
            _bleManager.DeviceUpdate += BleManagerOnDeviceUpdate;
            _bleManager.StateChanged += BleManagerOnStateChanged;
            _bleManager.ScanStateChanged += BleManagerScanStateChanged;
            _logger.Debug("ProxyBleManager created");
        }

        /// <summary>
        /// Devices are reset while still live and only then disposed and removed, so the order of
        /// these two steps matters.
        /// </summary>
        public async Task ResetAsync()
        {
            await ResetDevices().ConfigureAwait(false);
            CleanupDevices();
            await Task.Delay(0).ConfigureAwait(false);
        }

        /// <summary>
        /// Prunes disconnected proxies, then starts scanning with the timeout, scan type and
        /// service ids carried by the command. Any exception becomes a StartScanResponse with
        /// ResponseErrors.Unknown and the same Id, so the caller always gets a response.
        /// </summary>
        private async Task<ResponseBase> StartScan(StartScanCommand args)
        {
            args.TraceCommandBaseToLogger(_logger);
            try
            {
                // Pruning first means a device that was disconnected and shows up again in this
                // scan is not turned away as already known by the DeviceUpdate handler.
                RemoveDisconnectedDevices();
                await _bleManager.StartScanning(args.Parameters.Timeout, args.Parameters.ScanType, args.Parameters.ServiceIds).ConfigureAwait(false);
                return new StartScanResponse{Id = args.Id};
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"StartScanCommand with id {args.Id} error: {ex.Message}");
                return new StartScanResponse(ResponseErrors.Unknown, $"Failed to start scan {args.Id} {ex.Message}"){Id = args.Id};
            }
        }

        private void RemoveDisconnectedDevices()
        {
            // The disconnected set is snapshotted first so the same list drives both the removal
            // and the disposal.
            var disconnectedDevices = _devices.Where(d => d.Value.IsDisconnected).ToList();
            foreach (var device in disconnectedDevices)
            {
                // Removed in place, so a device added by DeviceUpdate meanwhile stays; disposal
                // follows the removal, so the dictionary never holds a disposed proxy.
                _devices.TryRemove(device.Key, out _);
                device.Value.Dispose();
            }
        }

        /// <summary>
        /// Mirrors StartScan: success and failure both return a StopScanResponse echoing the
        /// command Id.
        /// </summary>
        private async Task<ResponseBase> StopScan(StopScanCommand args)
        {
            args.TraceCommandBaseToLogger(_logger);
            try
            {
                await _bleManager.StopScanning().ConfigureAwait(false);
                return new StopScanResponse{Id = args.Id};
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"StopScanCommand error: {ex.Message}");
                return new StopScanResponse(ResponseErrors.Unknown, $"Failed to stop scan {args.Id} {ex.Message}"){Id = args.Id};
            }
        }

        /// <summary>
        /// For an added device, creates and stores a proxy, then relays a DeviceUpdateEvent with
        /// id, Rssi and signal strength. An update with Added false is only relayed; its proxy
        /// stays in the dictionary until pruning or cleanup.
        /// </summary>
        private async void BleManagerOnDeviceUpdate(object sender, DeviceUpdateEventArgs e)
        {
            _logger.Debug($"DeviceUpdate event: Device={e.Device.DeviceId}, Added={e.Added}");
            if (e.Added)
            {
                // A repeated add for a known id returns here, so neither a second proxy nor a
                // second event is produced.
                if (_devices.ContainsKey(e.Device.DeviceId))
                {
                    _logger.Warn($"DeviceUpdate - New Device, but device is already known: {e.Device.DeviceId}");
                    return;
                }
                var device = new ProxyBleDevice(e.Device, _remoteChannelPeripheralRouter, _commandDispatcher, _loggerFactory);
                _devices[e.Device.DeviceId] = device;
                _logger.Debug($"Adding device: {e.Device.DeviceId}");
            }
            try
            {
                // Send failures are caught and logged because this handler is async void, and an
                // exception escaping it could not reach the event raiser.
                await _remoteChannelPeripheralRouter.SendAsync(new DeviceUpdateEvent{Added = e.Added, DeviceId = e.Device.DeviceId, Rssi = e.Device.Rssi, SignalStrength = e.Device.SignalStrength}).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error occured while SendAsync");
            }
        }

        /// <summary>
        /// Relays the old and new manager state unchanged; send errors are logged and swallowed for
        /// the same async void reason.
        /// </summary>
        private async void BleManagerOnStateChanged(object sender, BleManagerStateChangeEventArgs e)
        {
            _logger.Debug($"StateChanged event: Old State={e.OldState}, New State={e.NewState}");
            try
            {
                await _remoteChannelPeripheralRouter.SendAsync(new BleManagerStateChangedEvent{OldState = e.OldState, NewState = e.NewState}).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error occured while SendAsync");
            }
        }

        /// <summary>
        /// Relays only the new scan state; there is no old value to forward.
        /// </summary>
        private async void BleManagerScanStateChanged(object sender, ScanStateChangedEventArgs e)
        {
            _logger.Debug($"ScanStateChanged event: New State={e.State}");
            try
            {
                await _remoteChannelPeripheralRouter.SendAsync(new ScanStateChangedEvent{State = e.State}).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error occured while SendAsync");
            }
        }

        /// <summary>
        /// Values on a ConcurrentDictionary is a snapshot, so each proxy is disposed before the
        /// dictionary is cleared.
        /// </summary>
        private void CleanupDevices()
        {
            foreach (var d in _devices.Values)
                d.Dispose();
            _devices.Clear();
        }

        /// <summary>
        /// Resets run one after another, each awaited before the next starts.
        /// </summary>
        private async Task ResetDevices()
        {
            foreach (var d in _devices.Values)
                await d.Reset().ConfigureAwait(false);
        }

        /// <summary>
        /// A second call does nothing. Handlers are detached before the wrapped manager is
        /// disposed, so no event arrives mid-teardown. The wrapped manager is disposed here as
        /// well.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                if (_bleManager != null)
                {
                    _bleManager.DeviceUpdate -= BleManagerOnDeviceUpdate;
                    _bleManager.StateChanged -= BleManagerOnStateChanged;
                    _bleManager.ScanStateChanged -= BleManagerScanStateChanged;
                    _bleManager.Dispose();
                }
                _commandDispatcher.UnregisterListener<StartScanCommand>(StartScan);
                _commandDispatcher.UnregisterListener<StopScanCommand>(StopScan);
                CleanupDevices();
                _disposed = true;
            }
        }
    }
}
