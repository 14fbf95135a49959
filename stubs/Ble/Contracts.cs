// Stand-in for the Bluetooth LE contracts library (namespace CyveZo.XPlatform.Ble.Contracts and its
// Events, Exceptions and Helpers namespaces), which cannot be had here: the members the peripheral calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyveZo.XPlatform.Ble.Contracts.Events;

namespace CyveZo.XPlatform.Ble.Contracts
{
    /// <summary>
    /// A Bluetooth uuid; two are equal when their Guids are.
    /// </summary>
    public struct Uuid : IEquatable<Uuid>
    {
        public Uuid(Guid value)
        {
            Value = value;
        }

        public Guid Value { get; }

        public bool Equals(Uuid other) => Value.Equals(other.Value);

        public override bool Equals(object obj) => obj is Uuid other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString();

        public static bool operator ==(Uuid left, Uuid right) => left.Equals(right);

        public static bool operator !=(Uuid left, Uuid right) => !left.Equals(right);
    }

    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected
    }

    public enum SignalStrength
    {
        Unknown,
        Weak,
        Medium,
        Strong
    }

    public enum BleManagerState
    {
        PoweredOff,
        PoweredOn
    }

    public enum ScanState
    {
        Stopped,
        Scanning
    }

    public enum ScanType
    {
        Passive,
        Active
    }

    [Flags]
    public enum CharacteristicProperties
    {
        None = 0,
        Read = 1,
        Write = 2,
        WriteWithoutResponse = 4,
        Notify = 8,
        Indicate = 16
    }

    public interface IBleManager : IDisposable
    {
        event EventHandler<DeviceUpdateEventArgs> DeviceUpdate;
        event EventHandler<BleManagerStateChangeEventArgs> StateChanged;
        event EventHandler<ScanStateChangedEventArgs> ScanStateChanged;
        Task StartScanning(TimeSpan timeout, ScanType scanType, Uuid[] serviceIds);
        Task StopScanning();
    }

    public interface IBleDevice
    {
        Guid DeviceId { get; }
        string Name { get; }
        DeviceState State { get; }
        int Rssi { get; }
        SignalStrength SignalStrength { get; }
        int MtuSize { get; }
        event EventHandler<DisconnectedEventArgs> Disconnected;
        event EventHandler<StateChangeEventArgs> StateChanged;
        event EventHandler<ConnectionParametersUpdateEventArgs> ConnectionParameterUpdate;
        event EventHandler<MtuSizeChangedEventArgs> MtuSizeChanged;
        event EventHandler<NameChangedEventArgs> NameChanged;
        event EventHandler<PacketLengthUpdateEventArgs> PacketLengthUpdate;
        event EventHandler<SignalStrengthChangedEventArgs> SignalStrengthChanged;
        Task Connect();
        Task Disconnect();
        Task<IEnumerable<IBleService>> DiscoverServices(Uuid[] serviceIds);
        Task ForgetServices();
        Task NegotiateMtu();
        Task UpdatePacketLength(int requestedLength);
    }

    public interface IBleService
    {
        Uuid Uuid { get; }
        IBleDevice Device { get; }
        Task<IEnumerable<IBleCharacteristic>> DiscoverCharacteristics(Uuid[] characteristicIds);
        Task<IEnumerable<IBleService>> DiscoverIncludedServices();
    }

    public interface IBleCharacteristic
    {
        Uuid Uuid { get; }
        CharacteristicProperties Properties { get; }
        IBleService Service { get; }
        event EventHandler<NotificationReceivedEventArgs> NotificationReceived;
        event EventHandler<IndicationReceivedEventArgs> IndicationReceived;
        Task<byte[]> Read();
        Task Write(byte[] value, bool writeWithoutResponse);
        Task EnableNotifications();
        Task DisableNotifications();
        Task EnableIndications();
        Task DisableIndications();
        Task<IEnumerable<IBleDescriptor>> DiscoverDescriptors(Uuid[] descriptorIds);
    }

    public interface IBleDescriptor
    {
        Uuid Uuid { get; }
        IBleCharacteristic Characteristic { get; }
        Task<byte[]> Read();
        Task Write(byte[] value, bool writeWithoutResponse);
    }
}

