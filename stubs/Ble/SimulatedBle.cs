// Stand-in for a device's Bluetooth LE stack: a simulated manager with simulated devices, services,
// characteristics and descriptors held in memory. What only the radio changes (adapter state, name,
// signal strength, connection parameters) is changed by a public method that raises its event.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.Ble.Contracts.Events;
using CyveZo.XPlatform.Ble.Contracts.Exceptions;

namespace BleSimulation
{
    public sealed class SimulatedBleManager : IBleManager
    {
        private readonly List<SimulatedBleDevice> _devices;
        private CancellationTokenSource _scan;

        public SimulatedBleManager(params SimulatedBleDevice[] devices)
        {
            _devices = devices.ToList();
        }

        public event EventHandler<DeviceUpdateEventArgs> DeviceUpdate;
        public event EventHandler<BleManagerStateChangeEventArgs> StateChanged;
        public event EventHandler<ScanStateChangedEventArgs> ScanStateChanged;

        public BleManagerState State { get; private set; } = BleManagerState.PoweredOn;

        public bool IsDisposed { get; private set; }

        public void SetAdapterState(BleManagerState state)
        {
            var oldState = State;
            State = state;
            StateChanged?.Invoke(this, new BleManagerStateChangeEventArgs(oldState, state));
        }

        /// <summary>
        /// Reports each device holding one of the services (any device when none are given) as added,
        /// and stops by itself after the timeout.
        /// </summary>
        public Task StartScanning(TimeSpan timeout, ScanType scanType, Uuid[] serviceIds)
        {
            if (State != BleManagerState.PoweredOn)
            {
                throw new InvalidOperationException("The Bluetooth adapter is off");
            }

            var scan = new CancellationTokenSource();
            Interlocked.Exchange(ref _scan, scan)?.Cancel();
            ScanStateChanged?.Invoke(this, new ScanStateChangedEventArgs(ScanState.Scanning));
            foreach (var device in _devices.Where(d => Simulation.Matches(serviceIds, d.Services.Select(s => s.Uuid).ToArray())))
            {
                DeviceUpdate?.Invoke(this, new DeviceUpdateEventArgs(device, true));
            }

            Task.Delay(timeout, scan.Token).ContinueWith(_ => Stop(scan), TaskContinuationOptions.OnlyOnRanToCompletion);
            return Task.CompletedTask;
        }

        public Task StopScanning()
        {
            var scan = _scan;
            if (scan != null)
            {
                scan.Cancel();
                Stop(scan);
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _scan?.Cancel();
            IsDisposed = true;
        }

        private void Stop(CancellationTokenSource scan)
        {
            if (Interlocked.CompareExchange(ref _scan, null, scan) == scan)
            {
                ScanStateChanged?.Invoke(this, new ScanStateChangedEventArgs(ScanState.Stopped));
            }
        }
    }

    public sealed class SimulatedBleDevice : IBleDevice
    {
        /// <summary>
        /// The reason a link ends with when this side closes it: "terminated by local host".
        /// </summary>
        public const int LocalHostTerminated = 0x16;

        private readonly int _maxMtuSize;
        private readonly HashSet<SimulatedBleService> _discovered = new HashSet<SimulatedBleService>();

        public SimulatedBleDevice(Guid deviceId, string name, int rssi, SignalStrength signalStrength, int maxMtuSize, params SimulatedBleService[] services)
        {
            DeviceId = deviceId;
            Name = name;
            Rssi = rssi;
            SignalStrength = signalStrength;
            _maxMtuSize = maxMtuSize;
            Services = services;
            foreach (var service in services)
            {
                service.Attach(this);
            }
        }

        public event EventHandler<DisconnectedEventArgs> Disconnected;
        public event EventHandler<StateChangeEventArgs> StateChanged;
        public event EventHandler<ConnectionParametersUpdateEventArgs> ConnectionParameterUpdate;
        public event EventHandler<MtuSizeChangedEventArgs> MtuSizeChanged;
        public event EventHandler<NameChangedEventArgs> NameChanged;
        public event EventHandler<PacketLengthUpdateEventArgs> PacketLengthUpdate;
        public event EventHandler<SignalStrengthChangedEventArgs> SignalStrengthChanged;

        public Guid DeviceId { get; }
        public string Name { get; private set; }
        public DeviceState State { get; private set; }
        public int Rssi { get; private set; }
        public SignalStrength SignalStrength { get; private set; }

