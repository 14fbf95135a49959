/*
 * xUnit tests that drive a RemoteCommunicationPeripheral the way a remote central would, sending
 * serialized commands through an in-memory Central and checking the responses and events it
 * records. xUnit builds a new instance for each test, so every test starts with two simulated
 * devices of the same layout, a simulated manager offering both, and a fresh Central wired to that
 * manager. The helpers build on one another in a fixed order: ScanAsync initializes and scans,
 * ConnectAsync scans and then connects, and DiscoverAllAsync connects and then discovers services,
 * characteristics and descriptors. Each step awaits its response before the next is sent, so the
 * commands never race each other. Disposing the test disposes the Central, which disposes the
 * peripheral.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BleSimulation;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Contracts;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleCharacteristic;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleDescriptor;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleDevice;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleManager;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleService;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.System;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using Xunit;

namespace RemoteCommunicationPeripheralTests
{
    public class BleTests : IDisposable
    {
        private static readonly Uuid ServiceId = Id("1809");
        private static readonly Uuid IncludedServiceId = Id("180a");
        private static readonly Uuid CharacteristicId = Id("2a1c");
        private static readonly Uuid SecureCharacteristicId = Id("2a1d");
        private static readonly Uuid IncludedCharacteristicId = Id("2a29");
        private static readonly Uuid DescriptorId = Id("2902");
        /// <summary>
        /// The first characteristic gets all four flags, and the discovery test compares them
        /// through their ToString text.
        /// </summary>
        private const CharacteristicProperties AllProperties =
            CharacteristicProperties.Read | CharacteristicProperties.Write | CharacteristicProperties.Notify | CharacteristicProperties.Indicate;

        /// <summary>
        /// Both devices come from Device(), so they have the same services and values and differ
        /// only in their new Guid.
        /// </summary>
        private readonly SimulatedBleDevice _device = Device();
        private readonly SimulatedBleDevice _otherDevice = Device();
        private readonly SimulatedBleManager _manager;
        private readonly Central _central;

        public BleTests()
        {
            // The manager offers both devices, so a scan can report the one that is never
            // connected as well.
            _manager = new SimulatedBleManager(_device, _otherDevice);
            // Passing a manager picks the Central constructor overload that hands it to the
            // peripheral, with no custom interface provider.
            _central = new Central(bleManager: _manager);
        }

        public void Dispose() => _central.Dispose();

        /// <summary>
        /// Puts the short id into a fixed UUID text, so "1809" becomes
        /// 00001809-0000-1000-8000-00805f9b34fb.
        /// </summary>
        private static Uuid Id(string shortId) => new Uuid(Guid.Parse($"0000{shortId}-0000-1000-8000-00805f9b34fb"));

        /// <summary>
        /// Name "Thermometer", RSSI -60 and the value 247 match what the device tests expect back,
        /// 247 being the negotiated MTU. The second characteristic is built with true where the
        /// first has false, and it is the one the authentication test expects to be refused. The
        /// included service holds one readable characteristic.
        /// </summary>
        private static SimulatedBleDevice Device() =>
            new SimulatedBleDevice(Guid.NewGuid(), "Thermometer", -60, SignalStrength.Medium, 247,
                new SimulatedBleService(ServiceId,
                    new[]
                    {
                        new SimulatedBleCharacteristic(CharacteristicId, AllProperties, new byte[] { 1 }, false, new SimulatedBleDescriptor(DescriptorId, new byte[] { 0, 0 })),
                        new SimulatedBleCharacteristic(SecureCharacteristicId, CharacteristicProperties.Read, new byte[] { 2 }, true)
                    },
                    new SimulatedBleService(IncludedServiceId, new[] { new SimulatedBleCharacteristic(IncludedCharacteristicId, CharacteristicProperties.Read, new byte[] { 3 }) })));

        /// <summary>
        /// Overwrites the command's DeviceId, so every device command sent through this helper
        /// addresses _device and never _otherDevice.
        /// </summary>
        private Task<T> Ask<T>(DeviceCommandBase command) where T : ResponseBase
        {
            command.DeviceId = _device.DeviceId;
            return _central.Ask<T>(command);
        }

        /// <summary>
        /// The peripheral is initialized before any command is sent. The 30 s scan timeout
        /// contrasts with the 50 ms scan in the scan test, where the stop is awaited.
        /// </summary>
        private async Task ScanAsync()
        {
            await _central.Peripheral.InitializeAsync();
            await _central.Ask<StartScanResponse>(new StartScanCommand { Parameters = { Timeout = TimeSpan.FromSeconds(30) } });
        }

        private async Task ConnectAsync()
        {
            await ScanAsync();
            await Ask<ConnectResponse>(new ConnectCommand());
        }

        private async Task DiscoverAllAsync()
        {
            // The device is discovered step by step, each level awaited before the next: services,
            // then characteristics of ServiceId, then descriptors of CharacteristicId only. The
            // included service is not discovered here.
            await ConnectAsync();
            await Ask<DiscoverServicesResponse>(new DiscoverServicesCommand());
            await Ask<DiscoverCharacteristicsResponse>(new DiscoverCharacteristicsCommand { ServiceId = ServiceId });
            await Ask<DiscoverDescriptorsResponse>(new DiscoverDescriptorsCommand { ServiceId = ServiceId, CharacteristicId = CharacteristicId });
        }

        /// <summary>
        /// Deserializes every text received so far on each call, so counts include messages from
        /// all earlier steps of the test.
        /// </summary>
        private int Count<T>(Func<T, bool> match) => _central.Messages<T>().Count(match);

        [Fact]
        public async Task ScanIsAnsweredAndForwardsEachNewDeviceOnceAndScanStates()
        {
            // ConnectAsync already ran one scan, so the scan below is the second and the counts
            // cover both.
            await ConnectAsync();

            await _central.Ask<StartScanResponse>(new StartScanCommand { Parameters = { Timeout = TimeSpan.FromMilliseconds(50) } });
            // Waits for a Stopped scan state before stopping explicitly, so StopScan is sent after
            // the 50 ms scan has ended by itself.
            await _central.WaitFor<ScanStateChangedEvent>(e => e.State == ScanState.Stopped);
            await _central.Ask<StopScanResponse>(new StopScanCommand());

            // The connected device keeps its proxy; the other one is found anew on the second scan.
            Assert.Equal(1, Count<DeviceUpdateEvent>(e => e.DeviceId == _device.DeviceId && e.Added && e.SignalStrength == SignalStrength.Medium));
            Assert.Equal(2, Count<DeviceUpdateEvent>(e => e.DeviceId == _otherDevice.DeviceId));
            // One Scanning state is expected for each StartScan command.
            Assert.Equal(2, Count<ScanStateChangedEvent>(e => e.State == ScanState.Scanning));
        }

        [Fact]
        public async Task AdapterStateIsForwardedAndAScanWithTheAdapterOffIsAnsweredWithAnError()
        {
            await _central.Peripheral.InitializeAsync();

            // The adapter is switched off after initialization, so the test expects a change event
            // from PoweredOn and a scan refused with Unknown.
            _manager.SetAdapterState(BleManagerState.PoweredOff);
            var response = await _central.Ask<StartScanResponse>(new StartScanCommand());

            Assert.Equal(1, Count<BleManagerStateChangedEvent>(e => e.OldState == BleManagerState.PoweredOn && e.NewState == BleManagerState.PoweredOff));
            Assert.Equal(ResponseErrors.Unknown, response.Error);
            // With the adapter off, no device is expected to be reported at all.
            Assert.Empty(_central.Messages<DeviceUpdateEvent>());
        }

        [Fact]
        public async Task ConnectedDeviceForwardsItsChanges()
        {
            await ScanAsync();
            // This name is set before connecting, and the assertion below expects only "Renamed",
            // so this change is not expected to be forwarded.
            _device.SetName("before connect");
            await Ask<ConnectResponse>(new ConnectCommand());

            _device.SetName("Renamed");
            // The first update keeps the Medium strength the device was built with. Only the
            // Strong update is expected as an event, so the test expects a report only when the
            // strength level changes.
            _device.UpdateSignal(-55, SignalStrength.Medium);
            _device.UpdateSignal(-40, SignalStrength.Strong);
            // Per the assertion below, these values arrive as latency 2, intervals 7.5 to 15 ms
            // and supervision timeout 4000 ms.
            _device.UpdateConnectionParameters(2, 7.5, 15, 4000);
            var mtu = await Ask<NegotiateMtuSizeResponse>(new NegotiateMtuSizeCommand());
            // A requested length of 120 is expected back as both the receive and the transmit
            // octet limits.
            await Ask<UpdatePacketLengthResponse>(new UpdatePacketLengthCommand { Parameters = { RequestedLength = 120 } });

            Assert.Equal(247, mtu.MtuSize);
            Assert.Equal(1, Count<StateChangedEvent>(e => e.DeviceId == _device.DeviceId && e.NewState == DeviceState.Connected));
            Assert.Equal(new[] { "Renamed" }, _central.Messages<NameChangedEvent>().Select(e => e.Name));
            Assert.Equal(new[] { SignalStrength.Strong }, _central.Messages<SignalStrengthChangedEvent>().Select(e => e.SignalStrength));
            Assert.Equal(1, Count<ConnectionParameterUpdateEvent>(e => e.Latency == 2 && e.MinConnectionIntervalMs == 7.5 && e.MaxConnectionIntervalMs == 15 && e.SupervisionTimeoutMs == 4000));
            // The MTU is expected to move from 23 to the 247 the device was built with.
            Assert.Equal(1, Count<MtuSizeChangedEvent>(e => e.OldMtuSize == 23 && e.MtuSize == 247));
            Assert.Equal(1, Count<PacketLengthUpdateEvent>(e => e.MaxRxOctets == 120 && e.MaxTxOctets == 120));
        }

        [Fact]
        public async Task DeviceAnswersNameStateRssiAndMtuSize()
        {
            await ConnectAsync();

            Assert.Equal("Thermometer", (await Ask<GetNameResponse>(new GetNameCommand())).Name);
            Assert.Equal(DeviceState.Connected, (await Ask<GetStateResponse>(new GetStateCommand())).State);
            Assert.Equal(-60, (await Ask<GetRssiResponse>(new GetRssiCommand())).Rssi);
            // No MTU negotiation has run in this test, so the size is still 23.
            Assert.Equal(23, (await Ask<GetMtuSizeResponse>(new GetMtuSizeCommand())).MtuSize);
        }

        [Fact]
        public async Task DisconnectIsAnsweredWithOneDisconnectedEvent()
        {
            await ConnectAsync();

            var response = await Ask<DisconnectResponse>(new DisconnectCommand());

            Assert.Equal(_device.DeviceId, response.DeviceId);
            Assert.Equal(DeviceState.Disconnected, _device.State);
            // Ask only waited for the response. Settle adds a later round trip before the events
            // are read.
            await _central.Settle();
            Assert.Equal(new[] { SimulatedBleDevice.LocalHostTerminated }, _central.Messages<DisconnectedEvent>().Select(e => e.Reason));
        }

        [Fact]
        public async Task ForgottenServicesNoLongerAnswer()
        {
            await ConnectAsync();
            // Discovery is limited to ServiceId, and the response is expected to list exactly that
            // service.
            var services = await Ask<DiscoverServicesResponse>(new DiscoverServicesCommand { Parameters = { ServiceIds = new[] { ServiceId } } });
            Assert.Equal(new[] { ServiceId }, services.Services);

            await Ask<ForgetServicesResponse>(new ForgetServicesCommand());

            // The DeviceId is set by hand because this command bypasses the Ask helper. Send is
            // used instead of Ask since no answer is expected, and Ask would end in WaitFor's
            // TimeoutException.
            var discover = new DiscoverCharacteristicsCommand { DeviceId = _device.DeviceId, ServiceId = ServiceId };
            _central.Send(discover);
            // Settle lets the unanswered command be handled before Answered is checked.
            await _central.Settle();
            Assert.False(_central.Answered(discover));
        }

        [Fact]
        public async Task ServiceDiscoversCharacteristicsAndIncludedServices()
        {
            await ConnectAsync();
            await Ask<DiscoverServicesResponse>(new DiscoverServicesCommand());

            var characteristics = await Ask<DiscoverCharacteristicsResponse>(new DiscoverCharacteristicsCommand { ServiceId = ServiceId });
            var included = await Ask<DiscoverIncludedServicesResponse>(new DiscoverIncludedServicesCommand { ServiceId = ServiceId });
            // The included service's characteristics are asked for only after
            // DiscoverIncludedServices has made that service known.
            var includedCharacteristics = await Ask<DiscoverCharacteristicsResponse>(new DiscoverCharacteristicsCommand { ServiceId = IncludedServiceId });

            // Properties are compared as their enum text, so the secure characteristic is expected
            // to report only Read.
            Assert.Equal(new[] { $"{CharacteristicId} {AllProperties}", $"{SecureCharacteristicId} Read" },
                characteristics.Characteristics.Select(c => $"{c.Uuid} {c.Properties}"));
            Assert.Equal(new[] { IncludedServiceId }, included.Services);
            Assert.Equal(IncludedCharacteristicId, includedCharacteristics.Characteristics.Single().Uuid);
        }

        [Fact]
        public async Task CharacteristicReadsWritesAndForwardsNotificationsAndIndications()
        {
            await DiscoverAllAsync();
            // A local helper fills the service and characteristic ids, then goes through Ask,
            // which adds the device id.
            Task<T> Characteristic<T>(CharacteristicCommandBase command) where T : ResponseBase
            {
                command.ServiceId = ServiceId;
                command.CharacteristicId = CharacteristicId;
                return Ask<T>(command);
            }

            await Characteristic<WriteCharacteristicResponse>(new WriteCharacteristicCommand { Parameters = { Value = new byte[] { 5, 6 } } });
            Assert.Equal(new byte[] { 5, 6 }, (await Characteristic<ReadCharacteristicResponse>(new ReadCharacteristicCommand())).Value);
            // Each write below is made under a different subscription state. Value 7 is written
            // with notifications on, 8 with indications on, and 9 with both off. Only 7 and 8 are
            // expected to be forwarded.
            await Characteristic<SetNotificationsStatusResponse>(new SetNotificationsStatusCommand { Parameters = { Enable = true } });
            await Characteristic<WriteCharacteristicResponse>(new WriteCharacteristicCommand { Parameters = { Value = new byte[] { 7 } } });
            await Characteristic<SetNotificationsStatusResponse>(new SetNotificationsStatusCommand { Parameters = { Enable = false } });
            await Characteristic<SetIndicationsStatusResponse>(new SetIndicationsStatusCommand { Parameters = { Enable = true } });
            await Characteristic<WriteCharacteristicResponse>(new WriteCharacteristicCommand { Parameters = { Value = new byte[] { 8 } } });
            await Characteristic<SetIndicationsStatusResponse>(new SetIndicationsStatusCommand { Parameters = { Enable = false } });
            await Characteristic<WriteCharacteristicResponse>(new WriteCharacteristicCommand { Parameters = { Value = new byte[] { 9 } } });

            var events = _central.Messages<NotificationReceivedEvent>().ToList();
            // The list filtered by NotificationReceivedEvent is expected to hold the indication
            // too, so OfType must match IndicationReceivedEvent as that type.
            Assert.Equal(new[] { "NotificationReceivedEvent 7", "IndicationReceivedEvent 8" }, events.Select(e => $"{e.GetType().Name} {string.Join(",", e.Data)}"));
            // Every forwarded event is expected to carry the device, service and characteristic it
            // came from.
            Assert.All(events, e => Assert.Equal((_device.DeviceId, ServiceId, CharacteristicId), (e.DeviceId, e.ServiceId, e.CharacteristicId)));
        }

        [Fact]
        public async Task CharacteristicNeedingAuthenticationIsAnsweredWithErrorsCarryingTheCommandId()
        {
            await ConnectAsync();
            await Ask<DiscoverServicesResponse>(new DiscoverServicesCommand());
            // Descriptors are not discovered, since only characteristic commands are checked here.
            await Ask<DiscoverCharacteristicsResponse>(new DiscoverCharacteristicsCommand { ServiceId = ServiceId });

            // Both ids are set explicitly to aim at the characteristic built as secure.
            var read = await Ask<ReadCharacteristicResponse>(new ReadCharacteristicCommand { ServiceId = ServiceId, CharacteristicId = SecureCharacteristicId });
            var write = await Ask<WriteCharacteristicResponse>(new WriteCharacteristicCommand { ServiceId = ServiceId, CharacteristicId = SecureCharacteristicId, Parameters = { Value = new byte[] { 1 } } });
            var notify = await Ask<SetNotificationsStatusResponse>(new SetNotificationsStatusCommand { ServiceId = ServiceId, CharacteristicId = SecureCharacteristicId, Parameters = { Enable = true } });
            var indicate = await Ask<SetIndicationsStatusResponse>(new SetIndicationsStatusCommand { ServiceId = ServiceId, CharacteristicId = SecureCharacteristicId, Parameters = { Enable = true } });

            Assert.Equal(ResponseErrors.InsufficientAuthenticationError, read.Error);
            Assert.Equal(ResponseErrors.InsufficientAuthenticationError, write.Error);
            // Other failures are answered as internal errors, with the command's id like every answer.
            Assert.Equal(ResponseErrors.InternalServerError, notify.Error);
            Assert.Equal(ResponseErrors.InternalServerError, indicate.Error);
        }

        [Fact]
        public async Task DiscoveredDescriptorIsWrittenAndReadBack()
        {
            await DiscoverAllAsync();
            // Single also asserts that exactly one descriptor discovery response has arrived so
            // far.
            Assert.Equal(new[] { DescriptorId }, _central.Messages<DiscoverDescriptorsResponse>().Single().Descriptors);

            // Writes {1, 0} over the {0, 0} the descriptor was built with, so the read back shows
            // the write took effect.
            await Ask<WriteDescriptorResponse>(new WriteDescriptorCommand { ServiceId = ServiceId, CharacteristicId = CharacteristicId, DescriptorId = DescriptorId, Parameters = { Value = new byte[] { 1, 0 } } });
            var read = await Ask<ReadDescriptorResponse>(new ReadDescriptorCommand { ServiceId = ServiceId, CharacteristicId = CharacteristicId, DescriptorId = DescriptorId });

            Assert.Equal(new byte[] { 1, 0 }, read.Value);
            // The stack forgets its services by itself; discovery then fails, answered with the command's id.
            await _device.ForgetServices();
            var failed = await Ask<DiscoverDescriptorsResponse>(new DiscoverDescriptorsCommand { ServiceId = ServiceId, CharacteristicId = CharacteristicId });
            Assert.Equal(ResponseErrors.InternalServerError, failed.Error);
        }

        [Fact]
        public async Task ResetDisconnectsDevicesAndDropsTheirProxies()
        {
            await ConnectAsync();

            // The reset is a system command without a device id, so it goes straight through the
            // Central rather than the device helper.
            await _central.Ask<ResetSystemResponse>(new ResetSystemCommand());

            Assert.Equal(DeviceState.Disconnected, _device.State);
            // After the reset the device's proxy is expected to be gone, so a name request for it
            // gets no answer.
            var getName = new GetNameCommand { DeviceId = _device.DeviceId };
            _central.Send(getName);
            await _central.Settle();
            Assert.False(_central.Answered(getName));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task CustomInterfacesAreRegisteredAfterTheProviderIsToldOfTheBleManager(bool throughStartAsync)
        {
            var provider = new InterfaceProvider();
            // The first case passes the manager and provider to the constructor. The second builds
            // a Central without a manager and hands both to StartAsync. Both cases must produce
            // the same calls.
            using var central = throughStartAsync ? new Central() : new Central(bleManager: _manager, provider: provider);
            var peripheral = central.Peripheral;
            if (throughStartAsync)
            {
                await peripheral.StartAsync(_manager, provider);
            }

            // The provider is expected to be told of the BLE manager before it is asked for its
            // interfaces, each exactly once.
            Assert.Equal(new[] { "OnBleInterfacesRegistered", "GetInterfaces" }, provider.Calls);
            Assert.Same(_manager, provider.BleManager);
            Assert.Same(provider, peripheral.GetByType<IComparable>());
            // A type the provider did not register is expected to throw rather than give null.
            Assert.Throws<ArgumentException>(() => peripheral.GetByType<IFormattable>());
        }

        [Fact]
        public async Task DisposeDisposesTheBleManagerAndStopsForwardingItsEvents()
        {
            await _central.Peripheral.InitializeAsync();
            // Records how many texts had been sent, to compare after disposal.
            var sent = _central.Texts.Length;

            _central.Dispose();
            _manager.SetAdapterState(BleManagerState.PoweredOff);

            Assert.True(_manager.IsDisposed);
            // Gives any late forwarding 100 ms to arrive before the count is compared.
            await Task.Delay(100);
            Assert.Equal(sent, _central.Texts.Length);
        }

        /// <summary>
        /// Records the order of its calls and registers itself under IComparable. CompareTo always
        /// returns 0, and Dispose does nothing.
        /// </summary>
        private sealed class InterfaceProvider : IRemoteCommunicationCustomInterfaceProvider<IRemoteCommunicationPeripheral>,
            IRemoteCommunicationPeripheralBleInterfacesRegisteredProvider, IComparable
        {
            public List<string> Calls { get; } = new List<string>();

            public IBleManager BleManager { get; private set; }

            public void OnBleInterfacesRegistered(IBleManager bleManager, ICommandDispatcher commandDispatcher, ILoggerFactory loggerFactory)
            {
                BleManager = bleManager;
                Calls.Add(nameof(OnBleInterfacesRegistered));
            }

            public IDictionary<Type, object> GetInterfaces(IRemoteCommunicationPeripheral owner)
            {
                Calls.Add(nameof(GetInterfaces));
                return new Dictionary<Type, object> { [typeof(IComparable)] = this };
            }

            public int CompareTo(object obj) => 0;

            public void Dispose()
            {
            }
        }
    }
}
