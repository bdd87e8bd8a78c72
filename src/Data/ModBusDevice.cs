/*
 * Keeps one Modbus device's settings and runs its polling, logging and event-log transfers.
 * Connect has the shared ModBusDevicesCollection open a COM, TCP or GSM link and checks it with a
 * probe read. It then groups the parameters' register addresses into runs with PrepareReadSeq and
 * starts dispatcherTimer. Each tick reads every run through read, spreads the values over the
 * parameters, appends a CSV row and, when enabled, sends the values to a GraphQL server. Read
 * errors go to reconnect, which drives reconnectTimer to call Connect again until the failure
 * count passes maxReadErrors, while event-log and limit-register work is requested through flags
 * the tick consumes, with a static lock taking reads and request handling one at a time across
 * devices.
 */
using EasyModbus;
using SMLoggerFree.Connection;
using SMLoggerFree.Converters;
using SMLoggerFree.Data.ReportModels;
using SMLoggerFree.GraphQL;
using SMLoggerFree.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace SMLoggerFree.Data
{
    /// <summary>
    /// This class is both the saved settings record and the live poller for one device. Properties
    /// built on Set or OnPropertyChanged use BaseViewModel's notification. LastErrorText,
    /// isConnected, TimeDelay and connectionStatus go through NotifyPropertyChanged and the events
    /// declared here, so a listener has to subscribe to the route a property actually uses.
    /// </summary>
    [Serializable]
    public class ModBusDevice: BaseViewModel,INotifyPropertyChanged
    {
        /// <summary>
        /// Collection whose connections dictionary the COM read, write and report paths index by
        /// comPortName. Connect assigns it only when given a non-null argument, and
        /// reconnectTimer_Tick hands it back to Connect, so a first Connect must set it before
        /// reconnection can work.
        /// </summary>
        [XmlIgnore]
        public ModBusDevicesCollection instance;

        /// <summary>
        /// Filled from the collection's getInstance whenever an object is constructed, including
        /// during XML loading. Connect works with its argument and with instance, not with this
        /// property.
        /// </summary>
        [XmlIgnore]
        private ModBusDevicesCollection _deviceModBusCollection = ModBusDevicesCollection.getInstance();
        [XmlIgnore]
        public ModBusDevicesCollection DeviceModBusCollection
        {
            get { return _deviceModBusCollection; }
            set { Set(ref _deviceModBusCollection, value); }
        }

        /// <summary>
        /// It is public, so an XmlSerializer writes it besides logFileName. Assigning it directly
        /// skips the notification and the CsvExist reset that the logFileName setter performs.
        /// </summary>
        public string _logFileName { get; set; } = "Log1";
        [XmlIgnore]
        private string _name;
        public string name
        {
            get { return _name; }
            set {Set(ref _name, value); }

        }

        [XmlIgnore]
        private string selectedConnectionType;
        /// <summary>
        /// The three Required flags are recomputed from this string whenever they are read, so they
        /// are announced here for bound views to read again. Any value other than "COM", "TCP" or
        /// "GSM", null included, leaves all three false.
        /// </summary>
        public string SelectedConnectionType
        {
            get { 
                return selectedConnectionType; 
            }
            set 
            {
                selectedConnectionType = value;
                OnPropertyChanged("SelectedConnectionType");
                OnPropertyChanged2("ComConnectionRequired");
                OnPropertyChanged2("EthConnectionRequired");
                OnPropertyChanged2("GsmConnectionRequired");
            }
        }

        [XmlIgnore]
        private string _comPortName;
        public string comPortName
        {
            get
            {
                return _comPortName;
            }
            set
            {
                _comPortName = value;
                OnPropertyChanged("comPortName");                
            }
        }

        private int selectedPortIndex = 0;
        public int SelectedPortIndex
        {
            get
            {
                return selectedPortIndex;
            }
            set
            {
                selectedPortIndex = value;
                OnPropertyChanged("SelectedPortIndex");
            }
        }

        private int selectedDeviceTypeIndex = 0;

        public int SelectedDeviceTypeIndex
        {
            get
            {
                return selectedDeviceTypeIndex;
            }
            set
            {
                selectedDeviceTypeIndex = value;
                OnPropertyChanged("SelectedDeviceTypeIndex");
            }
        }

        [XmlIgnore]
        private string _deviceType;
        public string deviceType
        {
            get
            {
                return _deviceType;
            }
            set
            {
                _deviceType = value;
                OnPropertyChanged("deviceType");
                // Setting the type reloads the parameter set for that type. A saved file holds the
                // type before the parameters, so while it loads the list is still empty and stays
                // empty; the saved parameters are read after it.
                ChangeBaseDeviceSettings();
            }
        }

        /// <summary>
        /// Each parameter covers getReadQuantity registers from its startAddress. PrepareReadSeq
        /// turns these ranges into read runs when Connect succeeds, and readAllParameters writes
        /// polled values back into the entries. WriteToCSV orders columns by name, not by position
        /// in this list. Replacing the list after Connect leaves the old runs in use until the next
        /// Connect.
        /// </summary>
        public List<ModBusParameter> parameters { get; set; } = new List<ModBusParameter>();

        [XmlIgnore]
        private string _deviceIp;
        /// <summary>
        /// Host for the TCP transport and the key that read and WriteSingleReg6 check; an empty
        /// string makes both skip their TCP branch.
        /// </summary>
        public string deviceIp
        {
            get
            {
                return _deviceIp;
            }
            set
            {
                _deviceIp = value;
                OnPropertyChanged("deviceIp");
            }
        }

        [XmlIgnore]
        private int _devicePort;
        /// <summary>
        /// TCP port used by the collection's Connect, by every TCP read and write reconnect, and by
        /// the report path's own TcpClient.
        /// </summary>
        public int devicePort
        {
            get
            {
                return _devicePort;
            }
            set
            {
                _devicePort = value;
                OnPropertyChanged("devicePort");
            }
        }

        [XmlIgnore]
        private int _devicePortGsm;
        /// <summary>
        /// Port passed to the collection's Connect for the GSM transport. Its text form is the GSM
        /// connection key in read, and an int's text is never empty, so the emptiness check there
        /// always passes.
        /// </summary>
        public int devicePortGsm
        {
            get
            {
                return _devicePortGsm;
            }
            set
            {
                _devicePortGsm = value;
                OnPropertyChanged("devicePortGsm");
            }
        }

        [XmlIgnore]
        private int _boudRate = 9600;
        /// <summary>
        /// Defaults to 9600, one of availablePortSpeeds. It goes to the collection's Connect and to
        /// SetUpSerialPort for the report's own serial link.
        /// </summary>
        public int boudRate
        {
            get
            {
                return _boudRate;
            }
            set
            {
                _boudRate = value;
                OnPropertyChanged("boudRate");
            }
        }

        [XmlIgnore]
        private byte _slaveId = 0x01;
        /// <summary>
        /// Modbus unit number put into every request. The setter raises no change notification.
        /// Since a byte never exceeds 0xff, only the lower bound can act: 0 is stored as 1.
        /// </summary>
        public byte slaveId
        {
            get
            {
                return _slaveId;
            }
            set
            {
                if (value < 0x01) value = 0x01;
                if (value > 0xff) value = 0xff;
                _slaveId = value;
            }
        }

        [XmlIgnore]
        private int _updateInterval = 1500;
        /// <summary>
        /// Poll period in milliseconds, with 1500 as the floor, so 500 is stored as 1500. Connect
        /// copies it into dispatcherTimer.Interval, so a change made while connected takes effect
        /// at the next Connect.
        /// </summary>
        public int updateInterval
        {
            get
            {
                return _updateInterval;
            }
            set
            {
                if (value < 1500) value = 1500;
                _updateInterval = value;
            }
        }


        /// <summary>
        /// The remote-sending settings are marked XmlIgnore and are not saved with the device.
        /// Connect reads them to decide whether to build the GraphQL processor.
        /// </summary>
        [XmlIgnore]
        public bool SendToTemoteServer = false;
        [XmlIgnore]
        public string RemoteServerLogin = "";
        [XmlIgnore]
        public string RemoteServerPassword = "";

        [XmlIgnore]
        private int _reconnectInterval = 3000;
        /// <summary>
        /// Delay between reconnect attempts in milliseconds, with 3000 as the floor. It is copied
        /// into reconnectTimer.Interval only after a successful Connect.
        /// </summary>
        public int reconnectInterval
        {
            get
            {
                return _reconnectInterval;
            }
            set
            {
                if (value < 3000) value = 3000;
                _reconnectInterval = value;
            }
        }


        /// <summary>
        /// Clearing CsvExist lets WriteToCSV write a header line when the file it appends to does
        /// not yet exist.
        /// </summary>
        public void logFileNameChanged()
        {
            CsvExist = false;
        }


        /// <summary>
        /// Filename is rebuilt from this value only when CheckUpdateFileName or UpdateFileName
        /// runs, so a rename shows up at the next CSV write.
        /// </summary>
        public string logFileName
        {
            get
            {
                return _logFileName;
            }
            set
            {
                _logFileName = value;
                OnPropertyChanged("logFileName");
                logFileNameChanged();
            }
        }

        /// <summary>
        /// Carries status messages as well as errors, including the success texts set by Connect
        /// and disconnect. Its setter raises LastErrorChanged and not PropertyChanged.
        /// </summary>
        [XmlIgnore]
        private string _LastErrotText="";
        [XmlIgnore]
        public string LastErrorText
        {
            get { return _LastErrotText; }
            set { _LastErrotText = value; NotifyPropertyChanged("LastErrorText"); }
        }

        public event PropertyChangedEventHandler LastErrorChanged;
        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangedEventHandler ConnectionStatusChanged;
        /// <summary>
        /// Routes a change by name. LastErrorText raises only LastErrorChanged, and isConnected
        /// raises ConnectionStatusChanged and PropertyChanged. Any other name, including the
        /// default empty one, raises only PropertyChanged, and WPF bindings treat an empty name as
        /// every property having changed.
        /// </summary>
        void NotifyPropertyChanged(String propertyName = "")
        {
            switch (propertyName)
            {
                case "LastErrorText":
                    LastErrorChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                    break;
                case "isConnected":
                    ConnectionStatusChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                    break;
                default:
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                    break;
            }
        }

        [NonSerialized]
        private bool _isConnected = false;
        [XmlIgnore]
        public bool isConnected
        {
            get
            {
                return _isConnected;
            }
            set
            {
                _isConnected = value;
                NotifyPropertyChanged("isConnected");
            }
        }

        [NonSerialized]
        private int _timeDelay = 0;
        [XmlIgnore]
        public int TimeDelay
        {
            get
            {
                return _timeDelay;
            }
            set
            {
                _timeDelay = value;
                NotifyPropertyChanged();
            }
        }

        [NonSerialized]
        private ModBusDeviceConnectionStatuses _connectionStatus;
        [XmlIgnore]
        public ModBusDeviceConnectionStatuses connectionStatus
        {
            get
            {
                return _connectionStatus;
            }
            set
            {
                _connectionStatus = value;
                // The empty name refreshes every binding, which is how connectionStatusText, a
                // computed property with no notification of its own, gets updated.
                NotifyPropertyChanged();
            }
        }

        [XmlIgnore]
        public string connectionStatusText
        {
            get
            {
                switch (connectionStatus)
                {
                    case ModBusDeviceConnectionStatuses.Connected:
                        return "Подключено";
                    case ModBusDeviceConnectionStatuses.Disconnected:
                        return "Отключено";
                    case ModBusDeviceConnectionStatuses.AwaitReconnect:
                        return "Восстановление";
                    default:
                        return "Ошибка";
                }
            }
        }

        [XmlIgnore]
        public static List<string> connectionTypeList
        {
            get
            {
                return new string[] {
                    "COM", "TCP", "GSM"
                }.ToList();
            }
        }

        [XmlIgnore]
        private bool comConnectionRequired = false;
        [XmlIgnore]
        public bool ComConnectionRequired
        {
            get
            {
                if (SelectedConnectionType == "COM") comConnectionRequired = true;
                else comConnectionRequired = false;
                return comConnectionRequired;
            }
            set
            {
                comConnectionRequired = value;
                OnPropertyChanged("ComConnectionRequired");
            }
        }

        [XmlIgnore]
        private bool ethConnectionRequired = false;
        [XmlIgnore]
        public bool EthConnectionRequired
        {
            get
            {
                if (SelectedConnectionType == "TCP") ethConnectionRequired = true;
                else ethConnectionRequired = false;
                return ethConnectionRequired;
            }
            set
            {
                ethConnectionRequired = value;
                OnPropertyChanged("EthConnectionRequired");
            }
        }

        [XmlIgnore]
        private bool gsmConnectionRequired = false;
        [XmlIgnore]
        public bool GsmConnectionRequired
        {
            get
            {
                if (SelectedConnectionType == "GSM") gsmConnectionRequired = true;
                else gsmConnectionRequired = false;
                return gsmConnectionRequired;
            }
            set
            {
                ethConnectionRequired = value;
                OnPropertyChanged("GsmConnectionRequired");
            }
        }

        [XmlIgnore]
        private ObservableCollection<string> _activeComPorts = new ObservableCollection<string>(ComPortCommunication.getPorts());
        [XmlIgnore]
        public ObservableCollection<string> activeComPorts
        {
            get
            {
                return _activeComPorts;
            }
            set
            {
                _activeComPorts = value;
                OnPropertyChanged("activeComPorts");
            }
        }

        [XmlIgnore]
        private ObservableCollection<string> _deviceTypes = new ObservableCollection<string>()
        {
            "SM-H","SM-E","SM-G33H","SM-B"
        };
        [XmlIgnore]
        public ObservableCollection<string> deviceTypes
        {
            get
            {
                return _deviceTypes;
            }
            set
            {
                _deviceTypes = value;
                OnPropertyChanged("deviceTypes");
            }
        }

        [XmlIgnore]
        public List<int> availablePortSpeeds
        {
            get
            {
                var list = new List<int>();
                list.Add(300);
                list.Add(600);
                list.Add(2400);
                list.Add(4800);
                list.Add(9600);
                list.Add(19200);
                return list;
            }
        }

        private bool isReadReportActive = false;
        private bool isReadWriteActive = false;
        /// <summary>
        /// Set by read when the exception message equals the library's no-response text.
        /// reconnectTimer_Tick then detaches the polling handler before reconnecting, and a
        /// successful reconnect clears the flag.
        /// </summary>
        private bool NoResponseStatus = false;
        /// <summary>
        /// Replaced by the config handed to Connect. The shared config also carries the
        /// IsRead...Active flags that keep report, limit and polling work from overlapping.
        /// </summary>
        private CommonConfig configForReport = new CommonConfig();
        private bool isDeviceEnabled = true;
        /// <summary>
        /// True once the current CSV file is known to exist or to have a header. WriteToCSV writes
        /// a header only when the file is missing and this flag is false.
        /// </summary>
        private bool CsvExist = false;
        private string filename = "";
        /// <summary>
        /// Request flags set from outside and consumed by dispatcherTimer_Tick. Each one is cleared
        /// after its work runs, or when this device is not the one selected for reports.
        /// </summary>
        private bool readLimitsForReport = false;
        private bool isReportNeeded = false;
        private bool writeLimitsForReport = false;

        /// <summary>
        /// Runs the report transfer at most once at a time per config, because a call made while
        /// config.IsReadReportActive is set returns at once. Any exception ends in LastErrorText.
        /// The finally clears IsReportNeeded, so later ticks do not retry a failed request.
        /// </summary>
        public void ReadReport(ModBusDevice device, CommonConfig config)
        {
            if (config.IsReadReportActive)
                return;
            config.IsReadReportActive = true;
            try
            {
                ReadReportEventManually(config);
            }
            catch (System.Exception e)
            {
                LastErrorText = e.Message;
            }
            finally {
                IsReportNeeded = false;
                config.IsReadReportActive = false;
            }
        }

        public bool ReadLimitsForReport { get { return readLimitsForReport; } set { readLimitsForReport = value; OnPropertyChanged("ReadLimitsForReport"); } }
        public bool IsReportNeeded { get { return isReportNeeded; } set { isReportNeeded = value;OnPropertyChanged("IsReportNeeded"); } }
        public bool WriteLimitsForReport { get { return writeLimitsForReport; } set { writeLimitsForReport = value; OnPropertyChanged("WriteLimitsForReport"); } }

        /// <summary>
        /// Limit values live in the config as strings and on the device as integers scaled by ten.
        /// All twelve strings are parsed first, using the current culture's decimal separator, even
        /// for a read-only request. One empty or non-numeric field therefore aborts before any I/O
        /// and clears both request flags. Example: "12.5" parses to 12.5, and times 10 gives 125.
        /// </summary>
        public void ReadWriteLimitValues(ModBusDevice device, CommonConfig config)
        {
            if (config.IsReadWriteActive)
                return;
            config.IsReadWriteActive = true;
            var list = new List<String>();
            var toWrite = new List<Int32>();
            try
            {
                toWrite = new List<int>
                {
                    Convert.ToInt32(Convert.ToDouble(config.UpperIAValue) * 10),
                    Convert.ToInt32(Convert.ToDouble(config.LowerIAValue) * 10),
                    Convert.ToInt32(Convert.ToDouble(config.UpperUVValue) * 10),
                    Convert.ToInt32(Convert.ToDouble(config.LowerUVValue) * 10),
                    Convert.ToInt32(Convert.ToDouble(config.UpperPVValue) * 10),
                    Convert.ToInt32(Convert.ToDouble(config.LowerPVValue) * 10),
                    Convert.ToInt32(Convert.ToDouble(config.UpperIAValueHyperstasis) * 10),
                    Convert.ToInt32(Convert.ToDouble(config.LowerIAValueHyperstasis) * 10),
                    Convert.ToInt32(Convert.ToDouble(config.UpperUVValueHyperstasis) * 10),
                    Convert.ToInt32(Convert.ToDouble(config.LowerUVValueHyperstasis) * 10),
                    Convert.ToInt32(Convert.ToDouble(config.UpperPVValueHyperstasis) * 10),
                    Convert.ToInt32(Convert.ToDouble(config.LowerPVValueHyperstasis) * 10),
                };
            }
            catch
            {
                LastErrorText = "Не заполнены все поля читаемы/записываемых данных. Заполните поля и повторите попытку.";
                ReadLimitsForReport = false;
                WriteLimitsForReport = false;
                config.IsReadWriteActive = false;
                return;
            }

            try
            {
                if (ReadLimitsForReport)
                {
                    
                    // Each limit register is read on its own, in limitsAddresses order. A failed
                    // read yields a zero-filled array, so that entry becomes "0"; any other value
                    // is divided by ten, so 125 becomes "12.5". The assignments below need at
                    // least twelve addresses; fewer makes the indexing throw, which ends in
                    // LastErrorText.
                    foreach (int item in config.limitsAddresses)
                    {
                        string limitValue =  ValuesConverter.fromIntArrayToInt(device.read(item, 1, device.GsmConnectionRequired, device.EthConnectionRequired, device.ComConnectionRequired).Item1, 0).ToString();
                        if(!(Convert.ToDouble(limitValue) == 0))
                        {
                            limitValue = (Convert.ToDouble(limitValue)/10).ToString();
                        }
                        list.Add(limitValue);

                    }

                    config.UpperIAValue = list[0];
                    config.LowerIAValue = list[1];
                    config.UpperUVValue = list[2];
                    config.LowerUVValue = list[3];
                    config.UpperPVValue = list[4];
                    config.LowerPVValue = list[5];
                    config.UpperIAValueHyperstasis = list[6];
                    config.LowerIAValueHyperstasis = list[7];
                    config.UpperUVValueHyperstasis = list[8];
                    config.LowerUVValueHyperstasis = list[9];
                    config.UpperPVValueHyperstasis = list[10];
                    config.LowerPVValueHyperstasis = list[11];
                }

                if (WriteLimitsForReport)
                {
                    // Writes the twelve prepared values to the first twelve addresses, in the same
                    // order used for reading. The TCP and COM flags passed are this object's own,
                    // and WriteSingleReg6 adds GSM from its own flag.
                    for (int i = 0; i < 12; i++)
                    {
                        device.WriteSingleReg6(config.limitsAddresses[i], toWrite[i], EthConnectionRequired, ComConnectionRequired);
                    }
                }
            }
            catch (System.Exception e)
            {
                LastErrorText = e.Message;
            }
            finally
            {
                // Clearing the flags in finally makes every request one-shot, whether it succeeded
                // or threw.
                ReadLimitsForReport = false;
                WriteLimitsForReport = false;
                config.IsReadWriteActive = false;
            }
            
        }

        [XmlIgnore]
        public string Filename
        {
            get
            {
                return filename;
            }
            set
            {
                Set(ref filename, value);
            }
        }

        public void UpdateFileName()
        {
            // The name is logFileName, an underscore, today's date as yyyyMMdd, and ".csv". With
            // the default "Log1" that gives "Log1_", eight digits and ".csv".
            Filename = logFileName + "_" + DateTime.Now.Date.ToString("yyyyMMdd") + ".csv";
        }

        /// <summary>
        /// Compares Filename with today's name. On a match it sets CsvExist if the file is on disk
        /// and returns true. Otherwise it switches Filename to today's name, clears CsvExist only
        /// when that file is missing, and returns false. WriteToCSV calls it before every row, so a
        /// new day or a renamed log starts a new file with its own header.
        /// </summary>
        public bool CheckUpdateFileName(string path)
        {
            var todaysFileName = logFileName + "_" + DateTime.Now.Date.ToString("yyyyMMdd") + ".csv";
            if (Filename == todaysFileName)
            {
                if (File.Exists(path + "\\" + Filename))
                {
                    CsvExist = true;
                }
                return true;
            }
            else
            {
                Filename = todaysFileName;
                if (!File.Exists(path + "\\" + Filename))
                {
                    CsvExist = false;
                }
                return false;
            }
        }

        private void WriteToCSV()
        {
            // Runs on a new thread from each poll tick and writes nothing unless the device is
            // connected and Filename is non-empty. UpdateFileName in Connect gives Filename its
            // first value.
            if (isConnected) {
                try
                {
                    if (Filename != "")
                    {
                        // Columns follow parameter names in sorted order, and only parameters with
                        // writeToFile appear. Header and rows line up as long as that set of
                        // parameters stays the same.
                        var list = parameters.OrderBy(item => item.name).ToList();
                        string path = Directory.GetCurrentDirectory();
                        // Files go to the process's current directory, and fields are separated by
                        // ';'.
                        CheckUpdateFileName(path);
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        // A header is written only when the file is absent and CsvExist is false.
                        // CsvExist is set at once, so later rows in this file get no second
                        // header.
                        if (!File.Exists(path + "\\" + Filename) && !CsvExist)
                        {
                            CsvExist = true;
                            List<string> firstLine = new List<string>();
                            firstLine.Add("date/time");
                            foreach (var item in list)
                            {
                                if (item.writeToFile) {
                                    firstLine.Add(item.name);
                                }
                            }
                            sb.AppendLine(string.Join(";", firstLine));
                        }

                        List<string> row = new List<string>();
                        // The row time carries milliseconds, and each value is the parameter's
                        // stringValue at the moment this thread runs.
                        row.Add(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff"));
                        foreach (var item in list)
                        {
                            if (item.writeToFile)
                            {
                                row.Add(item.stringValue);
                            }
                        }

                        sb.AppendLine(string.Join(";", row));
                        File.AppendAllText(path + "\\" + filename, sb.ToString(), Settings.Instance.getFileEncoding());
                    }
                }
                catch (System.Exception e)
                {
                    // An I/O failure, such as a file held open by another program, is reported and
                    // the row is dropped; the next tick tries again.
                    LastErrorText = "Не удалось записать данные в файл: " + filename + ". Возможно файл занят другим процессом!";
                }
            }
        }

        /// <summary>
        /// Listener for the GSM transport, filled in by the collection's Connect. disconnect stops
        /// it, and so do GSM read failures.
        /// </summary>
        [XmlIgnore]
        private TcpListener server; // Reciving ip:port

        /// <summary>
        /// Set for the whole of dispatcherTimer_Tick, which awaits work on the thread pool. Ticks
        /// that arrive meanwhile return at once instead of piling up.
        /// </summary>
        private bool isBusy = false;
        private void SendToServer()
        {
            // gqlProcessor exists only when Connect built it, and the tick calls this only while
            // IsConnectedRemoteServer is true.
            gqlProcessor.SendModBusDeviceValues(this);
        }


        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to rebuild devices from the saved
        /// file.
        /// </summary>
        public ModBusDevice()
        {

        }


        [XmlIgnore]
        public CommonConfig ConfigForReport { get => configForReport; set => Set(ref configForReport, value); }
        [XmlIgnore]
        public bool IsDeviceEnabled { get => isDeviceEnabled; set => Set(ref isDeviceEnabled, value); }

        /// <summary>
        /// Reads a parameter list from the application base directory plus name, so names start
        /// with a backslash. The result replaces parameters only when the current list already has
        /// entries; with an empty list the file is read and then discarded. A missing or malformed
        /// file throws to the caller.
        /// </summary>
        public void SetConfigFile(string name)
        {
            XmlSerializer formatter = new XmlSerializer(typeof(List<ModBusParameter>));
            List<ModBusParameter> res;
            using (FileStream fs = new FileStream(AppDomain.CurrentDomain.BaseDirectory + name, FileMode.Open))
            {
                res = (List<ModBusParameter>)formatter.Deserialize(fs);
            }
            if (parameters.Count != 0)
            {
                parameters = new List<ModBusParameter>();
                parameters = res;
            }
        }

        /// <summary>
        /// Chooses the parameter file for deviceType. Any other value, including "SM-H" and null,
        /// loads the basic file. Every exception is swallowed, which leaves parameters as they
        /// were.
        /// </summary>
        public void ChangeBaseDeviceSettings()
        {
            try
            {
                switch (deviceType)
                {
                    case "SM-E":
                        SetConfigFile(@"\SM-E_Settings.xml");
                        break;
                    case "SM-B":
                        SetConfigFile(@"\SM-B.xml");
                        break;
                    case "SM-G33H":
                        SetConfigFile(@"\SM_G33H_config.xml");
                        break;
                    default:
                        SetConfigFile(@"\basic_config.xml");
                        break;
                }
            }
            catch (Exception e)
            {

            }
        }

        [XmlIgnore]
        private bool isReadAllParametersActive = false;
        /// <summary>
        /// Polls each run built by PrepareReadSeq with one read per run. Each parameter whose
        /// startAddress lies in the run then gets its slice of the result. This runs inside the
        /// tick's Task.Run under the obj lock, and values are set through the UI dispatcher so
        /// bound parameters change on the UI thread. ConfigForReport.IsReadAllParametersActive
        /// stays true for the whole pass.
        /// </summary>
        private void readAllParameters()
        {
            if (isConnected)
            {
                try
                {
                    ConfigForReport.IsReadAllParametersActive = true;
                    foreach (var secReadElement in secRead)
                    {                      
                        if (secReadElement.Count > 0)
                        {
                            int startRead = secReadElement[0];
                            int count = secReadElement.Count;
                            // When a read fails, read returns a zero-filled array of count
                            // entries, so these parameters are set to zeros. An empty array, which
                            // ConvertFromByteToInt gives for bad input, skips the run.
                            int[] result = read(secReadElement[0], secReadElement.Count, GsmConnectionRequired, EthConnectionRequired, ComConnectionRequired).Item1;
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (ComConnectionRequired)
                                {
                                    if (result.Length != 0)
                                    {
                                        foreach (var parameter in parameters)
                                        {
                                            // Example: for run 100 to 103 and a parameter at 102
                                            // with read quantity 2, subarrayStart is 2 and data
                                            // receives result[2] and result[3]. A slice that does
                                            // not fit in result makes Array.Copy throw; the
                                            // exception leaves Invoke and ends the whole pass in
                                            // the catch below.
                                            if (secReadElement.IndexOf(parameter.startAddress) == -1) continue;

                                            int length = parameter.getReadQuantity();
                                            int subarrayStart = parameter.startAddress - startRead;
                                            int[] data = new int[length];
                                            Array.Copy(result, subarrayStart, data, 0, length);
                                            parameter.setValue(data);
                                        }
                                    }
                                }

                                // The TCP and GSM branches slice the result the same way as the
                                // COM branch.
                                if (EthConnectionRequired)
                                {
                                    if (result.Length != 0)
                                    {
                                        foreach (var parameter in parameters)
                                        {
                                            if (secReadElement.IndexOf(parameter.startAddress) == -1) continue;

                                            int subarrayStart = parameter.startAddress - startRead;
                                            int[] data = new int[parameter.getReadQuantity()];

                                            Array.Copy(result, subarrayStart, data, 0, parameter.getReadQuantity());

                                            parameter.setValue(data);
                                        }
                                    }
                                }

                                if (GsmConnectionRequired)
                                {
                                    if (result.Length != 0)
                                    {
                                        foreach (var parameter in parameters)
                                        {
                                            if (secReadElement.IndexOf(parameter.startAddress) == -1) continue;

                                            int subarrayStart = parameter.startAddress - startRead;
                                            int[] data = new int[parameter.getReadQuantity()];

                                            Array.Copy(result, subarrayStart, data, 0, parameter.getReadQuantity());

                                            parameter.setValue(data);
                                        }
                                    }
                                }
                            });
                        }
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("ERROR READING: {0}", e.Message);
                }
                finally
                {
                    ConfigForReport.IsReadAllParametersActive = false;
                }
            }
        }

        private int[] DeleteEmptyArrayEntries(int[] data)
        {
            int[] result = new int[data.Length / 2];
            int j = 0;
            for (int i = data.Length; i >= 0; i--)
            {
                i = i--;
                result[j] = data[i];
                j++;
            }
            return result;
        }

        /// <summary>
        /// A public field, so it is saved with the device. It bounds how many attempts reconnect
        /// schedules before reconnectTimer_Tick gives up. reconnectFailures counts attempts since
        /// the last success or stop.
        /// </summary>
        public int maxReadErrors = 3;
        private int reconnectFailures = 0;
        [XmlIgnore]
        public DispatcherTimer dispatcherTimer = new DispatcherTimer();
        [XmlIgnore]
        public DispatcherTimer reconnectTimer = new DispatcherTimer();
        /// <summary>
        /// Set by Connect from the outcome of creating the GraphQL processor; the tick sends values
        /// only while it is true.
        /// </summary>
        [XmlIgnore]
        public bool IsConnectedRemoteServer;
        [XmlIgnore]
        private GraphQLWebProcessor gqlProcessor;
        [NonSerialized]
        private string gsmIp;
        /// <summary>
        /// Both TCP client objects come out of the collection's Connect. read and WriteSingleReg6
        /// reconnect ethClient before every request.
        /// </summary>
        [XmlIgnore]
        ModbusLibrary.ModbusRtuMasterOverTcp ethClient;
        [XmlIgnore]
        ModbusLibrary.ModbusRtuMasterOverTcp gsmClient;

        public async void ReadLimitRegs()
        {
            
        }

        /// <summary>
        /// Starting point for polling, and also what reconnectTimer_Tick calls for each reconnect
        /// attempt. It asks the collection to open the transport chosen by the flags, probes
        /// registers 6 and 7, builds the read runs and starts dispatcherTimer. A null
        /// collectionInstance throws inside the try and ends in the startup-error branch.
        /// </summary>
        public bool Connect(ModBusDevicesCollection collectionInstance, CommonConfig Config)
        {
            ConfigForReport = Config;
            if (collectionInstance != null)
            {
                instance = collectionInstance;
            }
            try
            {
                isConnected = collectionInstance.Connect(comPortName, deviceIp, devicePort, boudRate, devicePortGsm, out gsmIp, GsmConnectionRequired, EthConnectionRequired, ComConnectionRequired, out ethClient, out gsmClient, out receivedClient, out server);
                if (isConnected)
                {

                    // If this probe fails, read has already set the error text and, outside
                    // AwaitReconnect, scheduled a reconnect. Connect then returns false without
                    // starting polling.
                    var returnedData = read(6, 2, GsmConnectionRequired, EthConnectionRequired, ComConnectionRequired);
                    if (returnedData.Item1.Count() == 0 || (returnedData.Item1[0] == 0 && returnedData.Item1[1] == 0))
                    {
                    }
                    if (!returnedData.Item2)
                    {
                        return false;
                    }
                }
                else
                {
                    LastErrorText = "Ошибка подключения";
                    collectionInstance.Disconnect(comPortName);
                    connectionStatus = ModBusDeviceConnectionStatuses.Disconnected;
                    isConnected = false;
                }
                // Each handler is removed before it is added, so repeated Connect calls after
                // reconnects keep exactly one polling handler. The reconnect handler is only
                // detached here; reconnectTimer_Tick stops the timer itself.
                if (isConnected)
                {
                    PrepareReadSeq();
                    reconnectTimer.Interval = new TimeSpan(0, 0, 0, 0, reconnectInterval);
                    reconnectTimer.Tick -= reconnectTimer_Tick;
                    dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, updateInterval);
                    UpdateFileName();
                    dispatcherTimer.Tick -= dispatcherTimer_Tick;
                    dispatcherTimer.Tick += dispatcherTimer_Tick;
                    dispatcherTimer.Start();
                    LastErrorText = "Подключено. Сбор данных начат";
                    connectionStatus = ModBusDeviceConnectionStatuses.Connected;

                    // A failure to reach the remote server does not fail Connect. Logging
                    // continues locally, and IsConnectedRemoteServer stays false, which keeps the
                    // tick from sending.
                    if (SendToTemoteServer)
                    {
                        try
                        {
                            gqlProcessor = new GraphQLWebProcessor(RemoteServerLogin, RemoteServerPassword, Settings.Instance.GqlServerUrl);
                            gqlProcessor.SendModBusDevice(this); //Создание сущности
                            IsConnectedRemoteServer = true;
                        }
                        catch (System.Exception exc)
                        {
                            LastErrorText = "Ошибка при подключении к серверу. Сбор данных продолжится в офлайн режиме.";
                            IsConnectedRemoteServer = false;
                        }
                    }

                }
            }
            catch (System.Exception e)
            {
                // For GSM the listener is stopped and the stream dropped, so the next GSM read
                // takes a fresh stream from receivedClient.
                LastErrorText = "Ошибка чтения данных при запуске";
                if (GsmConnectionRequired)
                {
                    server?.Stop();
                    stream?.Close();
                    stream = null;
                }
                isConnected = false;
                connectionStatus = ModBusDeviceConnectionStatuses.Disconnected;
            }
            return isConnected;
        }

        /// <summary>
        /// Stops polling and closes any GSM stream and listener. Only with stopReconnection does it
        /// also halt the reconnect loop and reset the failure count, so a plain disconnect leaves a
        /// scheduled reconnect running. It returns false only when a step throws, after forcing the
        /// same stopped state.
        /// </summary>
        public bool disconnect(bool stopReconnection = false)
        {
            try
            {
                isConnected = false;
                connectionStatus = ModBusDeviceConnectionStatuses.Disconnected;
                dispatcherTimer.Tick -= dispatcherTimer_Tick;
                dispatcherTimer.Stop();
                if (stream!=null){
                    stream.Close();
                    stream = null;
                }
                if (server!=null) {
                    server.Stop();
                }
                if (stopReconnection)
                {
                    reconnectFailures = 0;
                    reconnectTimer.Tick -= reconnectTimer_Tick;
                    reconnectTimer.Stop();
                    if (stream != null)
                    {
                        stream.Close();
                        stream = null;
                    }
                    if (server != null)
                    {
                        server.Stop();
                    }
                    LastErrorText = "Отключено. Сбор данных окончен";
                }
                return true;
            }
            catch
            {
                isConnected = false;
                connectionStatus = ModBusDeviceConnectionStatuses.Disconnected;
                dispatcherTimer.Stop();
                reconnectTimer.Tick -= reconnectTimer_Tick;
                reconnectTimer.Stop();
                if (GsmConnectionRequired)
                {                    
                        if (stream != null)
                        {
                            stream.Close();
                            stream = null;
                        }
                        if (server != null)
                        {
                            server.Stop();
                        }                    
                }
                return false;
            }
        }

        /// <summary>
        /// Counts one attempt and, while the count is at most maxReadErrors, starts reconnectTimer
        /// with the tick handler attached exactly once. Once the count has passed the limit,
        /// nothing new is scheduled.
        /// </summary>
        public void reconnect()
        {
            reconnectFailures++;
            name = name;//чтобы перерисовать иконку устройства
            if (reconnectFailures <= maxReadErrors)
            {
                LastErrorText = "Попытка подключения " + reconnectFailures.ToString() + " из " + maxReadErrors.ToString();
                connectionStatus = ModBusDeviceConnectionStatuses.AwaitReconnect;
                reconnectTimer.Tick -= reconnectTimer_Tick;
                reconnectTimer.Tick += reconnectTimer_Tick;
                reconnectTimer.Start();
            }
        }

        /// <summary>
        /// Each poll tick works in a fixed order. First comes a requested event-log read, then a
        /// requested limit read or write. Next it clears requests aimed at a device other than
        /// ConfigForReport.SelectedDeviceForReports, and ordinary polling runs only when no request
        /// is pending. Device work runs on the thread pool under the static obj lock, which all
        /// devices share, so only one device talks at a time.
        /// </summary>
        private async void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (isBusy) return;

            try
            {
                isBusy = true;

                // The device is matched by name, so two devices with the same name would both take
                // the request.
                if (name == ConfigForReport.SelectedDeviceForReports && IsReportNeeded)
                {
                    await Task.Run(() =>
                    {
                        lock (obj)
                        {
                            ReadReport(this, ConfigForReport);
                        }
                    });
                }

                if (name == ConfigForReport.SelectedDeviceForReports && (ReadLimitsForReport || WriteLimitsForReport))
                {
                    await Task.Run(() =>
                    {
                        lock (obj)
                        {
                            ReadWriteLimitValues(this, ConfigForReport);
                        }
                    });
                }

                if (name != ConfigForReport.SelectedDeviceForReports && IsReportNeeded)
                {
                    IsReportNeeded = false;
                    LastErrorText = "Не выбрано устройство для чтения журнала событий!";
                }

                if (name != ConfigForReport.SelectedDeviceForReports && ReadLimitsForReport)
                {
                    ReadLimitsForReport = false;
                    LastErrorText = "Не выбрано устройство для чтения пороговых значений журнала событий!";
                }

                if (name != ConfigForReport.SelectedDeviceForReports && WriteLimitsForReport)
                {
                    WriteLimitsForReport = false;
                    LastErrorText = "Не выбрано устройство для установки пороговых значений журнала событий!";
                }

                // A pending request pauses ordinary polling for this tick.
                if (!WriteLimitsForReport && !ReadLimitsForReport && !IsReportNeeded)
                {
                    await Task.Run(() =>
                    {
                        lock (obj)
                        {
                            readAllParameters();
                        }
                    });
                }

                // The CSV row and the server upload start on their own threads every tick and are
                // not awaited. A row therefore holds whatever values the parameters have when it
                // runs, and WriteToCSV skips the row when the device is not connected.
                Thread threadFileWrite = new Thread(WriteToCSV);
                threadFileWrite.Start();

                if (SendToTemoteServer && IsConnectedRemoteServer)
                {
                    Thread threadSendToServer = new Thread(SendToServer);
                    threadSendToServer.Start();
                }
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Each attempt runs Connect on the thread pool, and on success the timer stops and the
        /// count resets. With the default limit of 3: the first read error makes the count 1, and
        /// failed attempts raise it through reconnect to 2, 3 and 4. At 4, reconnect schedules
        /// nothing, but the timer is still running. Its next tick fails again, sees 4 &gt; 3, then
        /// stops the timer and resets the count to 0.
        /// </summary>
        private async void reconnectTimer_Tick(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                if (NoResponseStatus)
                {
                    dispatcherTimer.Tick -= dispatcherTimer_Tick;
                }

                if (Connect(instance, ConfigForReport))
                {
                    reconnectTimer.Stop();
                    LastErrorText = "Подключение восстановлено через " + reconnectFailures.ToString() + " " + Helpers.Sklonenie(reconnectFailures, "попытку", "попытки", "попыток");
                    reconnectFailures = 0;
                    NoResponseStatus = false;
                }
                else
                {
                    if (reconnectFailures > maxReadErrors)
                    {
                        reconnectTimer.Stop();
                        LastErrorText = "Остановка после " + maxReadErrors.ToString() + " " + Helpers.Sklonenie(maxReadErrors, "неудачной", "неудачных", "неудачных") + " " + Helpers.Sklonenie(maxReadErrors, "попытки", "попыток", "попыток") + " подключения";
                        reconnectFailures = 0;
                    }
                    else
                    {
                        reconnect();
                    }
                }
            });
        }

        /// <summary>
        /// Widens each unsigned register value to int, one for one.
        /// </summary>
        private int[] ConvertFromUshortToInt(ushort[] readed)
        {
            int[] converted = new int[readed.Length];
            for (int i = 0; i < readed.Length; i++) converted[i] = Convert.ToInt32(readed[i]);
            return converted;
        }

        /// <summary>
        /// Turns a big-endian byte stream into signed 16-bit values, two bytes per value. The bytes
        /// are swapped into src because BitConverter reads in host order, which is little-endian
        /// here. For example, 0x01, 0x2C gives 300, and 0xFF, 0xFF gives -1. Null input gives an
        /// empty array, and so does an odd length, which makes srcI + 1 overrun.
        /// </summary>
        int[] ConvertFromByteToInt(byte[] readed)
        {
            try
            {
                if (readed == null)
                {
                    return new int[0];
                }
                int[] converted = new int[readed.Length / 2];
                byte[] src = new byte[2];
                int j = 0;
                for (int srcI = 0; srcI < readed.Length; srcI++)
                {
                    src[1] = readed[srcI];
                    src[0] = readed[srcI + 1];
                    short value = System.BitConverter.ToInt16(src, 0);
                    converted[j] = value;
                    j++;
                    srcI++;
                }
                return converted;
            }
            catch
            {
                return new int[0];
            }
        }

        //Serial port BEGIN
        private readonly SerialPort serialPort = new SerialPort("COM8");
        /// <summary>
        /// Sets 8 data bits, no parity and one stop bit at boudRate, then opens the named port;
        /// Open throws if the port is already held.
        /// </summary>
        private void SetUpSerialPort(string connectdata)
        {
            serialPort.PortName = connectdata;
            serialPort.Parity = Parity.None;
            serialPort.BaudRate = boudRate;
            serialPort.StopBits = StopBits.One;
            serialPort.DataBits = 8;
            // A device that does not answer ends the read after this time instead of blocking it.
            serialPort.ReadTimeout = 500;
            serialPort.Open();
        }

        /// <summary>
        /// Sends one request, waits 150 ms, then does a single Read of at most 25 bytes. Bytes that
        /// have not yet arrived stay zero in the buffer. The 25-byte size covers every offset
        /// GetDataFromResponse reads.
        /// </summary>
        private byte[] ReadDataFromSerial(byte[] msg)
        {
            byte[] response = new byte[25];
            serialPort.Write(msg, 0, msg.Length);
            Thread.Sleep(150);
            int bytesToRead = serialPort.BytesToRead;
            serialPort.Read(response, 0, response.Length);
            return response;
        }
        //Serial port END

        //Tcp GSM SERVER REQUEST
        NetworkStream stream;
        /// <summary>
        /// The same exchange over the shared GSM stream, with a 50 ms wait and one Read of at most
        /// 25 bytes.
        /// </summary>
        private byte[] ReadDataFromTcpGsm(byte[] msg, bool readReply)
        {
            byte[] response = new byte[25];
            stream.Write(msg, 0, msg.Length);

            // The reply is read only when readReply is true. Every caller passes true.
            if (readReply)
            {
                Thread.Sleep(50);
                stream.Read(response, 0, response.Length);
            }

            stream.Flush();
            return response;
        }

        //Tcp Client REQUEST
        [XmlIgnore]
        TcpClient clientTcp;
        NetworkStream streamTcp;
        /// <summary>
        /// TCP counterpart used only by the report path, on the streamTcp opened there.
        /// </summary>
        private byte[] ReadDataFromTcp(byte[] msg)
        {
            byte[] response = new byte[25];
            streamTcp.Write(msg, 0, msg.Length);
            Thread.Sleep(50);
            streamTcp.Read(response, 0, response.Length);
            streamTcp.Flush();
            return response;
        }

        //REPORT SECTION BEGIN
        [XmlIgnore]
        TcpClient receivedClient=null;
        /// <summary>
        /// Reads six bytes as year, month, day, hour, minute and second, and formats them as
        /// day.month, "20" plus the year, then hour:minute:second without zero padding, so minute 5
        /// shows as 5. Any field out of range gives the invalid-date text, and that check comes
        /// before the year-zero case that gives "-".
        /// </summary>
        private string GetDateFromBytes(byte[] slice)
        {
            string time="";
            if (slice[2] < 32 && slice[1] < 13 && slice[0] < 100 && slice[3] < 25 && slice[4] < 61 && slice[5] < 61)
            {
                time = slice[2].ToString() + "." + slice[1].ToString() + ".20" + slice[0].ToString() + " " + slice[3].ToString() + ":" + slice[4].ToString() + ":" + slice[5].ToString();
            }
            else return "Некорректная дата";
            if (slice[0] == 0) return "-";
            else return time;
           
        }

        /// <summary>
        /// Decodes two bytes as a signed value in tenths, so 0x00, 0x7B gives 123 and then "12.3"
        /// in the current culture's format. If decoding yields nothing, array[0] throws.
        /// </summary>
        private string ByteToStrValue(byte[] income)
        {
            var array = ConvertFromByteToInt(income);
            return (Convert.ToDouble(array[0])/10).ToString();
        }

        /// <summary>
        /// In the reply, the first five bytes are skipped. Two six-byte dates follow at offsets 5
        /// and 11, and three two-byte values at 17, 19 and 21. An invalid date marks all three
        /// values invalid. Three zero values turn the whole row into dashes. Any exception yields a
        /// blank ReportModel.
        /// </summary>
        private ReportModel GetDataFromResponse(byte[] response)
        {
            try
            {
                var report = new ReportModel();
                byte[] slice = response.Skip(5).Take(6).ToArray();
                report.FirstDate = GetDateFromBytes(slice);
                byte[] slice2 = response.Skip(11).Take(6).ToArray();
                report.SecondDate = GetDateFromBytes(slice2);
                if (report.SecondDate != "Некорректная дата" && report.FirstDate != "Некорректная дата")
                {
                    byte[] slice3 = response.Skip(17).Take(2).ToArray();
                    report.FirstValue = ByteToStrValue(slice3);

                    byte[] slice4 = response.Skip(19).Take(2).ToArray();
                    report.SecondValue = ByteToStrValue(slice4);

                    byte[] slice5 = response.Skip(21).Take(2).ToArray();
                    report.ThirdValue = ByteToStrValue(slice5);
                }
                else if (report.SecondDate == "Некорректная дата" || report.FirstDate == "Некорректная дата")
                {
                    report.FirstValue = "Некорректное значение";
                    report.SecondValue = "Некорректное значение";
                    report.ThirdValue = "Некорректное значение";
                    return report;
                }

                if(Convert.ToDouble(report.FirstValue) == 0  &&  Convert.ToDouble(report.SecondValue) == 0  &&  Convert.ToDouble(report.ThirdValue) == 0  )
                {
                    report.FirstDate = "-";
                    report.SecondDate = "-";
                    report.FirstValue = "-";
                    report.SecondValue = "-";
                    report.ThirdValue = "-";
                }
                return report;
            }
            catch (System.Exception e)
            {
                return new ReportModel();
            }
        }

        /// <summary>
        /// A record goes into every table whose report flag is set, so selecting several types
        /// duplicates it. Callers go through the UI dispatcher, so the collections change on the UI
        /// thread.
        /// </summary>
        private void WrtiteDataToVarTable(ReportModel data, CommonConfig config)
        {
            if (config.SelectedReportLowPower)
                config.LowPowerData.Add(data);
            if (config.SelectedReportLowStrength)
                config.LowStrenghtData.Add(data);
            if (config.SelectedReportLowVoltage)
                config.LowVoltageData.Add(data);
            if (config.SelectedReportOverPower)
                config.OverPowerData.Add(data);
            if (config.SelectedReportOverStrength)
                config.OverStrenghtData.Add(data);
            if (config.SelectedReportOverVoltage)
                config.OverVoltageData.Add(data);
        }

        /// <summary>
        /// Clears the same selection of tables that WrtiteDataToVarTable fills, before a new
        /// transfer.
        /// </summary>
        private void ClearTable(CommonConfig config)
        {
            if (config.SelectedReportLowPower)
                config.LowPowerData.Clear();
            if (config.SelectedReportLowStrength)
                config.LowStrenghtData.Clear();
            if (config.SelectedReportLowVoltage)
                config.LowVoltageData.Clear();
            if (config.SelectedReportOverPower)
                config.OverPowerData.Clear();
            if (config.SelectedReportOverStrength)
                config.OverStrenghtData.Clear();
            if (config.SelectedReportOverVoltage)
                config.OverVoltageData.Clear();
        }

        /// <summary>
        /// Reads the ten records 0..9 of the selected report type. The COM and TCP paths first
        /// release the shared polling connection and open their own link for the transfer. That
        /// link is closed afterwards, and the COM path opens the polling connection again.
        /// </summary>
        public void ReadReportEventManually(CommonConfig config)
        {
            var connectionKey ="";
            if (isConnected)
            {
                if (ComConnectionRequired)
                {
                            LastErrorText = "Начат сбор данных по журналу событий";
                            try
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    ClearTable(config);
                                });
                                connectionKey = comPortName;
                                instance.connections[connectionKey].Disconnect();
                                SetUpSerialPort(connectionKey);
                                // Requests one record per index from 0 to 9, pausing 100 ms before
                                // each request.
                                for (int y = 0; y <= 9; y++)
                                {
                                    Thread.Sleep(100);
                                    byte[] req = ModbusManualHandling.CreateReadFileHeaderRTU(slaveId, config.reportTypes[config.SelectedReportType], (byte)y);
                                    var response = ReadDataFromSerial(req);
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        WrtiteDataToVarTable(GetDataFromResponse(response), config);
                                    });
                                }
                            }
                            catch (Exception exce)
                            {
                                LastErrorText = "Произошла ошибка при сборе данных для журнала событий.";
                            }
                            finally
                            {
                                if (serialPort.IsOpen)
                                    serialPort.Close();
                                // Opens the polling connection again.
                                instance.connections[connectionKey].Connect();
                            }                        
                }
                else if (EthConnectionRequired)
                {
                            LastErrorText = "Начат сбор данных по журналу событий";
                            try
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    ClearTable(config);
                                });
                                connectionKey = deviceIp;
                                // Only the report's own TcpClient is opened here. ethClient is not
                                // reconnected afterwards because read and WriteSingleReg6
                                // reconnect it before every request.
                                ethClient.DisConnect();
                                clientTcp = new TcpClient();
                                clientTcp.Connect(deviceIp, devicePort);
                                if (clientTcp.Connected)
                                {
                                    // The finally sets streamTcp back to null, so each report
                                    // takes its stream from its new client.
                                    if (streamTcp == null)
                                    {
                                        streamTcp = clientTcp.GetStream();
                                    }
                                    for (int y = 0; y <= 9; y++)
                                    {
                                        byte[] req = ModbusManualHandling.CreateReadFileHeaderRTU(slaveId, config.reportTypes[config.SelectedReportType], (byte)y);
                                        var response = ReadDataFromTcp(req);
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            WrtiteDataToVarTable(GetDataFromResponse(response), config);
                                        });
                                    }
                                }
                            }
                            catch (Exception exce)
                            {
                                LastErrorText = "Произошла ошибка при сборе данных для журнала событий.";
                            }
                    finally
                    {
                        if (clientTcp != null)
                        {
                            if (streamTcp != null)
                            {
                                streamTcp.Close();
                                streamTcp = null;
                            }
                            clientTcp.Close();
                        }
                    }                   
                }
                else if (GsmConnectionRequired)
                {
                    // The GSM path reuses the shared stream from receivedClient instead of opening
                    // its own link, and leaves that stream open afterwards.
                    try {
                        if (stream == null)
                        {
                            stream = receivedClient.GetStream();
                        }

                        if (receivedClient.Connected)
                        {
                            for (int y = 0; y <= 9; y++)
                            {
                                byte[] req = ModbusManualHandling.CreateReadFileHeaderRTU(slaveId, config.reportTypes[config.SelectedReportType], (byte)y);
                                byte[] response = ReadDataFromTcpGsm(req, true);
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    WrtiteDataToVarTable(GetDataFromResponse(response), config);
                                });
                            }
                        }
                    }
                    catch (Exception exce)
                    {
                        LastErrorText = "Произошла ошибка при сборе данных для журнала событий.";
                    }
                }
                else
                {
                    LastErrorText = "Произошла ошибка при попытке загрузить журнал событий. Проверьте подключение или корректно ли выбрано устройство в выпадающем меню \"Устройства\" во вкладке \"Отчеты\".";
                }
            }
        }

        /// <summary>
        /// Writes one register with function 6. It goes through every transport flag that is set,
        /// and an error on COM or TCP goes to LastErrorText. The TCP client reconnects before each
        /// write.
        /// </summary>
        public void WriteSingleReg6(int startAddress, int value, bool eth, bool com)
        {
            var connectionKey = "";

            if (isConnected)
            {

                if (com)
                {
                    try
                    {
                        connectionKey = comPortName;
                        if (connectionKey != "")
                        {
                            // The unit number is set on the shared COM connection before writing,
                            // since every device using the same comPortName shares that
                            // connection.
                            instance.connections[connectionKey].UnitIdentifier = slaveId;
                            instance.connections[connectionKey].Port = devicePort;
                            instance.connections[connectionKey].WriteSingleRegister(startAddress, value);
                        }
                    }
                    catch (System.Exception e)
                    {
                        LastErrorText = e.Message;
                    }
                }

                if (eth)
                {
                    try
                    {
                        connectionKey = deviceIp;
                        if (connectionKey != "")
                        {
                            // The TCP client is reconnected, and the register is written with
                            // address and value cast to 16 bits.
                            ethClient.DisConnect();
                            ethClient.Connect(deviceIp, devicePort);
                            ethClient.PresetSingleRegister(slaveId, (ushort)startAddress, (ushort)value);
                        }
                    }
                    catch (System.Exception e)
                    {
                        LastErrorText = e.Message;
                    }
                }

                if (GsmConnectionRequired)
                {
                    connectionKey = devicePortGsm.ToString();

                        try
                        {
                            if (stream == null)
                            {
                                stream = receivedClient.GetStream();
                            }

                            if (receivedClient.Connected)
                            {
                                // For function 6 the frame's second word is the value, so value
                                // goes in the count argument. The reply is read and then
                                // discarded.
                                byte[] req = CreateRequestMPAB(slaveId, 6, startAddress, value);
                                ReadDataFromTcpGsm(req, true);
                            }
                        }
                        catch (Exception exce)
                        {
                            LastErrorText = "Произошла ошибка при сборе данных для журнала событий.";
                        }
                    
                }
            }
        }

        /// <summary>
        /// Builds an 8-byte RTU frame: slave, function, address high then low, count high then low,
        /// then the CRC with the low byte first. Example: slave 1, function 3, address 6 and count
        /// 2 give 01 03 00 06 00 02 followed by the two CRC bytes. Casting to Int16 keeps the low
        /// 16 bits, so values up to 65535 encode unchanged.
        /// </summary>
        public byte[] CreateRequestMPAB(byte slaveId, byte commandId, int address, int count)
        {
            byte[] ModbusRequest = new byte[6];
            byte[] FullMsg = new byte[8];

            ModbusRequest[0] = slaveId;
            ModbusRequest[1] = commandId;

            byte[] _adr = BitConverter.GetBytes((Int16)address);
            ModbusRequest[2] = _adr[1];
            ModbusRequest[3] = _adr[0];

            byte[] _cnt = BitConverter.GetBytes((Int16)count);
            ModbusRequest[4] = _cnt[1];
            ModbusRequest[5] = _cnt[0];

            byte[] crc = ModbusCRC16Calc(ModbusRequest);

            Array.Copy(ModbusRequest, FullMsg, ModbusRequest.Length);
            FullMsg[6] = crc[0];
            FullMsg[7] = crc[1];
            return FullMsg;
        }

        /// <summary>
        /// Modbus CRC-16: it starts at 0xFFFF and XORs in each byte, then shifts right eight times.
        /// After each shift that drops a 1 bit, it XORs 0xA001. It returns the low byte then the
        /// high byte, the order RTU frames carry them in.
        /// </summary>
        public byte[] ModbusCRC16Calc(byte[] Message)
        {
            byte[] CRC = new byte[2];

            ushort CRCFull = 0xFFFF;
            ushort CRCPolynomial = 0xA001;

            int i;

            for (i = 0; i < Message.Length; i++)
            {
                CRCFull = (ushort)(CRCFull ^ Message[i]);

                for (int j = 0; j < 8; j++)
                {
                    if ((ushort)(CRCFull & 0x0001) == 1)
                    {
                        CRCFull >>= 1;
                        CRCFull ^= CRCPolynomial;
                    }
                    else
                        CRCFull >>= 1;
                }
            }

            CRC[1] = (byte)(CRCFull >> 8);  //Hi byte
            CRC[0] = (byte)(CRCFull & 0x00FF);
            return CRC;

        }

        /// <summary>
        /// Sends a request, does a single Read of up to 256 bytes, then strips the three header
        /// bytes (slave, function, byte count) and the two CRC bytes before decoding. Example: a
        /// reply for two registers is 9 bytes, which leaves 4 data bytes and two values. A reply
        /// shorter than five bytes makes RemoveAt throw.
        /// </summary>
        public int[] ReadHoldingRegsManually(byte[] data, NetworkStream stream)
        {
            stream.Flush();
            byte[] response = new byte[256];
            stream.Write(data, 0, data.Length);
            int readedLen = stream.Read(response, 0, response.Length);
            stream.Flush();
            byte[] received = new byte[readedLen];
            Array.Copy(response, received, received.Length);
            var list = received.ToList();
            for (int k = 0; k < 3; k++) { list.RemoveAt(0); }
            list.RemoveAt(list.Count - 1);
            list.RemoveAt(list.Count - 1);
            return ConvertFromByteToInt(list.ToArray());
        }
        //REPORT SECTION END


        static public object obj = new object();
        static public object obj2 = new object();
        /// <summary>
        /// Reads quantity holding registers from startAddress over the first transport whose flag
        /// is set, in the order TCP, GSM, COM. On success it returns the values with true. When not
        /// connected, when no branch runs, or after an exception, it returns a zero-filled array of
        /// quantity entries with false. The static obj lock spans all devices; the tick already
        /// holds it when calling in, and Monitor locks are re-entrant on the same thread.
        /// </summary>
        public (int[],bool) read(int startAddress, int quantity,  bool gsm, bool eth, bool com)
        {
            lock (obj)
            {
                int[] convertedValues = new int[quantity];

                string connectionKey = "";
                if (isConnected)
                {
                    try
                    {
                        if(eth){
                            // Each branch is skipped only when all three request flags are set at
                            // the same time.
                            if (!(WriteLimitsForReport && ReadLimitsForReport && IsReportNeeded))
                            {
                                connectionKey = deviceIp;
                                if (connectionKey != "")
                                {
                                    // TCP closes and reopens its connection for every read.
                                    ethClient.DisConnect();
                                    ethClient.Connect(deviceIp, devicePort);
                                    byte[] readed = ethClient.ReadKeepRegister(slaveId, (ushort)startAddress, (byte)quantity);
                                    convertedValues = ConvertFromByteToInt(readed);
                                    return (convertedValues,true);
                                }

                            }
                        }
                        if (gsm)
                        {
                            if (!(WriteLimitsForReport && ReadLimitsForReport && IsReportNeeded))
                            {
                                connectionKey = devicePortGsm.ToString();
                                if (connectionKey != "")
                                {
                                    // GSM keeps one stream until an error or a disconnect drops
                                    // it, and builds its request by hand with function 3.
                                    if (stream == null)
                                    {
                                        stream = receivedClient.GetStream();
                                    }
                                    byte[] req = CreateRequestMPAB(slaveId, 3, startAddress, quantity);

                                    return (ReadHoldingRegsManually(req, stream),true);
                                }

                            }
                        }
                        if (com)
                        {
                            if (!(WriteLimitsForReport && ReadLimitsForReport && IsReportNeeded))
                            {
                                connectionKey = comPortName;
                                if (connectionKey != "")
                                {
                                    // COM reads use the shared connection, with the unit number
                                    // set first because other devices on the same comPortName use
                                    // the same connection.
                                    instance.connections[connectionKey].UnitIdentifier = slaveId;
                                    convertedValues = instance.connections[connectionKey].ReadHoldingRegisters(startAddress, quantity);
                                    return (convertedValues,true);
                                }

                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors are not handled here during AwaitReconnect. The probe reads
                        // Connect makes while reconnecting fail quietly, and reconnectTimer_Tick
                        // does the counting.
                        if (connectionStatus != ModBusDeviceConnectionStatuses.AwaitReconnect)
                        {
                            if (e.Message == "No Response from Modbus Slave")
                            {
                                NoResponseStatus = true;
                            }
                            LastErrorText = "Ошибка чтения данных c устройства";
                            System.Console.WriteLine(e.Message);
                            // isConnected is taken from the shared connection stored under the key
                            // of the transport that failed.
                            isConnected = instance.connections[connectionKey].Connected;
                            if (reconnectFailures <= maxReadErrors)
                            {
                                
                                // GSM drops its stream and stops the listener before the reconnect
                                // is scheduled.
                                if (GsmConnectionRequired)
                                {
                                    if (stream != null)
                                    {
                                        stream.Close();
                                        stream = null;
                                    }
                                    server.Stop();
                                }
                                reconnect();
                            }
                        }
                    }
                }
                

                return (convertedValues,false);
            }
        }

        List<List<int>> secRead = new List<List<int>>();
        /// <summary>
        /// Collects every address each parameter covers, sorts them, and cuts the list into runs of
        /// consecutive addresses, with one read per run. Example: parameters at 10 with quantity 2,
        /// at 12 with quantity 1 and at 20 with quantity 2 give addresses 10, 11, 12, 20, 21, which
        /// become runs [10, 11, 12] and [20, 21]. With no parameters, secRead ends up holding one
        /// empty run, which readAllParameters skips.
        /// </summary>
        private void PrepareReadSeq()
        {
            secRead.Clear();
            List<int> allAdresses = new List<int>();
            foreach (var p in parameters)
            {
                int startAdress = p.startAddress;
                for (int i = 0; i < p.getReadQuantity(); i++)
                {
                    allAdresses.Add(startAdress+i);
                }
            }
            allAdresses.Sort();
            int prevVal = 0;
            List<int> currList = new List<int>();
            foreach (var adr in allAdresses)
            {
                // An empty run takes the first address. A repeated address from overlapping
                // parameters differs by 0, not 1, so it starts a new run.
                if (currList.Count == 0) {
                    currList.Add(adr);
                }
                else
                {
                    if ((adr - prevVal) == 1)
                    {
                        currList.Add(adr);
                    }
                    else
                    {
                        secRead.Add(currList);
                        currList = new List<int>();
                        currList.Add(adr);
                    }
                }
                prevVal = adr;
            }
            // The last run is only closed off here, after the loop.
            secRead.Add(currList);
        }
    }
}
