using System.Configuration;
using System.IO.Ports;

namespace SMLoggerFree.Properties
{
    /// <summary>
    /// Application settings of the serial line: 8 data bits, no parity, one stop bit.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("8")]
        public int PortDataBits => (int)this["PortDataBits"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("None")]
        public Parity PortParity => (Parity)this["PortParity"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("One")]
        public StopBits PortStopBits => (StopBits)this["PortStopBits"];
    }
}
