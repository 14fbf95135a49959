/*
 * Adds a helper that traces a command to a logger, rejecting a null logger before anything is
 * written.
 */
using System;
using CyveZo.XPlatform.Logging;
using CyveZo.XPlatform.RemoteCommunication.Domain.BaseClasses;
using CyveZo.XPlatform.RemoteCommunication.Domain.Objects.BleDevice;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral.Extensions
{
    public static class CommandBaseExtensions
    {
        public static void TraceCommandBaseToLogger(this CommandBase command, ILogger logger)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));

            // Device commands are traced through their own ToString; any other command only as its
            // type name and Id.
            if (command is DeviceCommandBase)
            {
                logger.Trace(command.ToString());
            }
            else
            {
                logger.Trace($"{command.GetType().Name}: Id={command.Id}");
            }
        }
    }
}
