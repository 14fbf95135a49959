using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Annotations;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Contracts;
using CyveZo.XPlatform.RemoteCommunication.Domain;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.JSON;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.System;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using CyveZo.XPlatform.RemoteCommunication.Domain.System;
using CyveZo.XPlatform.RemoteCommunication.Domain.System.ProtocolVersion;
using CyveZo.XPlatform.RemoteCommunication.Domain.System.RemoteLogging;
using CyveZo.XPlatform.RemoteCommunication.Peripheral.Ble;
using CyveZo.XPlatform.RemoteCommunication.Peripheral.Internal;
using CyveZo.XPlatform.RemoteCommunication.Peripheral.System;
using CyveZo.XPlatform.RemoteCommunication.Peripheral.System.Logging;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral
{
    /// <summary>
    /// Device-side entry point. The constructor wires the router, command dispatcher, protocol
    /// version handler, remote logging and reset handling; BLE and custom interfaces are added
    /// later, either by a constructor overload or by StartAsync.
    /// </summary>
    public sealed class RemoteCommunicationPeripheral : IRemoteCommunicationPeripheral, IDisposable
    {
        /// <summary>
        /// Stays null until RegisterBleInterfaces runs with a provider; GetByType treats null as
        /// nothing registered.
        /// </summary>
        private Dictionary<Type, object> _registeredCustomInterfaces;
        private readonly ProtocolVersionCommandsHandler _protocolVersionCommandsHandler;

        private IRemoteCommunicationCustomInterfaceProvider<IRemoteCommunicationPeripheral> _customInterfaceProvider;

        public ICommandDispatcher CommandDispatcher { get; }

        public IEventDispatcher EventDispatcher { get; }

        /// <summary>
        /// Gets the remote channel peripheral router.
        /// </summary>
        /// <value>
        /// The remote channel peripheral router.
        /// </value>
        public IRemoteChannelPeripheralRouter RemoteChannelPeripheralRouter { get; private set; }

        /// <summary>
        /// Gets the logger factory.
        /// </summary>
        public ILoggerFactory LoggerFactory { get; }
        /// <summary>
        /// Gets the ble manager.
        /// </summary>
        public IBleManager BleManager { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteCommunicationPeripheral" /> class.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <param name="serializer">The serializer.</param>
        /// <param name="settings">The settings</param>
        /// <exception cref="ArgumentNullException">
        /// channel
        /// or
        /// serializer
        /// </exception>
        public RemoteCommunicationPeripheral(
            IRemoteChannel channel,
            ILoggerFactory loggerFactory,
            IRemoteCommunicationSerializer serializer,
            ISystemSettings settings = null)
        {
            // The channel and the serializer are required; the logger factory and the settings are
            // optional.
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if (serializer == null)
            {
                throw new ArgumentNullException(nameof(serializer));
            }

            if (settings == null)
            {
                settings = new DefaultPeripheralSettings();
            }

            // Log output goes to both the caller's factory, if any, and the remote factory, so a
            // null loggerFactory still leaves remote logging working.
            var multiLoggerFactory = new MultiLoggerFactory();
            if (loggerFactory != null)
            {
                multiLoggerFactory.Add(loggerFactory);
            }
            // Remote loggers start at None and send nothing until a ConfigureRemoteLoggingCommand
            // sets their level.
            _remoteLoggerFactory = new RemoteLoggerFactory(LogLevel.None);
            multiLoggerFactory.Add(_remoteLoggerFactory);
            LoggerFactory = multiLoggerFactory;

            // This logger is created before the remote factory is initialized, so remote sends
            // from these two lines go nowhere.
            var logger = LoggerFactory.CreateLogger("RemoteCommunicationPeripheral");
            logger.Debug("RemoteCommunicationPeripheral created");
            logger.Debug($"Running with settings\r\n\t: {settings}");

            RemoteChannelPeripheralRouter = new RemoteChannelPeripheralRouter(channel, LoggerFactory, settings, serializer);
            CommandDispatcher = new CommandDispatcher(RemoteChannelPeripheralRouter, LoggerFactory);
            //Handle supported protocol versions
            _protocolVersionCommandsHandler = new ProtocolVersionCommandsHandler(CommandDispatcher, LoggerFactory);
            //Couple logging factory to remote channel
            _remoteLoggerFactory.Initialize(CommandDispatcher, RemoteChannelPeripheralRouter);
            // Reset commands are routed to HandleResetSystemCommand for the lifetime of this
            // instance.
            CommandDispatcher.RegisterListener<ResetSystemCommand>(HandleResetSystemCommand);
            EventDispatcher = new EventDispatcher(RemoteChannelPeripheralRouter, LoggerFactory);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteCommunicationPeripheral" /> class.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <param name="serializer">The serializer.</param>
        /// <exception cref="ArgumentNullException">
        /// channel
        /// or
        /// bleManager
        /// or
        /// serializer
        /// </exception>
        public RemoteCommunicationPeripheral(
            IRemoteChannel channel,
            IBleManager bleManager,
            ILoggerFactory loggerFactory,
            IRemoteCommunicationSerializer serializer,
            IRemoteCommunicationCustomInterfaceProvider<IRemoteCommunicationPeripheral> customInterfaceProvider = null,
            ISystemSettings settings = null)
            : this(channel, loggerFactory, serializer, settings)
        {
            // Runs after the chained constructor, so the router, dispatcher and logger factory it
            // depends on already exist.
            RegisterBleInterfaces(bleManager, customInterfaceProvider);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteCommunicationPeripheral"/> class.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="bleManager">The ble manager.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <exception cref="ArgumentNullException">
        /// bleManager
        /// or
        /// channel
        /// </exception>
        public RemoteCommunicationPeripheral(IRemoteChannel channel, IBleManager bleManager, ILoggerFactory loggerFactory) : this(channel, bleManager, loggerFactory, new RemoteCommunicationJsonSerializer())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteCommunicationPeripheral"/> class.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <exception cref="ArgumentNullException">channel</exception>
        public RemoteCommunicationPeripheral(
            IRemoteChannel channel,
            ILoggerFactory loggerFactory) : this(channel, loggerFactory, new RemoteCommunicationJsonSerializer(), null)
        {
        }

        /// <summary>
        /// Initializes the remote communication peripheral.
        /// </summary>
        public Task InitializeAsync()
        {
            // Assumes the router is the internal RemoteChannelPeripheralRouter created in the
            // constructor; any other implementation makes this cast throw.
            return ((Internal.RemoteChannelPeripheralRouter)RemoteChannelPeripheralRouter).InitializeAsync();
        }

        /// <summary>
        /// Starts the remote communication peripheral.
        /// </summary>
        /// <param name="bleManager">The ble manager.</param>
        /// <param name="customInterfaceProvider">The custom interface provider.</param>
        public Task StartAsync(
            IBleManager bleManager,
            IRemoteCommunicationCustomInterfaceProvider<IRemoteCommunicationPeripheral> customInterfaceProvider = null)
        {
            // Same registration as the BLE constructor overload; each call replaces the proxy, the
            // provider and the interface map, disposing the earlier proxy.
            RegisterBleInterfaces(bleManager, customInterfaceProvider);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Registers the ble interfaces.
        /// </summary>
        /// <param name="bleManager">The ble manager.</param>
        /// <param name="customInterfaceProvider">The hearing aid provider.</param>
        /// <exception cref="ArgumentNullException">bleManager</exception>
        private void RegisterBleInterfaces(
            IBleManager bleManager,
            IRemoteCommunicationCustomInterfaceProvider<IRemoteCommunicationPeripheral> customInterfaceProvider)
        {
            // Checked before anything is replaced, so a null manager leaves the earlier
            // registration in place.
            BleManager = bleManager ?? throw new ArgumentNullException(nameof(bleManager));
            _proxyBleManager?.Dispose();
            _proxyBleManager = new ProxyBleManager(bleManager, RemoteChannelPeripheralRouter, CommandDispatcher, LoggerFactory);
            _customInterfaceProvider = customInterfaceProvider;

            // The provider is told about the BLE manager before GetInterfaces is called, so it can
            // set up state the interfaces rely on.
            if (_customInterfaceProvider is IRemoteCommunicationPeripheralBleInterfacesRegisteredProvider registeredProvider)
            {
                registeredProvider.OnBleInterfacesRegistered(bleManager, CommandDispatcher, LoggerFactory);
            }

            // The provider's result must be an actual Dictionary<Type, object>, or this cast
            // throws. A null provider leaves the map null.
            _registeredCustomInterfaces = (Dictionary<Type, object>)customInterfaceProvider?.GetInterfaces(this);
        }

        /// <summary>
        /// Gets the registered interface by specific type T.
        /// </summary>
        /// <exception cref="ArgumentException">Unable to find registered type=" + typeof(T), typeof(T).Name</exception>
        public T GetByType<T>()
        {
            // Lookup is by exact type key, so asking for a base type or an interface the key was
            // not registered under fails.
            if (_registeredCustomInterfaces != null && _registeredCustomInterfaces.TryGetValue(typeof(T), out var @interface))
            {
                return (T)@interface;
            }

            // Raised both when nothing is registered and when T is missing.
            throw new ArgumentException("Unable to find registered type=" + typeof(T), typeof(T).Name);
        }

        /// <summary>
        /// The order is fixed: the router starts its reset, the BLE proxy resets if it exists, then
        /// the router ends its reset. The response carries the command Id so the remote side can
        /// match it.
        /// </summary>
        internal async Task<ResponseBase> HandleResetSystemCommand(ResetSystemCommand cmd)
        {
            await ((Internal.RemoteChannelPeripheralRouter)RemoteChannelPeripheralRouter).BeginResetAsync().ConfigureAwait(false);
            if (_proxyBleManager != null)
            {
                await _proxyBleManager.ResetAsync().ConfigureAwait(false);
            }
            await ((Internal.RemoteChannelPeripheralRouter)RemoteChannelPeripheralRouter).EndResetAsync().ConfigureAwait(false);

            return new ResetSystemResponse{Id = cmd.Id};
        }

        private ProxyBleManager _proxyBleManager;
        private RemoteLoggerFactory _remoteLoggerFactory;
        private bool _disposed;
        /// <summary>
        /// Runs only once. The protocol handler and remote logger factory unregister their
        /// listeners; the router, proxy, event dispatcher and provider are disposed when they
        /// exist.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _protocolVersionCommandsHandler.Dispose();
                _proxyBleManager?.Dispose();
                ((IDisposable)RemoteChannelPeripheralRouter).Dispose();
                _remoteLoggerFactory.Dispose();

                RemoteChannelPeripheralRouter = null;
                _proxyBleManager = null;
                _remoteLoggerFactory = null;
                ((IDisposable)EventDispatcher)?.Dispose();
                _customInterfaceProvider?.Dispose();
                _customInterfaceProvider = null;
                _disposed = true;
            }
        }
    }
}
