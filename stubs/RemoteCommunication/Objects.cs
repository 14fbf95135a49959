// Stand-in for the remote communication domain library (namespaces
// CyveZo.XPlatform.RemoteCommunication.Domain.Objects.*), which cannot be had here: the commands,
// responses and events of the system and of the BLE objects, with the members the peripheral uses.
using System;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;

namespace CyveZo.XPlatform.RemoteCommunication.Domain.Objects.System
{
    public class ResetSystemCommand : CommandBase
    {
        protected override MessageOwner Owner => MessageOwner.PeripheralInternalCommand;
    }

    public class ResetSystemResponse : ResponseBase
    {
        public ResetSystemResponse()
        {
        }

        public ResetSystemResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }
    }

    /// <summary>
    /// The acknowledgement of a received item that no listener answered.
    /// </summary>
    public class HandledResponse : ResponseBase
    {
        public HandledResponse()
        {
        }

        public HandledResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }
    }

    public class PeripheralInitializedEvent : EventBase
    {
        public string Identification { get; set; }

        protected override MessageOwner Owner => MessageOwner.PeripheralInternalCommand;
    }
}

namespace CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleManager
{
    public class StartScanParameters
    {
        public TimeSpan Timeout { get; set; }
        public ScanType ScanType { get; set; }
        public Uuid[] ServiceIds { get; set; }
    }

    public class StartScanCommand : CommandBase
    {
        public StartScanParameters Parameters { get; set; } = new StartScanParameters();
    }

    public class StartScanResponse : ResponseBase
    {
        public StartScanResponse()
        {
        }

        public StartScanResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }
    }

    public class StopScanCommand : CommandBase
    {
    }

    public class StopScanResponse : ResponseBase
    {
        public StopScanResponse()
        {
        }

        public StopScanResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }
    }

    public class DeviceUpdateEvent : EventBase
    {
        public bool Added { get; set; }
        public Guid DeviceId { get; set; }
        public int Rssi { get; set; }
        public SignalStrength SignalStrength { get; set; }
    }

    public class BleManagerStateChangedEvent : EventBase
    {
        public BleManagerState OldState { get; set; }
        public BleManagerState NewState { get; set; }
    }

    public class ScanStateChangedEvent : EventBase
    {
        public ScanState State { get; set; }
    }
}

namespace CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleDevice
{
    public abstract class DeviceCommandBase : CommandBase
    {
        public Guid DeviceId { get; set; }

        public override string ToString() => $"{GetType().Name}: Id={Id}, DeviceId={DeviceId}";
    }

    public abstract class DeviceEventBase : EventBase
    {
        protected DeviceEventBase(Guid deviceId)
        {
            DeviceId = deviceId;
        }

        public Guid DeviceId { get; }
    }

    public class ConnectCommand : DeviceCommandBase
    {
    }

    public class ConnectResponse : ResponseBase
    {
        public ConnectResponse()
        {
        }

        public ConnectResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public Guid DeviceId { get; set; }
    }

    public class DisconnectCommand : DeviceCommandBase
    {
    }

    public class DisconnectResponse : ResponseBase
    {
        public DisconnectResponse()
        {
        }

        public DisconnectResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public Guid DeviceId { get; set; }
    }

    public class DiscoverServicesParameters
    {
        public Uuid[] ServiceIds { get; set; }
    }

    public class DiscoverServicesCommand : DeviceCommandBase
    {
        public DiscoverServicesParameters Parameters { get; set; } = new DiscoverServicesParameters();
    }

    public class DiscoverServicesResponse : ResponseBase
    {
        public DiscoverServicesResponse()
        {
        }

        public DiscoverServicesResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public Guid DeviceId { get; set; }
        public Uuid[] Services { get; set; }
    }

    public class GetNameCommand : DeviceCommandBase
    {
    }

    public class GetNameResponse : ResponseBase
    {
        public GetNameResponse()
        {
        }

        public GetNameResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public Guid DeviceId { get; set; }
        public string Name { get; set; }
    }

    public class GetStateCommand : DeviceCommandBase
    {
    }

    public class GetStateResponse : ResponseBase
    {
        public GetStateResponse()
        {
        }

        public GetStateResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public Guid DeviceId { get; set; }
        public DeviceState State { get; set; }
    }

    public class GetRssiCommand : DeviceCommandBase
    {
    }

    public class GetRssiResponse : ResponseBase
    {
        public GetRssiResponse()
        {
        }

