using System;
using System.Diagnostics;
using CyveZo.XPlatform.RemoteCommunication.Domain.System;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral
{
    /// <summary>
    /// Timing and serializer options for the peripheral. The parameterless constructor keeps the
    /// property initializers; the other constructor replaces all three values.
    /// </summary>
    public class PeripheralSettings :
        ISystemSettings
    {
        /// <summary>
        /// Gets the serializer format indented.
        /// </summary>
        public virtual bool SerializerFormatIndented { get; }

        /// <summary>
        /// Gets the packet queue check frequency.
        /// If not over loaded default value is 3 seconds
        /// </summary>
        public virtual TimeSpan PacketQueueCheckFrequency { get; } = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Gets the packet queue time out.
        /// If not overloaded default value is 40 seconds
        /// If a debugger is attached default value is 180 seconds
        /// </summary>
        public virtual TimeSpan PacketQueueTimeOut { get; } = Debugger.IsAttached ? TimeSpan.FromSeconds(180) : TimeSpan.FromSeconds(40);

        /// <summary>
        /// Initializes a new instance of the <see cref="PeripheralSettings"/> class.
        /// </summary>
        public PeripheralSettings()
        {
            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PeripheralSettings"/> class.
        /// </summary>
        /// <param name="packetQueueCheckFrequency">The packet queue check frequency.</param>
        /// <param name="packetQueueTimeOut">The packet queue time out.</param>
        public PeripheralSettings(TimeSpan packetQueueCheckFrequency, TimeSpan packetQueueTimeOut, bool serializerFormatIndented)
        {
            // Getter-only auto-properties can be assigned here, and this overrides the initializer
            // defaults.
            SerializerFormatIndented = serializerFormatIndented;
            PacketQueueCheckFrequency = packetQueueCheckFrequency;
            PacketQueueTimeOut = packetQueueTimeOut;
        }

        /// <summary>
        /// Written to the debug log when the peripheral is created, so every setting is listed in
        /// one line.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(PacketQueueCheckFrequency)}: {PacketQueueCheckFrequency}, {nameof(PacketQueueTimeOut)}: {PacketQueueTimeOut}, {nameof(SerializerFormatIndented)}: {SerializerFormatIndented}";
        }
    }
}
