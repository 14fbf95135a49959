/*
 * Mirrors one local BLE service over the remote channel. It registers dispatcher listeners for
 * characteristic and included-service discovery, keyed by the wrapped service, and answers each
 * command by running the discovery locally. Newly seen characteristics and included services get
 * their own proxies, which are cached in two dictionaries under separate locks so that repeat
 * discoveries reuse them. Dispose unregisters the listeners and disposes the cached proxies; a
 * nested service proxy in turn disposes its own children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleService;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using CyveZo.XPlatform.RemoteCommunication.Peripheral.Extensions;
using DiscoverCharacteristicsCommand = CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleService.DiscoverCharacteristicsCommand;
using DiscoverIncludedServicesCommand = CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleService.DiscoverIncludedServicesCommand;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Ble
{
    internal sealed class ProxyBleService : IDisposable
    {
        private readonly IBleService _bleService;
        private readonly IRemoteChannelPeripheralRouter _peripheralRouter;
        private readonly ICommandDispatcher _commandDispatcher;
        private readonly ILogger _logger;
        private readonly ILoggerFactory _loggerFactory;
        private bool _disposed;
        /// <summary>
        /// Keyed by the local characteristic objects using their own equality, which decides
        /// whether a rediscovered characteristic counts as already proxied.
        /// </summary>
        private readonly Dictionary<IBleCharacteristic, ProxyBleCharacteristic> _characteristics;
        private readonly Dictionary<IBleService, ProxyBleService> _includedServices;
        public Uuid Uuid => _bleService.Uuid;
        /// <summary>
        /// Each cache has its own lock, so the two kinds of discovery don't wait on each other;
        /// Dispose takes them one at a time.
        /// </summary>
        private readonly object _characteristicsLock = new object();
        private readonly object _includedServicesLock = new object();
        
        /// <summary>
        /// Service and dispatcher are required. The router is stored without a check and passed on
        /// to every child proxy.
        /// </summary>
        public ProxyBleService(IBleService service, IRemoteChannelPeripheralRouter peripheralRouter, ICommandDispatcher commandDispatcher, ILoggerFactory loggerFactory)
        {
            _bleService = service ?? throw new ArgumentNullException(nameof(service));
            _commandDispatcher = commandDispatcher ?? throw new ArgumentNullException(nameof(commandDispatcher));
            _peripheralRouter = peripheralRouter;
            _loggerFactory = loggerFactory ?? new NullLoggerFactory();
            _logger = _loggerFactory.CreateLogger(nameof(ProxyBleService));
            _characteristics = new Dictionary<IBleCharacteristic, ProxyBleCharacteristic>();
            _includedServices = new Dictionary<IBleService, ProxyBleService>();
            // Registered with _bleService as the key. Dispose unregisters with the same key and
            // method groups.
            _commandDispatcher.RegisterServiceListener<DiscoverCharacteristicsCommand>(_bleService, DiscoverCharacteristics);
            _commandDispatcher.RegisterServiceListener<DiscoverIncludedServicesCommand>(_bleService, DiscoverIncludedServices);
            _logger.Debug($"ProxyBleService with id {service.Uuid} created");
        }
        
        /// <summary>
        /// The discovery itself is awaited outside the lock, and only the cache update is locked.
        /// The response lists the Uuids of everything discovered, not just new entries: if A is
        /// cached and discovery returns A and B, only B gets a proxy, but both Uuids are returned.
        /// </summary>
        private async Task<ResponseBase> DiscoverIncludedServices(DiscoverIncludedServicesCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);
            try
            {
                var result = (await _bleService.DiscoverIncludedServices().ConfigureAwait(false)).ToList();
                lock (_includedServicesLock)
                {
                    // Except also removes duplicates within the result, so a service listed twice
                    // still gets only one proxy.
                    foreach (var service in result.Except(_includedServices.Keys))
                        _includedServices[service] = new ProxyBleService(service, _peripheralRouter, _commandDispatcher, _loggerFactory);
                }
                return new DiscoverIncludedServicesResponse{Id = command.Id, Services = result.Select(s => s.Uuid).ToArray()};
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error handing DiscoverIncludedServicesCommand with id {command.Id}: {ex.Message}.");
                return new DiscoverIncludedServicesResponse(ResponseErrors.Unknown, $"Error handing DiscoverIncludedServicesCommand with id {command.Id} {ex.Message}"){Id = command.Id};
            }
        }

        private async Task<ResponseBase> DiscoverCharacteristics(DiscoverCharacteristicsCommand command)
        {
            command.TraceCommandBaseToLogger(_logger);
            try
            {
                // The requested characteristic Uuids are passed straight to the local discovery,
                // which decides the filtering.
                var result = (await _bleService.DiscoverCharacteristics(command.Parameters.CharacteristicUuids).ConfigureAwait(false)).ToList();
                lock (_characteristicsLock)
                {
                    foreach (var characteristic in result.Except(_characteristics.Keys).ToList())
                        _characteristics[characteristic] = new ProxyBleCharacteristic(characteristic, _peripheralRouter, _commandDispatcher, _loggerFactory);
                }
                // Built from the full result, so characteristics that were already cached are
                // reported again.
                return new DiscoverCharacteristicsResponse{Id = command.Id, Characteristics = GetDiscoveredCharacteristics(result)};
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error handing DiscoverCharacteristicsCommand with id {command.Id}: {ex.Message}.");
                return new DiscoverCharacteristicsResponse(ResponseErrors.Unknown, $"Error handing DiscoverCharacteristicsCommand with id {command.Id} {ex.Message}"){Id = command.Id};
            }
        }

        /// <summary>
        /// Null or empty input gives an empty array. Otherwise it pairs each Uuid with its
        /// Properties in discovery order.
        /// </summary>
        private static DiscoverCharacteristicsResponse.DiscoveredCharacteristics[] GetDiscoveredCharacteristics(IList<IBleCharacteristic> result)
        {
            if (result == null || !result.Any())
                return Array.Empty<DiscoverCharacteristicsResponse.DiscoveredCharacteristics>();
            return result.Select(bleCharacteristic => new DiscoverCharacteristicsResponse.DiscoveredCharacteristics
            {
                Uuid = bleCharacteristic.Uuid,
                Properties = bleCharacteristic.Properties
            }).ToArray();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            
            // Listeners are removed before the children are disposed, so the dispatcher can no
            // longer start a discovery through this proxy during teardown.
            _commandDispatcher.UnregisterServiceListener<DiscoverCharacteristicsCommand>(_bleService, DiscoverCharacteristics);
            _commandDispatcher.UnregisterServiceListener<DiscoverIncludedServicesCommand>(_bleService, DiscoverIncludedServices);

            lock (_characteristicsLock)
            {
                foreach (var characteristic in _characteristics)
                    characteristic.Value.Dispose();
                _characteristics.Clear();
            }

            lock (_includedServicesLock)
            {
                foreach (var service in _includedServices)
                    service.Value.Dispose();
                _includedServices.Clear();
            }
            _disposed = true;
        }
    }
}