        public GetRssiResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public Guid DeviceId { get; set; }
        public int Rssi { get; set; }
    }

    public class GetMtuSizeCommand : DeviceCommandBase
    {
    }

    public class GetMtuSizeResponse : ResponseBase
    {
        public GetMtuSizeResponse()
        {
        }

        public GetMtuSizeResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public Guid DeviceId { get; set; }
        public int MtuSize { get; set; }
    }

    public class NegotiateMtuSizeCommand : DeviceCommandBase
    {
    }

    public class NegotiateMtuSizeResponse : ResponseBase
    {
        public NegotiateMtuSizeResponse()
        {
        }

        public NegotiateMtuSizeResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public Guid DeviceId { get; set; }
        public int MtuSize { get; set; }
    }

    public class UpdatePacketLengthParameters
    {
        public int RequestedLength { get; set; }
    }

    public class UpdatePacketLengthCommand : DeviceCommandBase
    {
        public UpdatePacketLengthParameters Parameters { get; set; } = new UpdatePacketLengthParameters();
    }

    public class UpdatePacketLengthResponse : ResponseBase
    {
        public UpdatePacketLengthResponse()
        {
        }

        public UpdatePacketLengthResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public Guid DeviceId { get; set; }
    }

    public class ForgetServicesCommand : DeviceCommandBase
    {
    }

    public class ForgetServicesResponse : ResponseBase
    {
        public ForgetServicesResponse()
        {
        }

        public ForgetServicesResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public Guid DeviceId { get; set; }
    }

    public class DisconnectedEvent : DeviceEventBase
    {
        public DisconnectedEvent(Guid deviceId, int reason) : base(deviceId)
        {
            Reason = reason;
        }

        public int Reason { get; }
    }

    public class StateChangedEvent : DeviceEventBase
    {
        public StateChangedEvent(Guid deviceId, DeviceState oldState, DeviceState newState) : base(deviceId)
        {
            OldState = oldState;
            NewState = newState;
        }

        public DeviceState OldState { get; }
        public DeviceState NewState { get; }
    }

    public class SignalStrengthChangedEvent : DeviceEventBase
    {
        public SignalStrengthChangedEvent(Guid deviceId, SignalStrength signalStrength) : base(deviceId)
        {
            SignalStrength = signalStrength;
        }

        public SignalStrength SignalStrength { get; }
    }

    public class PacketLengthUpdateEvent : DeviceEventBase
    {
        public PacketLengthUpdateEvent(Guid deviceId, int maxRxOctets, int maxTxOctets) : base(deviceId)
        {
            MaxRxOctets = maxRxOctets;
            MaxTxOctets = maxTxOctets;
        }

        public int MaxRxOctets { get; }
        public int MaxTxOctets { get; }
    }

    public class NameChangedEvent : DeviceEventBase
    {
        public NameChangedEvent(Guid deviceId, string name) : base(deviceId)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class MtuSizeChangedEvent : DeviceEventBase
    {
        public MtuSizeChangedEvent(Guid deviceId, int oldMtuSize, int mtuSize) : base(deviceId)
        {
            OldMtuSize = oldMtuSize;
            MtuSize = mtuSize;
        }

        public int OldMtuSize { get; }
        public int MtuSize { get; }
    }

    public class ConnectionParameterUpdateEvent : DeviceEventBase
    {
        public ConnectionParameterUpdateEvent(Guid deviceId, int latency, double maxConnectionIntervalMs, double minConnectionIntervalMs, int supervisionTimeoutMs)
            : base(deviceId)
        {
            Latency = latency;
            MaxConnectionIntervalMs = maxConnectionIntervalMs;
            MinConnectionIntervalMs = minConnectionIntervalMs;
            SupervisionTimeoutMs = supervisionTimeoutMs;
        }

        public int Latency { get; }
        public double MaxConnectionIntervalMs { get; }
        public double MinConnectionIntervalMs { get; }
        public int SupervisionTimeoutMs { get; }
    }
}

namespace CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleService
{
    using BleDevice;

    public abstract class ServiceCommandBase : DeviceCommandBase
    {
        public Uuid ServiceId { get; set; }
    }

    public class DiscoverCharacteristicsParameters
    {
        public Uuid[] CharacteristicUuids { get; set; }
    }

    public class DiscoverCharacteristicsCommand : ServiceCommandBase
    {
        public DiscoverCharacteristicsParameters Parameters { get; set; } = new DiscoverCharacteristicsParameters();
    }

