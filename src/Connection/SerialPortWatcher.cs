using SMLoggerFree.Connection;
using SMLoggerFree.ViewModels;
using System;
using System.Linq;
using System.Windows.Threading;

namespace EPROQCv2.Connection
{
    /// <summary>
    /// Watches the serial ports and asks the view model to refresh the devices' port lists when
    /// the set of ports changes. A running DispatcherTimer is held by its dispatcher, so the
    /// watcher stays alive though its creator keeps it only in a local variable.
    /// </summary>
    public class SerialPortWatcher
    {
        private readonly SMLoggerViewModel viewModel;
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private string[] ports;

        public SerialPortWatcher(SMLoggerViewModel viewModel)
        {
            this.viewModel = viewModel;
            ports = ComPortCommunication.getPorts();
            timer.Tick += CheckPorts;
            timer.Start();
        }

        private void CheckPorts(object sender, EventArgs e)
        {
            string[] current = ComPortCommunication.getPorts();
            if (current.OrderBy(p => p).SequenceEqual(ports.OrderBy(p => p)))
                return;
            ports = current;
            viewModel.SetComPort();
        }
    }
}
