using SMLoggerFree.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SMLoggerFree
{
    /// <summary>
    /// Edits copies of a device's parameters. OK puts the edited list in parameters and returns
    /// true; Cancel leaves the device's own list untouched.
    /// </summary>
    public partial class DeviceParametersWindow : Window
    {
        public List<ModBusParameter> parameters;
        private readonly ObservableCollection<ModBusParameter> editedParameters;

        public DeviceParametersWindow(List<ModBusParameter> parameters, string deviceName)
        {
            InitializeComponent();
            Title = "Параметры устройства: " + deviceName;
            this.parameters = parameters;
            editedParameters = new ObservableCollection<ModBusParameter>(parameters.Select(p => (ModBusParameter)p.Clone()));
            colValueType.ItemsSource = Enum.GetValues(typeof(ModBusParameterValueType));
            dgParameters.ItemsSource = editedParameters;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            dgParameters.CommitEdit(DataGridEditingUnit.Row, true);
            parameters = editedParameters.ToList();
            DialogResult = true;
        }
    }
}
