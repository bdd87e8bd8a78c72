/*
 * Displays one Modbus parameter of a device as a WPF tile and updates its text and background
 * colour as values and connection state change. The first constructor builds a compact tile with
 * parameter name, rounded value and unit, and calls showContent once at start. The second builds a
 * wide header showing only device name and date. Both subscribe to the parameter's PropertyChanged
 * and the device's ConnectionStatusChanged. Value events go through onValueChanged to showContent.
 * Connection events are marshalled to the UI thread and paint the background orange or white.
 */
using SMLoggerFree.Data;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace SMLoggerFree
{
    public partial class BasicWidget : UserControl, INotifyPropertyChanged
    {
        DispatcherTimer dispatcherTimer = new DispatcherTimer();
        int updateInterval = 1000;
        DateTime lastUpdateDateTime;
        ModBusDevice modBusDevice;
        /// <summary>
        /// Starting with an empty delegate means PropertyChanged can be invoked without a null
        /// check even when nothing has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        // Is Device Enabled:
        private bool isDeviceEnabled = true;
        /// <summary>
        /// The setter has no equality check, so every assignment raises a change notification, even
        /// when the value is the same. It is re-read from the device in the constructors, in both
        /// event handlers and in showContent.
        /// </summary>
        public bool IsDeviceEnabled
        {
            get { return isDeviceEnabled; }
            set
            {
                isDeviceEnabled = value;
                OnPropertyChanged("IsDeviceEnabled");
            }
        }

        /// <summary>
        /// The compact tile hides the device name and date and uses a fixed 70 px height. The
        /// tooltip is set only when the description is non-empty. showContent runs before the
        /// handlers are attached, so the initial value is shown without waiting for an event.
        /// </summary>
        public BasicWidget(ModBusDevice modBusDevice, ModBusParameter modBusParameter, int updateInterval = 1000)
        {
            InitializeComponent();
            IsDeviceEnabled = modBusDevice.IsDeviceEnabled;
            this.lblDeviceName.Visibility = Visibility.Collapsed;
            this.lblParameterDate.Visibility = Visibility.Collapsed;
            this.Height = 70;
            this.dpComponent.Height = 70;

            this.modBusDevice = modBusDevice;
            this.updateInterval = updateInterval;
            lblDeviceName.Content = this.modBusDevice.name;
            lblParameterName.Content = modBusParameter.name;
            lastUpdateDateTime = DateTime.Now;
            if (modBusParameter.description != "")
            {
                dpComponent.ToolTip = modBusParameter.description;
            }
            this.showContent(modBusParameter, modBusDevice);

            // Removing the handler before adding it keeps this instance from being attached twice
            // to the same event.
            modBusParameter.PropertyChanged -= onValueChanged;
            modBusParameter.PropertyChanged += onValueChanged;

            this.modBusDevice.ConnectionStatusChanged -= onDeviceConnectionStatusChanged;
            this.modBusDevice.ConnectionStatusChanged += onDeviceConnectionStatusChanged;
        }

        /// <summary>
        /// The modded argument is never read; passing it only selects this wide 2600 px header
        /// layout. showContent is not called here, so the date label stays empty until the first
        /// value change.
        /// </summary>
        public BasicWidget(ModBusDevice modBusDevice, ModBusParameter modBusParameter, string modded, int updateInterval = 1000)
        {
            InitializeComponent();
            IsDeviceEnabled = modBusDevice.IsDeviceEnabled;
            this.modBusDevice = modBusDevice;
            this.Width = 2600;
            this.Height = 60;
            this.lblDeviceName.HorizontalAlignment = HorizontalAlignment.Left;
            this.lblDeviceName.VerticalAlignment = VerticalAlignment.Top;
            this.lblParameterDate.HorizontalAlignment = HorizontalAlignment.Left;
            this.lblParameterDate.VerticalAlignment = VerticalAlignment.Top;
            this.lblDeviceName.FontSize = 24;

            // Transparent Border
            this.borderBlack.BorderBrush = new SolidColorBrush(Colors.Transparent);
            this.lblDeviceName.Foreground = new SolidColorBrush(Colors.Red);
            this.dpComponent.Width = 2600;

            lblDeviceName.Content = this.modBusDevice.name;
            this.lblDeviceName.FontWeight = FontWeights.Bold;
            this.lblParameterDate.FontSize = 12;
            this.lblParameterDate.FontWeight = FontWeights.Bold;

            lblParameterName.Visibility = Visibility.Collapsed;
            lblParameterValue.Visibility = Visibility.Collapsed;
            
            lastUpdateDateTime = DateTime.Now;
            
            modBusParameter.PropertyChanged -= onValueChanged;
            modBusParameter.PropertyChanged += onValueChanged;

            modBusDevice.ConnectionStatusChanged -= onDeviceConnectionStatusChanged;
            modBusDevice.ConnectionStatusChanged += onDeviceConnectionStatusChanged;

        }

        /// <summary>
        /// Invoke runs the update synchronously on the UI thread. The brush checks avoid
        /// reassigning a background that is already set.
        /// </summary>
        private void onDeviceConnectionStatusChanged(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // fetch the Enable:
                IsDeviceEnabled = modBusDevice.IsDeviceEnabled;
                if (!modBusDevice.isConnected)
                {
                    if (dpComponent.Background != Brushes.Orange)
                    {
                        dpComponent.Background = Brushes.Orange;
                    }
                }
                else
                {
                    if (dpComponent.Background != Brushes.White)
                    {
                        dpComponent.Background = Brushes.White;
                    }

                }
            });
        }

        /// <summary>
        /// A null sender leaves parameter null and keeps the previous lastUpdateDateTime.
        /// </summary>
        private void onValueChanged(object sender, EventArgs e)
        {
            ModBusParameter parameter = null;
            IsDeviceEnabled = modBusDevice.IsDeviceEnabled;
            if ((ModBusParameter)sender != null)
            {
                parameter = (ModBusParameter)sender;
                lastUpdateDateTime = parameter.valueDateTime;
            }

            showContent(parameter, modBusDevice);
        }

        /// <summary>
        /// An empty stringValue is displayed as 0. With hasMinMax, maxValue 50, minValue 10 and
        /// value "55", the check 50 &lt; 55 makes outOfLimits true. The tile then turns yellow and
        /// the value font grows to 26. With round 2 and unit "V", the value "3.14159" shows as
        /// "3.14 V".
        /// </summary>
        private async void showContent(ModBusParameter parameter, ModBusDevice device)
        {
            string val = "";
            if (parameter != null)
            {
                val = parameter.stringValue;

                if (val == "")
                {
                    val = "0";
                }
            }
            IsDeviceEnabled = modBusDevice.IsDeviceEnabled;
            if (device.name != lblDeviceName.Content.ToString()) lblDeviceName.Content = device.name;
            bool outOfLimits = false;
            if (parameter != null)
            {
                if (parameter.hasMinMax && parameter.stringValue != "")
                {
                    outOfLimits = (parameter.maxValue < Convert.ToDouble(parameter.stringValue)) || (Convert.ToDouble(parameter.minValue) > Convert.ToDouble(parameter.stringValue));

                    if (outOfLimits)
                    {
                        dpComponent.Background = Brushes.Yellow;
                        this.lblParameterValue.FontSize = 26;
                    }
                }

                lblParameterValue.Content = Math.Round(Double.Parse(val), parameter.round).ToString() + " " + parameter.unit;
                lblParameterDate.Content = lastUpdateDateTime.ToString("MM.dd.yyyy HH:mm:ss.fff");
            }

            // Delay WidgetColor:
            // if widget not white and not out of limits, or value hidden -> back to white after the delay time:
            if ((dpComponent.Background != Brushes.White && !outOfLimits) || lblParameterValue.Visibility == Visibility.Collapsed)
            {
                // The delay is in seconds; a delayTime of 5 waits 5000 ms. During that wait a
                // non-white background stays visible, including orange from a disconnect.
                // Afterwards it is forced back to white and the font size returns to its default.
                // In the header layout the value label is collapsed, so this wait runs on every
                // update.
                await Task.Delay(Convert.ToInt32(parameter.delayTime) * 1000);
                dpComponent.Background = Brushes.White;
                lblParameterValue.ClearValue(FontSizeProperty);
            }
        }




        /// <summary>
        /// When no name is passed, CallerMemberName supplies the name of the calling member.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The notification is raised only when object.Equals reports a difference. The plain event
        /// fires first, then the overload that receives the old and new values.
        /// </summary>
        protected void Set<T>(ref T propertyFiled, T newValue,
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (!Equals(propertyFiled, newValue))
            {
                T oldValue = propertyFiled;
                propertyFiled = newValue;
                OnPropertyChanged(propertyName);
                OnPropertyChanged(propertyName, oldValue, newValue);
            }
        }

        /// <summary>
        /// This is an empty hook; a derived class can override it to react to old and new values
        /// from Set.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName, object oldValue, object newValue) { }

        /// <summary>
        /// This raises the same event as OnPropertyChanged, but the caller must always supply the
        /// name.
        /// </summary>
        protected void OnPropertyChanged2(string name)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(name));
        }



    }
}
