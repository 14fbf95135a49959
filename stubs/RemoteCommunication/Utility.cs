// Stand-in for the remote communication domain library (namespace
// CyveZo.XPlatform.RemoteCommunication.Domain.Utility), which cannot be had here: the dispatch
// strategy that orders numbered roots, its items, and the keys of the BLE objects.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveZo.XPlatform.Ble.Contracts;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleDevice;
using CyveZo.XPlatform.RemoteCommunication.Domain.System;

namespace CyveZo.XPlatform.RemoteCommunication.Domain.Utility
{
    public enum DispatchOwnerType
    {
        Common,
        Unassigned,
        DeviceIdAssigned,
        AssignedAfterProcessing
    }

    /// <summary>
    /// A command or event of a received root, waiting for or done with its processing.
    /// </summary>
    public class DispatchItem
    {
        public DispatchItem(CommandRoot command, object item, Guid id, DispatchOwnerType owner)
        {
            Command = command;
            Item = item;
            Id = id;
            Owner = owner;
        }

        public Guid Id { get; }
        public object Item { get; }
        public CommandRoot Command { get; }
        public DispatchOwnerType Owner { get; }
        public IEnumerable<ResponseBase> Responses { get; set; } = Array.Empty<ResponseBase>();

        public override string ToString() => $"{Item?.GetType().Name} {Id}";
    }

    /// <summary>
    /// Orders the items of numbered roots: each queue runs its items one at a time in arrival order,
    /// different queues side by side; items not finished in time are given up.
    /// </summary>
    public abstract class DispatchStrategy : IDisposable
    {
        private readonly TimeSpan _timeOut;
        private readonly PacketQueue _commonQueue;
        private readonly ConcurrentDictionary<Guid, PacketQueue> _deviceQueues = new ConcurrentDictionary<Guid, PacketQueue>();
        private readonly ConcurrentDictionary<QueuedItem, bool> _pending = new ConcurrentDictionary<QueuedItem, bool>();
        private readonly Timer _timer;
        private long _sequenceNo;

        protected DispatchStrategy(ILogger logger, RemoteChannelRouterBase router, ISystemSettings settings)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            Router = router ?? throw new ArgumentNullException(nameof(router));
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            _timeOut = settings.PacketQueueTimeOut;
            _commonQueue = new PacketQueue(this);
            _timer = new Timer(_ => GiveUpTimedOutItems(), null, settings.PacketQueueCheckFrequency, settings.PacketQueueCheckFrequency);
        }

        protected ILogger Logger { get; }

        protected RemoteChannelRouterBase Router { get; }

        /// <summary>
        /// Gives the outgoing root the next number, from 1.
        /// </summary>
        public virtual void AssignSequenceNumber(CommandRoot root)
        {
            root.SequenceNo = Interlocked.Increment(ref _sequenceNo);
        }

        /// <summary>
        /// The device command's device id; null for any other item.
        /// </summary>
        public static Guid? GetDeviceId(DispatchItem item)
        {
            return (item?.Item as DeviceCommandBase)?.DeviceId;
        }

        /// <summary>
        /// Drops every waiting item and every device queue.
        /// </summary>
        public void Reset()
        {
            _commonQueue.Clear();
            foreach (var deviceId in _deviceQueues.Keys)
            {
                RemoveDeviceQueue(deviceId);
            }
        }

