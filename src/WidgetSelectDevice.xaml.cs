using SMLoggerFree.Data;
using System.Windows.Controls;

namespace SMLoggerFree
{
    /// <summary>
    /// Dashboard entry of one device: its name and a check box for IsDeviceEnabled, which
    /// BasicWidget reads to grey out the device's tiles.
    /// </summary>
    public partial class WidgetSelectDevice : UserControl
    {
        public WidgetSelectDevice(ModBusDevice modBusDevice)
        {
            InitializeComponent();
            DataContext = modBusDevice;
        }
    }
}
