/*
 * Peripheral-side dispatch strategy that sorts incoming dispatch items into per-device or common
 * queues and sends the collected responses back through the router. QueueItems picks the queue
 * from each item's owner type, and falls back to the common queue when no usable device id is
 * found. After the base sequence-number assignment, any DisconnectedEvent or DisconnectResponse in
 * a root triggers RemoveDeviceQueue for that device. HandleResponses gathers the items' responses
 * into a single Peripheral-origin CommandRoot for the router.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleDevice;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.System;
using CyveZo.XPlatform.RemoteCommunication.Domain.System;
using CyveZo.XPlatform.RemoteCommunication.Domain.Utility;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Internal
{
    internal sealed class PeripheralDispatchStrategy : DispatchStrategy
    {
        public PeripheralDispatchStrategy(ILogger logger, RemoteChannelRouterBase router, ISystemSettings settings) : base(logger, router, settings)
        {

        }

        protected override Task HandleResponses(IEnumerable<DispatchItem> dispatchItems)
        {
            // Flattens the responses of all items and drops HandledResponse entries; for example,
            // items holding [HandledResponse, R1] and [R2] yield [R1, R2].
            var responses = dispatchItems.SelectMany(item => item.Responses.Where(it => !(it is HandledResponse))).ToList();

            var root = new CommandRoot() { Responses = responses, Origin = CommandOrigin.Peripheral };

            // A root is built and sent even when every response was filtered out.
            return Router.SendAsync(root);
        }

        public override void AssignSequenceNumber(CommandRoot root)
        {
            base.AssignSequenceNumber(root);

            // Runs after the base assignment; both disconnect events and disconnect responses
            // remove the named device's queue.
            foreach(var disconnectedEvent in root.Events.OfType<DisconnectedEvent>())
            {
                this.RemoveDeviceQueue(disconnectedEvent.DeviceId);
            }

            foreach (var disconnectResponse in root.Responses.OfType<DisconnectResponse>())
            {
                this.RemoveDeviceQueue(disconnectResponse.DeviceId);
            }
        }

        protected override void QueueItems(List<DispatchItem> dispatchItems)
        {
            // A throw inside the loop ends it, so items after the failing one are not queued; the
            // error is only logged and not rethrown.
            try
            {
                foreach (var item in dispatchItems)
                {
                    switch (item.Owner)
                    {
                        case DispatchOwnerType.Common:
                            EnqueueCommonItem(item);
                            break;
                        case DispatchOwnerType.Unassigned:
                            // all unassigned items are queued in the Common Queue
                            EnqueueCommonItem(item);
                            break;
                        case DispatchOwnerType.DeviceIdAssigned:
                            EnqueueDeviceOrCommonItem(item);
                            break;
                        case DispatchOwnerType.AssignedAfterProcessing:
                            // Items assigned after processing try a device queue only when they
                            // wrap a DeviceCommandBase; anything else goes to the common queue.
                            if (item.Item is DeviceCommandBase)
                            {
                                EnqueueDeviceOrCommonItem(item);
                            }
                            else
                            {
                                EnqueueCommonItem(item);
                            }
                            break;
                        default:
                            throw new InvalidOperationException($"Unknown dispatch owner type {item.Owner}, item {item.Item}");

                    }                  
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error adding packet to ordering queue: {ex.Message}");
            }
        }

        private void EnqueueDeviceOrCommonItem(DispatchItem item)
        {
            var deviceId = DispatchStrategy.GetDeviceId(item);
            // A missing id or Guid.Empty cannot name a device queue, so the item falls back to the
            // common queue.
            if (!deviceId.HasValue || deviceId.Value == Guid.Empty)
            {
                Logger.Trace($"Could not map device id item {item.GetType()}, {item} from CommandRoot {item.Command.SequenceNo}");
                EnqueueCommonItem(item);
            }
            else
            {
                EnqueueDeviceItem(deviceId.Value, item);
            }
        }
    }
}
