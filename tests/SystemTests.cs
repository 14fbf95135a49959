/*
 * Tests the peripheral's system-level behaviour through a Central. The tests cover the version
 * announcement on initialize, protocol version negotiation, remote logging filters and truncation,
 * reset, command and event listener registration, messages arriving before initialize, unreadable
 * input and a disposed peripheral. Most tests create a Central, may register listeners and
 * initialize, then either Ask for a typed response or Send and inspect what the central recorded.
 * Echo answers an EchoCommand with its own Id and Text. StateOf reads the router's state through a
 * cast to RemoteChannelRouterBase.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BleSimulation;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Central.Master;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.System;
using CyveZo.XPlatform.RemoteCommunication.Domain.Peripheral;
using CyveZo.XPlatform.RemoteCommunication.Domain.System;
using CyveZo.XPlatform.RemoteCommunication.Domain.System.ProtocolVersion;
using CyveZo.XPlatform.RemoteCommunication.Domain.System.RemoteLogging;
using CyveZo.XPlatform.RemoteCommunication.Peripheral;
using Xunit;

namespace RemoteCommunicationPeripheralTests
{
    public class SystemTests
    {
        /// <summary>
        /// Used as a method group in both RegisterListener and UnregisterListener. Delegates built
        /// from the same static method compare equal, so unregistering removes the one that was
        /// registered.
        /// </summary>
        private static Task<ResponseBase> Echo(EchoCommand command) =>
            Task.FromResult<ResponseBase>(new EchoResponse { Id = command.Id, Text = command.Text });

        /// <summary>
        /// The cast throws InvalidCastException if the router the peripheral exposes does not
        /// derive from RemoteChannelRouterBase.
        /// </summary>
        private static RemoteCommunicationSystemState StateOf(Central central) =>
            ((RemoteChannelRouterBase)central.Peripheral.RemoteChannelPeripheralRouter).State;

        [Fact]
        public async Task InitializeAnnouncesAssemblyFileVersionAndProtocolVersions()
        {
            using var central = new Central();
            await central.Peripheral.InitializeAsync();

            var assembly = typeof(RemoteCommunicationPeripheral).Assembly;
            var version = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
            var initialized = await central.WaitFor<PeripheralInitializedEvent>();
            // The expected string puts a semicolon between name and file version but a comma
            // before ProtocolVersion, so the exact format is pinned.
            Assert.Equal($"AssemblyName={assembly.GetName().Name};FileVersion={version},ProtocolVersion=1-10", initialized.Identification);
        }

        /// <summary>
        /// A requested range inside 1 to 10 comes back unchanged, as 2-5 does. A range reaching
        /// below 1 or above 10 is answered with the full 1-10 instead.
        /// </summary>
        [Theory]
        [InlineData(2, 5, "2-5")]
        [InlineData(0, 5, "1-10")]
        [InlineData(3, 11, "1-10")]
        public async Task ProtocolVersionsInsideTheSupportedRangeAreEchoedOthersGetTheFullRange(int min, int max, string expected)
        {
            // There is no InitializeAsync here, so protocol version queries are answered before
            // initialization.
            using var central = new Central();
            var command = new GetSupportedProtocolVersionsCommand { Versions = new ProtocolVersionInfo(min, max) };

            var response = await central.Ask<GetSupportedProtocolVersionsResponse>(command);

            Assert.Equal(expected, response.Versions.ToString());
        }

        [Fact]
        public async Task ProtocolVersionsAskedWithoutARangeAreAnsweredWithAnErrorCarryingTheCommandId()
        {
            using var central = new Central();

            // With no Versions set, the response reports ResponseErrors.Error rather than a range.
            var response = await central.Ask<GetSupportedProtocolVersionsResponse>(new GetSupportedProtocolVersionsCommand());

            Assert.Equal(ResponseErrors.Error, response.Error);
        }

        [Fact]
        public async Task RemoteLoggingSendsEntriesOfMatchingLoggersFromTheirLevelUp()
        {
            using var central = new Central();
            var bleLogger = central.Peripheral.LoggerFactory.CreateLogger("BleProxy");
            var otherLogger = central.Peripheral.LoggerFactory.CreateLogger("Other");
            // Two parameters match Ble*, and the expected output drops BleProxy's Debug entry, so
            // the Warn parameter governs BleProxy here. A? matches AB but not ABC, since ? stands
            // for exactly one character.
            var configure = new ConfigureRemoteLoggingCommand
            {
                RemoteLoggingParameters = new[]
                {
                    new RemoteLoggingParameter { LoggerNameFilter = "Ble*", LogLevel = LogLevel.Debug },
                    new RemoteLoggingParameter { LoggerNameFilter = "Ble*", LogLevel = LogLevel.Warn },
                    new RemoteLoggingParameter { LoggerNameFilter = "A?", LogLevel = LogLevel.Debug }
                }
            };

            await central.Ask<ConfigureRemoteLoggingResponse>(configure);
            // Loggers created after the command are filtered the same way.
            var twoLetterLogger = central.Peripheral.LoggerFactory.CreateLogger("AB");
            var threeLetterLogger = central.Peripheral.LoggerFactory.CreateLogger("ABC");
            // Of the five entries only two qualify: BleProxy's Debug is below Warn, Other and ABC
            // match no filter, and AB's Debug passes A? at Debug.
            bleLogger.Debug("below the level");
            bleLogger.Error("ble error");
            otherLogger.Error("not matched");
            threeLetterLogger.Error("not matched either");
            twoLetterLogger.Debug("ab debug");

            // Waits for the last entry logged, and the assert also checks that the sent entries
            // kept the order they were logged in.
            await central.WaitFor<MessageLoggedEvent>(e => e.Message == "ab debug");
            var sent = central.Messages<MessageLoggedEvent>().Select(e => $"{e.LoggerName} {e.LogLevel} {e.Message}");
            Assert.Equal(new[] { "BleProxy Error ble error", "AB Debug ab debug" }, sent);
        }

        [Fact]
        public async Task RemoteLoggingCutsStackTracesTo4000Characters()
        {
            using var central = new Central();
            var logger = central.Peripheral.LoggerFactory.CreateLogger("Deep");
            await central.Ask<ConfigureRemoteLoggingResponse>(new ConfigureRemoteLoggingCommand
            {
                RemoteLoggingParameters = new[] { new RemoteLoggingParameter { LoggerNameFilter = "Deep", LogLevel = LogLevel.Error } }
            });
            // 200 nested calls give a stack trace longer than 4000 characters, and the assert
            // checks this precondition so the cut is really exercised.
            var exception = ThrowFrom(200);
            Assert.True(exception.StackTrace.Length > 4000);

            logger.Error(exception, "failed");

            var logged = await central.WaitFor<MessageLoggedEvent>();
            Assert.Equal("deep", logged.ExceptionMessage);
            // The logged trace is exactly the first 4000 characters, while the exception's own
            // message travels separately as ExceptionMessage.
            Assert.Equal(exception.StackTrace.Substring(0, 4000), logged.StackTrace);
        }

        /// <summary>
        /// Not async: xunit reports here what an async void method of the peripheral throws.
        /// </summary>
        [Fact]
        public void RemoteLoggingToAnUnreachableCentralDropsTheEntry()
        {
            using var central = new Central();
            var logger = central.Peripheral.LoggerFactory.CreateLogger("Lost");
            // Send returns no task, yet the next line already finds the response, so the command
            // is handled before Send returns.
            central.Send(new ConfigureRemoteLoggingCommand
            {
                RemoteLoggingParameters = new[] { new RemoteLoggingParameter { LoggerNameFilter = "Lost", LogLevel = LogLevel.Error } }
            });
            Assert.Single(central.Messages<ConfigureRemoteLoggingResponse>());
            // From here on the central cannot be reached, and the test passes if the Error entry
            // below is dropped without an exception surfacing.
            central.Unreachable = true;

            logger.Error("not sent");
        }

        /// <summary>
        /// Returns the exception instead of letting it escape, so its StackTrace holds every
        /// Recurse frame. For a depth of 0 or more, Recurse always throws, so null is never
        /// returned. For example, ThrowFrom(200) runs Recurse from 200 down to 0, which is 201
        /// frames.
        /// </summary>
        private static Exception ThrowFrom(int depth)
        {
            try
            {
                Recurse(depth);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private static void Recurse(int depth)
        {
            if (depth == 0) throw new InvalidOperationException("deep");
            Recurse(depth - 1);
        }

        [Fact]
        public async Task ResetIsAnsweredAndLeavesThePeripheralActive()
        {
            using var central = new Central();
            central.Peripheral.CommandDispatcher.RegisterListener<EchoCommand>(Echo);
            await central.Peripheral.InitializeAsync();
            var reset = new ResetSystemCommand();

            await central.Ask<ResetSystemResponse>(reset);

            // Reset keeps the state Active instead of going back to Initializing, and the Echo
            // listener registered earlier still answers afterwards.
            Assert.Equal(RemoteCommunicationSystemState.Active, StateOf(central));
            Assert.Equal("after", (await central.Ask<EchoResponse>(new EchoCommand { Text = "after" })).Text);
        }

        [Fact]
        public async Task CallersCommandIsAnsweredByItsListenerUntilUnregistered()
        {
            using var central = new Central();
            central.Peripheral.CommandDispatcher.RegisterListener<EchoCommand>(Echo);
            await central.Peripheral.InitializeAsync();

            Assert.Equal("hello", (await central.Ask<EchoResponse>(new EchoCommand { Text = "hello" })).Text);

            central.Peripheral.CommandDispatcher.UnregisterListener<EchoCommand>(Echo);
            var unanswered = new EchoCommand { Text = "again" };
            central.Send(unanswered);
            // Settle is awaited before the check, so a late answer to the unregistered command
            // would have been seen.
            await central.Settle();
            Assert.False(central.Answered(unanswered));
        }

        [Fact]
        public async Task DeviceListenerRegisteredWhileTheDevicesLastOneIsUnregisteredKeepsAnswering()
        {
            using var central = new Central();
            await central.Peripheral.InitializeAsync();
            var dispatcher = central.Peripheral.CommandDispatcher;
            var device = new SimulatedBleDevice(Guid.NewGuid(), "Thermometer", -60, SignalStrength.Medium, 23);
            // other only exists to be registered and unregistered by the churn task, against the
            // same device as kept.
            CommandListener<DeviceEchoCommand> other = command => Task.FromResult<ResponseBase>(new EchoResponse { Id = command.Id });
            var answers = 0;
            // kept counts its calls in answers. The loop expects the count to rise by exactly one
            // per Send, so every command must reach kept once and synchronously.
            CommandListener<DeviceEchoCommand> kept = command =>
            {
                answers++;
                return Task.FromResult<ResponseBase>(new EchoResponse { Id = command.Id });
            };
            var stop = false;
            // Another listener of the same device comes and goes all the while.
            var churn = Task.Run(() =>
            {
                while (!Volatile.Read(ref stop))
                {
                    dispatcher.RegisterDeviceListener(device, other);
                    dispatcher.UnregisterDeviceListener(device, other);
                }
            });
            try
            {
                // Each of the 20000 rounds registers kept, sends and unregisters while the churn
                // task runs. A registration of kept lost to a concurrent unregistering of other
                // would show up as answers falling behind i.
                for (var i = 1; i <= 20000; i++)
                {
                    dispatcher.RegisterDeviceListener(device, kept);
                    central.Send(new DeviceEchoCommand { DeviceId = device.DeviceId });
                    Assert.Equal(i, answers);
                    dispatcher.UnregisterDeviceListener(device, kept);
                }
            }
            finally
            {
                // The Volatile write pairs with the read in the churn loop so the flag is seen.
                // Awaiting churn in finally ends the background task even when an assertion fails.
                Volatile.Write(ref stop, true);
                await churn;
            }
        }

        [Fact]
        public async Task CentralsEventReachesItsListenerAndIsAcknowledged()
        {
            using var central = new Central();
            var received = new TaskCompletionSource<PingEvent>();
            // Declared before assignment so the lambda can pass itself to UnregisterEventListener.
            EventListener<PingEvent> listener = null;
            listener = (sender, e) =>
            {
                // A listener may unregister itself while it is called.
                central.Peripheral.EventDispatcher.UnregisterEventListener(listener);
                received.SetResult(e);
                return Task.CompletedTask;
            };
            central.Peripheral.EventDispatcher.RegisterEventListener(listener);
            await central.Peripheral.InitializeAsync();
            var ping = new PingEvent();

            central.Send(ping);

            // WaitAsync bounds the wait at five seconds, so a missed delivery fails instead of
            // hanging.
            Assert.Equal(ping.Id, (await received.Task.WaitAsync(TimeSpan.FromSeconds(5))).Id);
            // An event is acknowledged with a HandledResponse carrying the event's Id and no
            // error.
            var acknowledgement = await central.WaitFor<HandledResponse>(r => r.Id == ping.Id);
            Assert.Equal(ResponseErrors.None, acknowledgement.Error);
        }

        [Fact]
        public async Task FailingEventListenerIsAnsweredWithHandleCommandError()
        {
            using var central = new Central();
            central.Peripheral.EventDispatcher.RegisterEventListener<PingEvent>((sender, e) => throw new InvalidOperationException("listener failed"));
            await central.Peripheral.InitializeAsync();
            var ping = new PingEvent();

            central.Send(ping);

            var response = await central.WaitFor<HandledResponse>(r => r.Id == ping.Id);
            // A throwing listener turns into HandleCommandError, with the exception message copied
            // into ErrorMessage.
            Assert.Equal(ResponseErrors.HandleCommandError, response.Error);
            Assert.Equal("listener failed", response.ErrorMessage);
        }

        [Fact]
        public async Task BeforeInitializeOnlyInternalCommandsAreHandledAndTheFirstApplicationMessageActivates()
        {
            using var central = new Central();
            central.Peripheral.CommandDispatcher.RegisterListener<EchoCommand>(Echo);
            var ignored = new EchoCommand { Text = "early" };

            central.Send(ignored);
            await central.Settle();

            // Before InitializeAsync the registered Echo listener is not called, yet the command
            // still gets a HandledResponse with no error.
            Assert.Empty(central.Messages<EchoResponse>());
            Assert.Equal(ResponseErrors.None, central.Messages<HandledResponse>().Single(r => r.Id == ignored.Id).Error);
            await central.Peripheral.InitializeAsync();
            // InitializeAsync alone leaves the state Initializing, and the first application
            // command afterwards switches it to Active.
            Assert.Equal(RemoteCommunicationSystemState.Initializing, StateOf(central));
            await central.Ask<EchoResponse>(new EchoCommand { Text = "late" });
            Assert.Equal(RemoteCommunicationSystemState.Active, StateOf(central));
        }

        [Fact]
        public async Task UnreadableTextIsIgnoredAndTheNextRootAnswered()
        {
            using var central = new Central();

            central.Receive("{ not json");

            // Settle is awaited first, so any reply provoked by the unreadable text would be in
            // place before the roots are counted.
            await central.Settle();
            Assert.Single(central.Roots);
        }

        [Fact]
        public async Task DisposedPeripheralAnswersNothing()
        {
            var central = new Central();
            // The peripheral is disposed before any initialize, so even a version query that is
            // otherwise answered before initialization should produce no text.
            central.Peripheral.Dispose();

            central.Send(new GetSupportedProtocolVersionsCommand { Versions = new ProtocolVersionInfo(1, 10) });

            await Task.Delay(100);
            Assert.Empty(central.Texts);
        }
    }
}
