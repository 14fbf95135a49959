/*
 * Routes traffic on the peripheral side of a remote channel: incoming roots are split into
 * dispatch items, events go to registered dispatchers and commands to registered listeners, and
 * the collected responses go back as one Peripheral-origin root. Outgoing events and responses are
 * each wrapped in their own CommandRoot. State moves to Initializing when InitializeAsync sends
 * its identification event, to Faulted if that send throws, and from Initializing to Active on the
 * first non-internal message or at the end of a reset. Between BeginResetAsync and EndResetAsync
 * incoming roots are dropped, and EndResetAsync resets the dispatch strategy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Contracts;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleDevice;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.System;
using CyveZo.XPlatform.RemoteCommunication.Domain.System;
using CyveZo.XPlatform.RemoteCommunication.Domain.System.ProtocolVersion;
using CyveZo.XPlatform.RemoteCommunication.Domain.System.RemoteLogging;
using CyveZo.XPlatform.RemoteCommunication.Domain.Utility;
using CyveZo.XPlatform.RemoteCommunication.Domain.JSON;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Internal
{
    using Domain.Peripheral;

    internal class RemoteChannelPeripheralRouter : RemoteChannelRouterBase, IRemoteChannelPeripheralRouter
    {
        /// <summary>
        /// Kept in registration order, which is the order DispatchCommand calls listeners and
        /// DispatchEvent calls dispatchers.
        /// </summary>
        private readonly List<ICommandListener> _listeners;
        private readonly List<IEventDispatcher> _dispatchers;

        /// <summary>
        /// A null loggerFactory is replaced by a NullLoggerFactory before the logger is created.
        /// </summary>
        public RemoteChannelPeripheralRouter(IRemoteChannel remoteChannel, ILoggerFactory loggerFactory, ISystemSettings settings, IRemoteCommunicationSerializer serializer)
            : base(remoteChannel, serializer, settings, (loggerFactory ?? new NullLoggerFactory()).CreateLogger("RemoteChannelPeripheralRouter"))
        {
            _listeners = new List<ICommandListener>();
            _dispatchers = new List<IEventDispatcher>();

            // The strategy gets this router, which its HandleResponses uses to send responses
            // back.
            DispatchStrategy = new PeripheralDispatchStrategy(this.Logger, this, settings);
        }

        public override async Task InitializeAsync()
        {
            var assembly = typeof(RemoteChannelPeripheralRouter).GetTypeInfo().Assembly;
            var versionAttrib = assembly.GetCustomAttributes<AssemblyFileVersionAttribute>().SingleOrDefault();
            // Without an AssemblyFileVersionAttribute no event is sent and State is left
            // unchanged.
            if (versionAttrib != null)
            {
                var version = versionAttrib.Version;
                var assemblyName = assembly.GetName();

                var ev = new PeripheralInitializedEvent
                {
                    Identification = $"AssemblyName={assemblyName.Name};FileVersion={version},ProtocolVersion={SupportedProtocolVersion.ProtocolVersion}"
                };

                // Set before sending; a failed send moves State to Faulted and the exception is
                // swallowed, so the returned task still completes normally.
                State = RemoteCommunicationSystemState.Initializing;

                try
                {
                    await SendAsync(ev).ConfigureAwait(false);
                }
                catch
                {
                    State = RemoteCommunicationSystemState.Faulted;
                }
            }
        }

        public override Task BeginResetAsync()
        {
            Logger.Debug("Reset begin");
            // Only the state changes here; OnCommandRootReceived drops every root while State is
            // Resetting.
            State = RemoteCommunicationSystemState.Resetting;
            return Task.CompletedTask;
        }

        public override Task EndResetAsync()
        {
            // The strategy is reset while roots are still being dropped, before State returns to
            // Active.
            DispatchStrategy.Reset();

            State = RemoteCommunicationSystemState.Active;
            return Task.CompletedTask;
        }

        public Task SendAsync(EventBase eventbase)
        {
            // Exact type check: only MessageLoggedEvent itself skips the trace, derived types are
            // still traced.
            if (eventbase.GetType() != typeof(MessageLoggedEvent))
            {
                Logger.Trace($"{nameof(SendAsync)}: type={eventbase.GetType()}");
            }
            var root = new CommandRoot
            {
                Events = new[] { eventbase },
                Origin = CommandOrigin.Peripheral
            };

            return base.SendAsync(root);
        }

        public Task SendAsync(ResponseBase responseBase)
        {
            Logger.Trace($"{nameof(SendAsync)}: type={responseBase.GetType()}, id={responseBase.Id}");

            var root = new CommandRoot
            {
                Responses = new[] { responseBase },
                Origin = CommandOrigin.Peripheral
            };

            return base.SendAsync(root);
        }

        public void RegisterListener(ICommandListener listener)
        {
            // A duplicate registration is ignored with a warning rather than added twice.
            if (_listeners.Contains(listener))
            {
                Logger.Warn("Listener already registered. Ignoring!");
                return;
            }

            _listeners.Add(listener);
        }

        public void UnregisterListener(ICommandListener listener)
        {
            // Unlike UnregisterEventDispatcher, which only warns, an unknown listener throws
            // ArgumentException.
            if (!_listeners.Contains(listener))
            {
                throw new ArgumentException("Unable to find registered listener", nameof(listener));
            }

            _listeners.Remove(listener);
        }

        public void RegisterEventDispatcher(IEventDispatcher dispatcher)
        {
            if (_dispatchers.Contains(dispatcher))
            {
                Logger.Warn("Dispatcher already registered. Ignoring!");
                return;
            }

            _dispatchers.Add(dispatcher);
        }

        public void UnregisterEventDispatcher(IEventDispatcher dispatcher)
        {
            if (!_dispatchers.Contains(dispatcher))
            {
                Logger.Warn("Dispatcher not registered. Ignoring!");
                return;
            }

            _dispatchers.Remove(dispatcher);
        }

        protected override async Task OnCommandRootReceived(CommandRoot root)
        {
            // A wrong origin is only logged; the root is still processed unless a reset is in
            // progress.
            if (root.Origin != CommandOrigin.Central)
            {
                Logger.WriteLog(LogLevel.Error, $"Unexpected origin for command received: {root.Origin}. Expected: Central");
            }

            if(State == RemoteCommunicationSystemState.Resetting)
            {
                Logger.Warn($"State=Resetting. Ignoring command={root}");
                return;
            }

            await base.ProcessRawCommandRoot(root).ConfigureAwait(false);
        }

        protected override async Task ProcessPacket(CommandRoot root)
        {
            var responses = new List<ResponseBase>();

            // Items are dispatched one after another, and all their responses are sent together in
            // a single root after the last one.
            foreach (var packet in root.CreateDispatchItems())
            {
                responses.AddRange(await DispatchPacket(packet).ConfigureAwait(false));
            }

            await SendResult(responses).ConfigureAwait(false);
        }

        /// <summary>
        /// Dispatches one item and returns its responses without sending them.
        /// </summary>
        internal override Task<IEnumerable<ResponseBase>> ProcessPacket(DispatchItem package)
        {
            return DispatchPacket(package);
        }

        private Task SendResult(IList<ResponseBase> results)
        {
            var root = new CommandRoot
            {
                Responses = results,
                Origin = CommandOrigin.Peripheral
            };

            return base.SendAsync(root);
        }

        private async Task<IEnumerable<ResponseBase>> DispatchPacket(DispatchItem packet)
        {
            // Default reply, returned for events handled without error, for ignored items and for
            // items that are neither event nor command.
            var response = new HandledResponse { Id = packet.Id };

            if (packet.Item is EventBase ev)
            {
                // State is updated before the gate below, so in Initializing a non-internal event
                // turns State to Active and is then dispatched itself; an internal one leaves
                // State unchanged but passes the gate through its owner check.
                CheckAndUpdateState(ev.EventType.MessageOwner);

                if (State == RemoteCommunicationSystemState.Active  || ev.EventType.MessageOwner == MessageOwner.PeripheralInternalCommand)
                {
                    try
                    {
                        await DispatchEvent(ev).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"Exception occurred while handling the event {ev.EventType.Name} : {ex.Message}");
                        // Dispatchers after the one that threw are not called; the error response
                        // keeps the packet id.
                        return new HandledResponse[]
                        {
                            new HandledResponse(ResponseErrors.HandleCommandError, ex.Message) { Id = packet.Id }
                        };
                    }
                }
                else
                {
                    // Ignored items, for example a non-internal event while Faulted, still get the
                    // default HandledResponse.
                    Logger.Warn($"Event '{ev.EventType.Name}' ignored. State: {State}, MessageOwner: {ev.EventType.MessageOwner}");
                }

            }
            else if (packet.Item is CommandBase command)
            {
                CheckAndUpdateState(command.CommandType.MessageOwner);

                if (State == RemoteCommunicationSystemState.Active || command.CommandType.MessageOwner == MessageOwner.PeripheralInternalCommand)
                {
                    try
                    {
                       
                        // Times only the listener calls; when one throws, no performance entry is
                        // logged.
                        var sw = new Stopwatch();
                        sw.Start();

                        var all = await DispatchCommand(command).ConfigureAwait(false);

                        sw.Stop();
                        LogPerformance(command, command.Id, sw.Elapsed);

                        // The listeners' responses are returned as they are with no
                        // HandledResponse added, so with no listeners the list is empty.
                        return all;
                        
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"Exception occurred while handling the command {command.CommandType.Name} with id {command.Id}: {ex.Message}");
                        // Here the error response takes command.Id rather than packet.Id.
                        return new HandledResponse[]
                        {
                            new HandledResponse(ResponseErrors.HandleCommandError, ex.Message) { Id = command.Id }
                        };
                    }
                }
                else
                {
                    Logger.Warn($"Command '{command.CommandType.Name}' ignored. State: {State}, MessageOwner: {command.CommandType.MessageOwner}");
                }
            }

            return new HandledResponse[] { response };
        }

        private async Task<IEnumerable<ResponseBase>> DispatchCommand(CommandBase command)
        {
            var results = new List<ResponseBase>();

            // Listeners are awaited in turn; a throw discards the responses gathered so far and
            // reaches DispatchPacket's catch.
            foreach (var listener in _listeners)
            {
                results.AddRange(await listener.ProcessCommandAsync(command).ConfigureAwait(false));
            }

            return results;
        }

        private async Task DispatchEvent(EventBase eventBase)
        {
            foreach (var dispatcher in _dispatchers)
            {
                await dispatcher.DispatchEvent(eventBase).ConfigureAwait(false);
            }
        }

        private void CheckAndUpdateState(MessageOwner messageOwner)
        {
            // The only transition made here is Initializing to Active, triggered by any message
            // not owned by PeripheralInternalCommand.
            if (messageOwner != MessageOwner.PeripheralInternalCommand && State == RemoteCommunicationSystemState.Initializing)
            {
                this.State = RemoteCommunicationSystemState.Active;
            }
        }
    }
}
