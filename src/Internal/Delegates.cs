/*
 * Callback shapes: command listeners yield a ResponseBase task, and event listeners yield a plain
 * task.
 */
using System.Threading.Tasks;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Internal
{
    internal delegate Task<ResponseBase> CommandListener(object sender, object args);
    internal delegate Task EventListener(object sender, object args);
}