        /// <summary>
        /// Starts at 23, the size every link has before a negotiation.
        /// </summary>
        public int MtuSize { get; private set; } = 23;

        /// <summary>
        /// Starts at 27 octets, the length every link has before an update.
        /// </summary>
        public int PacketLength { get; private set; } = 27;

        public IReadOnlyList<SimulatedBleService> Services { get; }

        public Task Connect()
        {
            SetState(DeviceState.Connected);
            return Task.CompletedTask;
        }

        public Task Disconnect()
        {
            SetState(DeviceState.Disconnected);
            Disconnected?.Invoke(this, new DisconnectedEventArgs(LocalHostTerminated));
            return Task.CompletedTask;
        }

        public Task<IEnumerable<IBleService>> DiscoverServices(Uuid[] serviceIds)
        {
            return Task.FromResult(Discovered(Services.Where(s => Simulation.Matches(serviceIds, s.Uuid))));
        }

        /// <summary>
        /// Forgets what was discovered: its services refuse discovery until they are discovered again.
        /// </summary>
        public Task ForgetServices()
        {
            lock (_discovered)
            {
                _discovered.Clear();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Raises the MTU to the largest the device takes.
        /// </summary>
        public Task NegotiateMtu()
        {
            var oldMtuSize = MtuSize;
            MtuSize = _maxMtuSize;
            MtuSizeChanged?.Invoke(this, new MtuSizeChangedEventArgs(oldMtuSize, MtuSize));
            return Task.CompletedTask;
        }

        public Task UpdatePacketLength(int requestedLength)
        {
            PacketLength = requestedLength;
            PacketLengthUpdate?.Invoke(this, new PacketLengthUpdateEventArgs(requestedLength, requestedLength));
            return Task.CompletedTask;
        }

        public void SetName(string name)
        {
            Name = name;
            NameChanged?.Invoke(this, new NameChangedEventArgs(name));
        }

        public void UpdateSignal(int rssi, SignalStrength signalStrength)
        {
            Rssi = rssi;
            SignalStrength = signalStrength;
            SignalStrengthChanged?.Invoke(this, new SignalStrengthChangedEventArgs(signalStrength));
        }

        public void UpdateConnectionParameters(int latency, double minConnectionIntervalMs, double maxConnectionIntervalMs, int supervisionTimeoutMs)
        {
            ConnectionParameterUpdate?.Invoke(this, new ConnectionParametersUpdateEventArgs(latency, minConnectionIntervalMs, maxConnectionIntervalMs, supervisionTimeoutMs));
        }

        internal IEnumerable<IBleService> Discovered(IEnumerable<SimulatedBleService> services)
        {
            var list = services.ToList();
            lock (_discovered)
            {
                _discovered.UnionWith(list);
            }

            return list;
        }

        internal void CheckDiscovered(SimulatedBleService service)
        {
            lock (_discovered)
            {
                if (!_discovered.Contains(service))
                {
                    throw new InvalidOperationException($"Service {service.Uuid} is not discovered");
                }
            }
        }

        private void SetState(DeviceState state)
        {
            var oldState = State;
            State = state;
            StateChanged?.Invoke(this, new StateChangeEventArgs(oldState, state));
        }
    }

    public sealed class SimulatedBleService : IBleService
    {
        private readonly SimulatedBleCharacteristic[] _characteristics;
        private readonly SimulatedBleService[] _includedServices;
        private SimulatedBleDevice _device;

        public SimulatedBleService(Uuid uuid, SimulatedBleCharacteristic[] characteristics, params SimulatedBleService[] includedServices)
        {
            Uuid = uuid;
            _characteristics = characteristics;
            _includedServices = includedServices;
            foreach (var characteristic in characteristics)
            {
                characteristic.Service = this;
            }
        }

        public Uuid Uuid { get; }
        public IBleDevice Device => _device;

        public Task<IEnumerable<IBleCharacteristic>> DiscoverCharacteristics(Uuid[] characteristicIds)
        {
            _device.CheckDiscovered(this);
            return Task.FromResult(_characteristics.Where(c => Simulation.Matches(characteristicIds, c.Uuid)).Cast<IBleCharacteristic>().ToList().AsEnumerable());
        }

        public Task<IEnumerable<IBleService>> DiscoverIncludedServices()
        {
            _device.CheckDiscovered(this);
            return Task.FromResult(_device.Discovered(_includedServices));
        }

        internal void Attach(SimulatedBleDevice device)
        {
            _device = device;
            foreach (var service in _includedServices)
            {
                service.Attach(device);
            }
        }
    }

    /// <summary>
    /// Reads back what was last written; a write is raised back as a notification or indication
    /// while those are on.
    /// </summary>
    public sealed class SimulatedBleCharacteristic : IBleCharacteristic
    {
        private readonly StoredValue _value;
        private readonly SimulatedBleDescriptor[] _descriptors;
        private bool _notifying;
        private bool _indicating;

        public SimulatedBleCharacteristic(Uuid uuid, CharacteristicProperties properties, byte[] value, bool requiresAuthentication = false, params SimulatedBleDescriptor[] descriptors)
        {
            Uuid = uuid;
            Properties = properties;
            _value = new StoredValue(uuid, value, requiresAuthentication);
            _descriptors = descriptors;
            foreach (var descriptor in descriptors)
            {
                descriptor.Characteristic = this;
            }
        }

        public event EventHandler<NotificationReceivedEventArgs> NotificationReceived;
        public event EventHandler<IndicationReceivedEventArgs> IndicationReceived;

        public Uuid Uuid { get; }
        public CharacteristicProperties Properties { get; }
        public IBleService Service { get; internal set; }

        public Task<byte[]> Read() => _value.Read();

        public Task Write(byte[] value, bool writeWithoutResponse)
        {
            _value.Write(value);
            if (_notifying)
            {
                NotificationReceived?.Invoke(this, new NotificationReceivedEventArgs(this, value.ToArray()));
            }

            if (_indicating)
            {
                IndicationReceived?.Invoke(this, new IndicationReceivedEventArgs(this, value.ToArray()));
            }

            return Task.CompletedTask;
        }

        public Task EnableNotifications() => SetNotifying(true);

        public Task DisableNotifications() => SetNotifying(false);

        public Task EnableIndications() => SetIndicating(true);

        public Task DisableIndications() => SetIndicating(false);

        public Task<IEnumerable<IBleDescriptor>> DiscoverDescriptors(Uuid[] descriptorIds)
        {
            ((SimulatedBleDevice)Service.Device).CheckDiscovered((SimulatedBleService)Service);
            return Task.FromResult(_descriptors.Where(d => Simulation.Matches(descriptorIds, d.Uuid)).Cast<IBleDescriptor>().ToList().AsEnumerable());
        }

        private Task SetNotifying(bool on)
        {
            _value.CheckAuthentication();
            _notifying = on;
            return Task.CompletedTask;
        }

        private Task SetIndicating(bool on)
        {
            _value.CheckAuthentication();
            _indicating = on;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Reads back what was last written.
    /// </summary>
    public sealed class SimulatedBleDescriptor : IBleDescriptor
    {
        private readonly StoredValue _value;

        public SimulatedBleDescriptor(Uuid uuid, byte[] value, bool requiresAuthentication = false)
        {
            Uuid = uuid;
            _value = new StoredValue(uuid, value, requiresAuthentication);
        }

        public Uuid Uuid { get; }
        public IBleCharacteristic Characteristic { get; internal set; }

        public Task<byte[]> Read() => _value.Read();

        public Task Write(byte[] value, bool writeWithoutResponse)
        {
            _value.Write(value);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The value of a characteristic or descriptor; one needing authentication refuses every access.
    /// </summary>
    internal sealed class StoredValue
    {
        private readonly Uuid _uuid;
        private readonly bool _requiresAuthentication;
        private byte[] _value;

        public StoredValue(Uuid uuid, byte[] value, bool requiresAuthentication)
        {
            _uuid = uuid;
            _value = value;
            _requiresAuthentication = requiresAuthentication;
        }

        public Task<byte[]> Read()
        {
            CheckAuthentication();
            return Task.FromResult(_value.ToArray());
        }

        public void Write(byte[] value)
        {
            CheckAuthentication();
            _value = value.ToArray();
        }

        public void CheckAuthentication()
        {
            if (_requiresAuthentication)
            {
                throw new InsufficientAuthenticationException($"{_uuid} needs an authenticated link");
            }
        }
    }

    internal static class Simulation
    {
        /// <summary>
        /// True when no ids are asked for, or one of the uuids is among them.
        /// </summary>
        public static bool Matches(Uuid[] ids, params Uuid[] uuids) => ids == null || ids.Length == 0 || uuids.Any(ids.Contains);
    }
}
