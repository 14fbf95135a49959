/*
 * An in-memory channel that stands in for the central: it implements IRemoteChannel for the
 * peripheral it builds, records every text the peripheral sends, and feeds commands and events in
 * by raising MessageReceived with serialized roots. Reading goes through Roots and Messages, which
 * deserialize all recorded texts on each call. WaitFor polls those until a match appears, and Ask
 * pairs a send with waiting for the response bearing the command's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.RemoteCommunication.Contracts;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.JSON;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleDevice;
using CyveZo.XPlatform.RemoteCommunication.Domain.System;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using CyveZo.XPlatform.RemoteCommunication.Domain.System.ProtocolVersion;
using CyveZo.XPlatform.RemoteCommunication.Peripheral;

namespace RemoteCommunicationPeripheralTests
{
    public class EchoCommand : CommandBase
    {
        public string Text { get; set; }
    }

    public class DeviceEchoCommand : DeviceCommandBase
    {
        public string Text { get; set; }
    }

    public class EchoResponse : ResponseBase
    {
        public string Text { get; set; }
    }

    public class PingEvent : EventBase
    {
    }

    /// <summary>
    /// The central's side of an in-memory channel to a peripheral wired as a caller wires it.
    /// </summary>
    internal sealed class Central : IRemoteChannel, IDisposable
    {
        private readonly RemoteCommunicationJsonSerializer _serializer = new RemoteCommunicationJsonSerializer();
        private readonly List<string> _texts = new List<string>();

        public Central(ISystemSettings settings = null, IBleManager bleManager = null,
            IRemoteCommunicationCustomInterfaceProvider<IRemoteCommunicationPeripheral> provider = null)
        {
            // Without a BLE manager the provider argument is not passed on; the theory test then
            // hands both to StartAsync instead.
            Peripheral = bleManager == null
                ? new RemoteCommunicationPeripheral(this, null, _serializer, settings)
                : new RemoteCommunicationPeripheral(this, bleManager, null, _serializer, provider, settings);
        }

        public event EventHandler<string> MessageReceived;

        public RemoteCommunicationPeripheral Peripheral { get; }

        public string[] Texts
        {
            // Copies under the lock, so readers get a snapshot while the peripheral may still be
            // adding texts.
            get { lock (_texts) return _texts.ToArray(); }
        }

        /// <summary>
        /// While set, every text the peripheral sends fails.
        /// </summary>
        public bool Unreachable { get; set; }

        /// <summary>
        /// Deserializes every recorded text again on each access, so the work grows with the number
        /// of messages.
        /// </summary>
        public List<CommandRoot> Roots => Texts.Select(_serializer.Deserialize).ToList();

        public Task SendAsync(string message)
        {
            // When unreachable, the text is not recorded and the peripheral gets a faulted task.
            if (Unreachable) return Task.FromException(new InvalidOperationException("The central is unreachable"));
            lock (_texts) _texts.Add(message);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Raises the event on the caller's thread; with no subscriber the text is dropped.
        /// </summary>
        public void Receive(string text) => MessageReceived?.Invoke(this, text);

        public void Send(CommandBase command, long sequenceNo = 0) =>
            Receive(_serializer.Serialize(new CommandRoot { Commands = new[] { command }, SequenceNo = sequenceNo }, false));

        public void Send(EventBase ev) => Receive(_serializer.Serialize(new CommandRoot { Events = new[] { ev } }, false));

        /// <summary>
        /// Responses and events of all roots are joined. OfType keeps subclasses too, so asking for
        /// a base type returns every derived message.
        /// </summary>
        public IEnumerable<T> Messages<T>() => Roots.SelectMany(r => r.Responses.Cast<object>().Concat(r.Events)).OfType<T>();

        public async Task<T> WaitFor<T>(Func<T, bool> match = null)
        {
            // 500 tries 10 ms apart give about 5 s before the TimeoutException. Matches already
            // received before the call count too, and the earliest one is returned.
            for (var i = 0; i < 500; i++)
            {
                var found = Messages<T>().Where(m => match == null || match(m)).ToList();
                if (found.Any()) return found[0];
                await Task.Delay(10);
            }
            throw new TimeoutException($"No {typeof(T).Name} arrived");
        }

        public Task<T> Ask<T>(CommandBase command, long sequenceNo = 0) where T : ResponseBase
        {
            Send(command, sequenceNo);
            // Relies on the peripheral copying the command's Id into its response, so each command
            // needs its own Id.
            return WaitFor<T>(r => r.Id == command.Id);
        }

        /// <summary>
        /// Returns once every root received before has been answered.
        /// </summary>
        public Task Settle() => Ask<GetSupportedProtocolVersionsResponse>(new GetSupportedProtocolVersionsCommand { Versions = new ProtocolVersionInfo(1, 1) });

        /// <summary>
        /// Only looks at texts received so far, so tests call Settle first.
        /// </summary>
        public bool Answered(CommandBase command) => Messages<ResponseBase>().Any(r => r.Id == command.Id);

        /// <summary>
        /// Disposing the peripheral is what the dispose test expects to dispose the BLE manager
        /// too.
        /// </summary>
        public void Dispose() => Peripheral.Dispose();
    }
}
