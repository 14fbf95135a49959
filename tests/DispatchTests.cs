/*
 * Tests how the peripheral dispatches device commands by building a Central with a chosen time-out
 * and one echo listener for DeviceEchoCommand, then holding chosen commands back through gates
 * keyed by their text. The listener first marks the text in _started, then awaits that text's gate
 * if one exists, so each test decides when a command may finish. Gate has to be called before the
 * matching command is sent; otherwise the listener finds no gate and answers at once. The tests
 * then check which EchoResponse messages reached the central and in what order.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.System;
using CyveZo.XPlatform.RemoteCommunication.Peripheral;
using Xunit;

namespace RemoteCommunicationPeripheralTests
{
    /// <summary>
    /// Numbered roots: ordered per device, side by side across devices, given up after the time-out.
    /// </summary>
    public class DispatchTests
    {
        /// <summary>
        /// Gates keyed by command text, with no entry ever removed. Because xunit creates a fresh
        /// instance per test, each test starts with empty dictionaries.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _gates = new ConcurrentDictionary<string, TaskCompletionSource<bool>>();

        /// <summary>
        /// Lets ResetDropsWaitingItems poll until its first command is really inside the listener
        /// before it resets.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _started = new ConcurrentDictionary<string, bool>();

        private Central CreateCentral(TimeSpan timeOut, bool indented = false)
        {
            // The first TimeSpan is fixed at 50 ms, while the second is the time-out the test
            // picks, and indented is passed through to the settings.
            var central = new Central(new PeripheralSettings(TimeSpan.FromMilliseconds(50), timeOut, indented));
            // A command waits while a gate of its text is closed.
            central.Peripheral.CommandDispatcher.RegisterListener<DeviceEchoCommand>(async command =>
            {
                _started[command.Text] = true;
                // A command whose text has no gate completes without waiting.
                if (_gates.TryGetValue(command.Text, out var gate)) await gate.Task;
                return new EchoResponse { Id = command.Id, Text = command.Text };
            });
            return central;
        }

        /// <summary>
        /// Replaces any earlier gate for the same text and returns the new one, so the test can
        /// later release it with SetResult.
        /// </summary>
        private TaskCompletionSource<bool> Gate(string text) => _gates[text] = new TaskCompletionSource<bool>();

        [Fact]
        public async Task OneDevicesCommandsAreAnsweredInOrderWithoutHoldingUpAnotherDevice()
        {
            using var central = CreateCentral(TimeSpan.FromSeconds(30));
            await central.Peripheral.InitializeAsync();
            var gate = Gate("first");
            var device = Guid.NewGuid();
            var first = new DeviceEchoCommand { DeviceId = device, Text = "first" };
            var second = new DeviceEchoCommand { DeviceId = device, Text = "second" };
            var other = new DeviceEchoCommand { DeviceId = Guid.NewGuid(), Text = "other" };

            central.Send(first, 1);
            central.Send(second, 2);
            central.Send(other, 3);

            // The other device's command is answered while first is still held by its gate, so one
            // device does not hold up another.
            await central.WaitFor<EchoResponse>(r => r.Id == other.Id);
            await Task.Delay(100);
            // After a further 100 ms neither command of the held device is answered, which shows
            // second waits behind first instead of running past it.
            Assert.False(central.Answered(first) || central.Answered(second));
            gate.SetResult(true);
            await central.WaitFor<EchoResponse>(r => r.Id == second.Id);
            // The expected order other, first, second shows second was answered only after first's
            // gate opened.
            Assert.Equal(new[] { "other", "first", "second" }, central.Messages<EchoResponse>().Select(r => r.Text));
        }

        [Fact]
        public async Task ItemNotFinishedInTimeIsGivenUpAndItsQueueGoesOn()
        {
            using var central = CreateCentral(TimeSpan.FromMilliseconds(300));
            await central.Peripheral.InitializeAsync();
            // This gate is never released, so never can only end by being given up once the 300 ms
            // time-out passes.
            Gate("never");
            var device = Guid.NewGuid();
            var never = new DeviceEchoCommand { DeviceId = device, Text = "never" };
            var next = new DeviceEchoCommand { DeviceId = device, Text = "next" };

            central.Send(never, 1);
            // Waiting items time out from their queueing too, so the next one comes after.
            await Task.Delay(600);
            central.Send(next, 2);

            // next is answered even though never's listener stays blocked, so the device's queue
            // moved past the abandoned item.
            await central.WaitFor<EchoResponse>(r => r.Id == next.Id);
            Assert.False(central.Answered(never));
        }

        [Fact]
        public async Task ResetDropsWaitingItems()
        {
            using var central = CreateCentral(TimeSpan.FromSeconds(30));
            await central.Peripheral.InitializeAsync();
            var gate = Gate("running");
            var device = Guid.NewGuid();
            var running = new DeviceEchoCommand { DeviceId = device, Text = "running" };
            var waiting = new DeviceEchoCommand { DeviceId = device, Text = "waiting" };
            central.Send(running, 1);
            central.Send(waiting, 2);
            while (!_started.ContainsKey("running")) await Task.Delay(10);

            // The reset arrives while running is inside its listener and waiting is still queued
            // behind it.
            await central.Ask<ResetSystemResponse>(new ResetSystemCommand(), 3);
            gate.SetResult(true);

            await central.WaitFor<EchoResponse>(r => r.Id == running.Id);
            await Task.Delay(100);
            // running still finishes once its gate opens, but waiting, queued before the reset,
            // stays unanswered.
            Assert.False(central.Answered(waiting));
        }

        [Fact]
        public async Task OutgoingRootsAreNumberedFromOneAndIndentedAsSet()
        {
            using var central = CreateCentral(TimeSpan.FromSeconds(30), indented: true);
            await central.Peripheral.InitializeAsync();

            await central.Ask<EchoResponse>(new DeviceEchoCommand { DeviceId = Guid.NewGuid(), Text = "a" }, 1);
            await central.Ask<EchoResponse>(new DeviceEchoCommand { DeviceId = Guid.NewGuid(), Text = "b" });

            // The roots the central recorded carry SequenceNo 1, 2 and 3 in order, with numbering
            // starting at one.
            Assert.Equal(new long[] { 1, 2, 3 }, central.Roots.Select(r => r.SequenceNo));
            // Each text contains a newline followed by two spaces and a quote, the shape of
            // two-space indented JSON.
            Assert.All(central.Texts, text => Assert.Contains("\n  \"", text));
        }
    }
}
