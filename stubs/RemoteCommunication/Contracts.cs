// Stand-in for the remote communication contracts and domain libraries (namespaces
// CyveZo.XPlatform.RemoteCommunication.Contracts, .Domain.Peripheral, .Domain.JSON and
// .Central.Master), which cannot be had here: the interfaces the peripheral implements or calls, and
// the JSON serializer.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Central.Master;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyveZo.XPlatform.RemoteCommunication.Contracts
{
    /// <summary>
    /// The link to the central: raises each text received, sends texts.
    /// </summary>
    public interface IRemoteChannel
    {
        event EventHandler<string> MessageReceived;
        Task SendAsync(string message);
    }

    public interface IRemoteCommunicationSerializer
    {
        string Serialize(CommandRoot root, bool indented);
        CommandRoot Deserialize(string text);
    }

    /// <summary>
    /// Hands the caller's own interfaces to the peripheral, keyed by type.
    /// </summary>
    public interface IRemoteCommunicationCustomInterfaceProvider<T> : IDisposable
    {
        IDictionary<Type, object> GetInterfaces(T owner);
    }

    /// <summary>
    /// A provider that is told of the BLE manager before its interfaces are asked for.
    /// </summary>
    public interface IRemoteCommunicationPeripheralBleInterfacesRegisteredProvider
    {
        void OnBleInterfacesRegistered(IBleManager bleManager, ICommandDispatcher commandDispatcher, ILoggerFactory loggerFactory);
    }
}

namespace CyveZo.XPlatform.RemoteCommunication.Central.Master
{
    public delegate Task EventListener<T>(object sender, T args);
}

namespace CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral
{
    using Contracts;

    public delegate Task<ResponseBase> CommandListener<T>(T command);

    public interface ICommandListener
    {
        Task<IEnumerable<ResponseBase>> ProcessCommandAsync(CommandBase command);
    }

    public interface IRemoteChannelPeripheralRouter
    {
        Task SendAsync(EventBase eventbase);
        Task SendAsync(ResponseBase responseBase);
        void RegisterListener(ICommandListener listener);
        void UnregisterListener(ICommandListener listener);
        void RegisterEventDispatcher(IEventDispatcher dispatcher);
        void UnregisterEventDispatcher(IEventDispatcher dispatcher);
    }

    public interface ICommandDispatcher
    {
        void RegisterListener<T>(CommandListener<T> callback) where T : CommandBase;
        void UnregisterListener<T>(CommandListener<T> callback) where T : CommandBase;
        void RegisterDeviceListener<T>(IBleDevice device, CommandListener<T> callback) where T : CommandBase;
        void UnregisterDeviceListener<T>(IBleDevice device, CommandListener<T> callback) where T : CommandBase;
        void RegisterServiceListener<T>(IBleService service, CommandListener<T> callback) where T : CommandBase;
        void UnregisterServiceListener<T>(IBleService service, CommandListener<T> callback) where T : CommandBase;
        void RegisterCharacteristicListener<T>(IBleCharacteristic characteristic, CommandListener<T> callback) where T : CommandBase;
        void UnregisterCharacteristicListener<T>(IBleCharacteristic characteristic, CommandListener<T> callback) where T : CommandBase;
        void RegisterDescriptorListener<T>(IBleDescriptor descriptor, CommandListener<T> callback) where T : CommandBase;
        void UnregisterDescriptorListener<T>(IBleDescriptor descriptor, CommandListener<T> callback) where T : CommandBase;
    }

    public interface IEventDispatcher
    {
        Task DispatchEvent(EventBase eventObject);
        void RegisterEventListener<T>(EventListener<T> callback) where T : EventBase;
        void UnregisterEventListener<T>(EventListener<T> callback) where T : EventBase;
    }

    public interface IRemoteCommunicationPeripheral
    {
        ICommandDispatcher CommandDispatcher { get; }
        IEventDispatcher EventDispatcher { get; }
        IRemoteChannelPeripheralRouter RemoteChannelPeripheralRouter { get; }
        ILoggerFactory LoggerFactory { get; }
        IBleManager BleManager { get; }
        Task InitializeAsync();
        Task StartAsync(IBleManager bleManager, IRemoteCommunicationCustomInterfaceProvider<IRemoteCommunicationPeripheral> customInterfaceProvider = null);
        T GetByType<T>();
    }
}

namespace CyveZo.XPlatform.RemoteCommunication.Domain.JSON
{
    using Contracts;

    /// <summary>
    /// One command root a text, as JSON; each message names its class in "$type".
    /// </summary>
    public class RemoteCommunicationJsonSerializer : IRemoteCommunicationSerializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter() }
        };

        public string Serialize(CommandRoot root, bool indented)
        {
            return JsonConvert.SerializeObject(root, indented ? Formatting.Indented : Formatting.None, Settings);
        }

        public CommandRoot Deserialize(string text)
        {
            return JsonConvert.DeserializeObject<CommandRoot>(text, Settings);
        }
    }
}