namespace CyveZo.XPlatform.Ble.Contracts.Events
{
    public class DeviceUpdateEventArgs : EventArgs
    {
        public DeviceUpdateEventArgs(IBleDevice device, bool added)
        {
            Device = device;
            Added = added;
        }

        public IBleDevice Device { get; }
        public bool Added { get; }
    }

    public class BleManagerStateChangeEventArgs : EventArgs
    {
        public BleManagerStateChangeEventArgs(BleManagerState oldState, BleManagerState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public BleManagerState OldState { get; }
        public BleManagerState NewState { get; }
    }

    public class ScanStateChangedEventArgs : EventArgs
    {
        public ScanStateChangedEventArgs(ScanState state)
        {
            State = state;
        }

        public ScanState State { get; }
    }

    public class DisconnectedEventArgs : EventArgs
    {
        public DisconnectedEventArgs(int reason)
        {
            Reason = reason;
        }

        public int Reason { get; }
    }

    public class StateChangeEventArgs : EventArgs
    {
        public StateChangeEventArgs(DeviceState oldState, DeviceState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public DeviceState OldState { get; }
        public DeviceState NewState { get; }
    }

    public class ConnectionParametersUpdateEventArgs : EventArgs
    {
        public ConnectionParametersUpdateEventArgs(int latency, double minConnectionIntervalMs, double maxConnectionIntervalMs, int supervisionTimeoutMs)
        {
            Latency = latency;
            MinConnectionIntervalMs = minConnectionIntervalMs;
            MaxConnectionIntervalMs = maxConnectionIntervalMs;
            SupervisionTimeoutMs = supervisionTimeoutMs;
        }

        public int Latency { get; }
        public double MinConnectionIntervalMs { get; }
        public double MaxConnectionIntervalMs { get; }
        public int SupervisionTimeoutMs { get; }
    }

    public class MtuSizeChangedEventArgs : EventArgs
    {
        public MtuSizeChangedEventArgs(int oldMtuSize, int mtuSize)
        {
            OldMtuSize = oldMtuSize;
            MtuSize = mtuSize;
        }

        public int OldMtuSize { get; }
        public int MtuSize { get; }
    }

    public class NameChangedEventArgs : EventArgs
    {
        public NameChangedEventArgs(string deviceName)
        {
            DeviceName = deviceName;
        }

        public string DeviceName { get; }
    }

    public class PacketLengthUpdateEventArgs : EventArgs
    {
        public PacketLengthUpdateEventArgs(int maxRxOctets, int maxTxOctets)
        {
            MaxRxOctets = maxRxOctets;
            MaxTxOctets = maxTxOctets;
        }

        public int MaxRxOctets { get; }
        public int MaxTxOctets { get; }
    }

    public class SignalStrengthChangedEventArgs : EventArgs
    {
        public SignalStrengthChangedEventArgs(SignalStrength signalStrength)
        {
            SignalStrength = signalStrength;
        }

        public SignalStrength SignalStrength { get; }
    }

    public class NotificationReceivedEventArgs : EventArgs
    {
        public NotificationReceivedEventArgs(IBleCharacteristic characteristic, byte[] data)
        {
            Characteristic = characteristic;
            Data = data;
        }

        public IBleCharacteristic Characteristic { get; }
        public byte[] Data { get; }
    }

    public class IndicationReceivedEventArgs : NotificationReceivedEventArgs
    {
        public IndicationReceivedEventArgs(IBleCharacteristic characteristic, byte[] data) : base(characteristic, data)
        {
        }
    }
}

namespace CyveZo.XPlatform.Ble.Contracts.Exceptions
{
    /// <summary>
    /// Thrown when the device refuses an access for want of authentication.
    /// </summary>
    public class InsufficientAuthenticationException : Exception
    {
        public InsufficientAuthenticationException(string message) : base(message)
        {
        }
    }
}

namespace CyveZo.XPlatform.Ble.Contracts.Helpers
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// The bytes as hexadecimal digits, two a byte, separated by dashes when asked.
        /// </summary>
        public static string ToHexString(this byte[] data, bool separated)
        {
            if (data == null)
            {
                return string.Empty;
            }

            var hex = BitConverter.ToString(data);
            return separated ? hex : hex.Replace("-", string.Empty);
        }
    }
}