    public class DiscoverCharacteristicsResponse : ResponseBase
    {
        public DiscoverCharacteristicsResponse()
        {
        }

        public DiscoverCharacteristicsResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public DiscoveredCharacteristics[] Characteristics { get; set; }

        public class DiscoveredCharacteristics
        {
            public Uuid Uuid { get; set; }
            public CharacteristicProperties Properties { get; set; }
        }
    }

    public class DiscoverIncludedServicesCommand : ServiceCommandBase
    {
    }

    public class DiscoverIncludedServicesResponse : ResponseBase
    {
        public DiscoverIncludedServicesResponse()
        {
        }

        public DiscoverIncludedServicesResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public Uuid[] Services { get; set; }
    }
}

namespace CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleCharacteristic
{
    using BleDevice;
    using BleService;

    public abstract class CharacteristicCommandBase : ServiceCommandBase
    {
        public Uuid CharacteristicId { get; set; }
    }

    public class WriteParameters
    {
        public byte[] Value { get; set; }
        public bool WriteWithoutResponse { get; set; }
    }

    public class StatusParameters
    {
        public bool Enable { get; set; }
    }

    public class ReadCharacteristicCommand : CharacteristicCommandBase
    {
    }

    public class ReadCharacteristicResponse : ResponseBase
    {
        public ReadCharacteristicResponse()
        {
        }

        public ReadCharacteristicResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public byte[] Value { get; set; }
    }

    public class WriteCharacteristicCommand : CharacteristicCommandBase
    {
        public WriteParameters Parameters { get; set; } = new WriteParameters();
    }

    public class WriteCharacteristicResponse : ResponseBase
    {
        public WriteCharacteristicResponse()
        {
        }

        public WriteCharacteristicResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }
    }

    public class SetNotificationsStatusCommand : CharacteristicCommandBase
    {
        public StatusParameters Parameters { get; set; } = new StatusParameters();
    }

    public class SetNotificationsStatusResponse : ResponseBase
    {
        public SetNotificationsStatusResponse()
        {
        }

        public SetNotificationsStatusResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }
    }

    public class SetIndicationsStatusCommand : CharacteristicCommandBase
    {
        public StatusParameters Parameters { get; set; } = new StatusParameters();
    }

    public class SetIndicationsStatusResponse : ResponseBase
    {
        public SetIndicationsStatusResponse()
        {
        }

        public SetIndicationsStatusResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }
    }

    public class DiscoverDescriptorsParameters
    {
        public Uuid[] DescriptorUuids { get; set; }
    }

    public class DiscoverDescriptorsCommand : CharacteristicCommandBase
    {
        public DiscoverDescriptorsParameters Parameters { get; set; } = new DiscoverDescriptorsParameters();
    }

    public class DiscoverDescriptorsResponse : ResponseBase
    {
        public DiscoverDescriptorsResponse()
        {
        }

        public DiscoverDescriptorsResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public Uuid[] Descriptors { get; set; }
    }

    public class NotificationReceivedEvent : DeviceEventBase
    {
        public NotificationReceivedEvent(Guid deviceId) : base(deviceId)
        {
        }

        public Uuid ServiceId { get; set; }
        public Uuid CharacteristicId { get; set; }
        public byte[] Data { get; set; }
    }

    public class IndicationReceivedEvent : NotificationReceivedEvent
    {
        public IndicationReceivedEvent(Guid deviceId) : base(deviceId)
        {
        }
    }
}

namespace CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleDescriptor
{
    using BleCharacteristic;

    public abstract class DescriptorCommandBase : CharacteristicCommandBase
    {
        public Uuid DescriptorId { get; set; }
    }

    public class ReadDescriptorCommand : DescriptorCommandBase
    {
    }

    public class ReadDescriptorResponse : ResponseBase
    {
        public ReadDescriptorResponse()
        {
        }

        public ReadDescriptorResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }

        public byte[] Value { get; set; }
    }

    public class WriteDescriptorCommand : DescriptorCommandBase
    {
        public WriteParameters Parameters { get; set; } = new WriteParameters();
    }

    public class WriteDescriptorResponse : ResponseBase
    {
        public WriteDescriptorResponse()
        {
        }

        public WriteDescriptorResponse(ResponseErrors error, string errorMessage) : base(error, errorMessage)
        {
        }
    }
}
