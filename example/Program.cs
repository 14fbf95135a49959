// The host's part of a peripheral: a channel over standard input and output (one JSON CommandRoot a
// line in, one a line out), a simulated Bluetooth LE stack with two devices, and the peripheral
// answering until the input ends.
using System;
using System.Threading.Tasks;
using BleSimulation;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Contracts;
using CyveZo.XPlatform.RemoteCommunication.Peripheral;

var bleManager = new SimulatedBleManager(
    Device("d1000000-0000-4000-8000-000000000001", "Thermometer", "1809", "2a1c"),
    Device("d2000000-0000-4000-8000-000000000002", "Heart rate monitor", "180d", "2a37"));
var channel = new ConsoleChannel();
using (var peripheral = new RemoteCommunicationPeripheral(channel, bleManager, new NullLoggerFactory()))
{
    await peripheral.InitializeAsync();
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        if (line.Trim().Length > 0)
        {
            channel.Receive(line);
        }
    }

    // Answers still on their way (numbered roots, scans ending) are written before the end.
    await Task.Delay(TimeSpan.FromSeconds(1));
}

static Uuid BluetoothUuid(string shortId) => new Uuid(Guid.Parse($"0000{shortId}-0000-1000-8000-00805f9b34fb"));

static SimulatedBleDevice Device(string deviceId, string name, string serviceId, string characteristicId) =>
    new SimulatedBleDevice(Guid.Parse(deviceId), name, -60, SignalStrength.Medium, 247,
        new SimulatedBleService(BluetoothUuid(serviceId), new[]
        {
            new SimulatedBleCharacteristic(BluetoothUuid(characteristicId),
                CharacteristicProperties.Read | CharacteristicProperties.Write | CharacteristicProperties.Notify, new byte[] { 0 }, false,
                new SimulatedBleDescriptor(BluetoothUuid("2902"), new byte[] { 0, 0 }))
        }));

/// <summary>
/// Receives each line of standard input as a text; sends each text as a line of standard output.
/// </summary>
internal sealed class ConsoleChannel : IRemoteChannel
{
    private readonly object _lock = new object();

    public event EventHandler<string> MessageReceived;

    public void Receive(string text) => MessageReceived?.Invoke(this, text);

    public Task SendAsync(string message)
    {
        lock (_lock)
        {
            Console.Out.WriteLine(message);
            Console.Out.Flush();
        }

        return Task.CompletedTask;
    }
}