        /// <summary>
        /// Drops one device's queue with its waiting items.
        /// </summary>
        public void RemoveDeviceQueue(Guid deviceId)
        {
            if (_deviceQueues.TryRemove(deviceId, out var queue))
            {
                queue.Clear();
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
            Reset();
        }

        internal void QueueCommandRoot(CommandRoot root)
        {
            QueueItems(root.CreateDispatchItems());
        }

        protected abstract void QueueItems(List<DispatchItem> dispatchItems);

        /// <summary>
        /// Called with each item once its processing has finished.
        /// </summary>
        protected abstract Task HandleResponses(IEnumerable<DispatchItem> dispatchItems);

        protected void EnqueueCommonItem(DispatchItem item)
        {
            _commonQueue.Enqueue(item);
        }

        protected void EnqueueDeviceItem(Guid deviceId, DispatchItem item)
        {
            _deviceQueues.GetOrAdd(deviceId, _ => new PacketQueue(this)).Enqueue(item);
        }

        private void GiveUpTimedOutItems()
        {
            var now = DateTime.UtcNow;
            foreach (var queued in _pending.Keys.Where(q => now - q.QueuedAt >= _timeOut))
            {
                if (_pending.TryRemove(queued, out _))
                {
                    Logger.Error($"Item {queued.Item} of root {queued.Item.Command?.SequenceNo} not finished after {_timeOut}. Giving up");
                    queued.GivenUp.TrySetResult(true);
                }
            }
        }

        private async Task RunAsync(QueuedItem queued)
        {
            try
            {
                if (queued.GivenUp.Task.IsCompleted)
                {
                    return;
                }

                var processing = Router.ProcessPacket(queued.Item);
                // An item given up while it runs lets its queue go on; its late result is dropped.
                if (await Task.WhenAny(processing, queued.GivenUp.Task).ConfigureAwait(false) != processing
                    || !_pending.TryRemove(queued, out _))
                {
                    return;
                }

                queued.Item.Responses = await processing.ConfigureAwait(false);
                await HandleResponses(new[] { queued.Item }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _pending.TryRemove(queued, out _);
                Logger.Error(ex, $"Error processing item {queued.Item}: {ex.Message}");
            }
        }

        private sealed class QueuedItem
        {
            public QueuedItem(DispatchItem item)
            {
                Item = item;
            }

            public DispatchItem Item { get; }
            public DateTime QueuedAt { get; } = DateTime.UtcNow;
            public TaskCompletionSource<bool> GivenUp { get; } = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Runs its items one at a time; a worker is started when an item arrives at an idle queue.
        /// </summary>
        private sealed class PacketQueue
        {
            private readonly DispatchStrategy _strategy;
            private readonly Queue<QueuedItem> _items = new Queue<QueuedItem>();
            private bool _running;

            public PacketQueue(DispatchStrategy strategy)
            {
                _strategy = strategy;
            }

            public void Enqueue(DispatchItem item)
            {
                var queued = new QueuedItem(item);
                _strategy._pending[queued] = true;
                lock (_items)
                {
                    _items.Enqueue(queued);
                    if (_running)
                    {
                        return;
                    }

                    _running = true;
                }

                Task.Run(RunAsync);
            }

            public void Clear()
            {
                lock (_items)
                {
                    foreach (var queued in _items)
                    {
                        _strategy._pending.TryRemove(queued, out _);
                    }

                    _items.Clear();
                }
            }

            private async Task RunAsync()
            {
                while (true)
                {
                    QueuedItem next;
                    lock (_items)
                    {
                        if (_items.Count == 0)
                        {
                            _running = false;
                            return;
                        }

                        next = _items.Dequeue();
                    }

                    await _strategy.RunAsync(next).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Identifies a device, or a service, characteristic or descriptor of it; equal by value.
    /// </summary>
    public sealed class CombinedGuidKey : IEquatable<CombinedGuidKey>
    {
        private readonly string _key;

        private CombinedGuidKey(string key)
        {
            _key = key;
        }

        public static CombinedGuidKey DeviceKey(Guid deviceId) => new CombinedGuidKey($"Device={deviceId}");

        public static CombinedGuidKey DeviceKey(IBleDevice device) => DeviceKey(device.DeviceId);

        public static CombinedGuidKey ServiceKey(Guid deviceId, Uuid serviceId) => new CombinedGuidKey($"{DeviceKey(deviceId)}/Service={serviceId}");

        public static CombinedGuidKey ServiceKey(IBleService service) => ServiceKey(service.Device.DeviceId, service.Uuid);

        public static CombinedGuidKey CharacteristicKey(Guid deviceId, Uuid serviceId, Uuid characteristicId) =>
            new CombinedGuidKey($"{ServiceKey(deviceId, serviceId)}/Characteristic={characteristicId}");

        public static CombinedGuidKey CharacteristicKey(IBleCharacteristic characteristic) => CharacteristicKey(characteristic.Service.Device.DeviceId, characteristic.Service.Uuid, characteristic.Uuid);

        public static CombinedGuidKey DescriptorKey(Guid deviceId, Uuid serviceId, Uuid characteristicId, Uuid descriptorId) =>
            new CombinedGuidKey($"{CharacteristicKey(deviceId, serviceId, characteristicId)}/Descriptor={descriptorId}");

        public static CombinedGuidKey DescriptorKey(IBleDescriptor descriptor) =>
            DescriptorKey(descriptor.Characteristic.Service.Device.DeviceId, descriptor.Characteristic.Service.Uuid, descriptor.Characteristic.Uuid, descriptor.Uuid);

        public bool Equals(CombinedGuidKey other) => other != null && _key == other._key;

        public override bool Equals(object obj) => Equals(obj as CombinedGuidKey);

        public override int GetHashCode() => _key.GetHashCode();

        public override string ToString() => _key;
    }
}
