using CyveZo.XPlatform.RemoteCommunication.Peripheral.Internal;

namespace CyveZo.XPlatform.RemoteCommunication.Peripheral
{
    /// <summary>
    /// Settings that keep every default of PeripheralSettings; used when no settings are passed to
    /// the peripheral.
    /// </summary>
    public class DefaultPeripheralSettings : PeripheralSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultPeripheralSettings"/> class.
        /// </summary>
        public DefaultPeripheralSettings() 
        {
        }
    }
}
