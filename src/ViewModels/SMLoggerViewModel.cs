/*
 * Drives the main logger window. A shared ModBusDevicesCollection holds the device list, which
 * users add to, remove from, reorder and edit through RelayCommands, and which is loaded from and
 * saved to XML files whose last path lives in Settings.Instance. Starting collection checks the
 * devices, subscribes to their status and error events, hands each one the settings and the shared
 * report config, connects them, then fills the name lists and dashboard widgets; stopping
 * disconnects devices and their port connections and empties the widgets. The private
 * isDataCollecting flag, set by that toggle and by device status changes, gates widget dragging,
 * port refresh and the report commands. A background loop plots one live parameter at a chosen
 * interval, two independent paths read semicolon-separated CSV logs and plot up to three columns
 * each, and event-log data held in the report config can be exported to an xlsx workbook.
 */
using EPROQCv2.Connection;

using Microsoft.Win32;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

using SMLoggerFree.Commands;
using SMLoggerFree.Connection;
using SMLoggerFree.Data;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

using ClosedXML.Excel;

using GongSolutions.Wpf.DragDrop;

using LiveCharts;

using MvvmHelpers;

namespace SMLoggerFree.ViewModels
{
    /// <summary>
    /// Relies on BaseViewModel for Set and OnPropertyChanged and for the drag-and-drop handlers
    /// overridden below; the window binds to the public properties and commands.
    /// </summary>
    public class SMLoggerViewModel : BaseViewModel
    {
        /// <summary>
        /// All state comes from field initializers. WidgetCollection and WidgetDeviceCollection
        /// stay null until cleanWidgets or a stop of collection assigns new collections to them.
        /// </summary>
        public SMLoggerViewModel() {

        }

        #region Реализация Drag Drop Widgets
        /// <summary>
        /// Leaves drop-target feedback entirely to the base handler.
        /// </summary>
        public override void DragOver(GongSolutions.Wpf.DragDrop.IDropInfo dropInfo)
        {
            base.DragOver(dropInfo);
        }
        /// <summary>
        /// Lets the user reorder dashboard widgets and mirrors the move in the owning device's
        /// parameter list. Widgets are rebuilt by walking device.parameters in order, so the
        /// parameter order is what keeps the new arrangement on the next rebuild. Nothing moves
        /// while collection runs.
        /// </summary>
        public override void Drop(GongSolutions.Wpf.DragDrop.IDropInfo dropInfo)
        {
            if (!isDataCollecting)
            {
                // Position before the move. base.Drop is what actually moves the widget inside
                // WidgetCollection, so the index is read again afterwards.
                int oldIndex = WidgetCollection.IndexOf((BasicWidget)dropInfo.Data);

                base.Drop(dropInfo);

                BasicWidget droppedItem = (BasicWidget)dropInfo.Data;
                int newIndex = WidgetCollection.IndexOf((BasicWidget)dropInfo.Data);

                // Move parameters in data List
                int paramsCount = 0;
                // paramsCount is 0 only before the first device, where it takes that device's own
                // count. After each device it holds that device's count, so for any later device
                // GetIndex peels off widget blocks using the previous device's size.
                foreach (SMLoggerFree.Data.ModBusDevice device in DeviceCollection.devices) {
                    // Matching on both labels means only the device that owns the dropped widget
                    // finds a parameter. The device-name test gives the same answer for every
                    // parameter of one device, so the other devices just get null and are left
                    // unchanged.
                    ModBusParameter parameter = device.parameters.Find(x => x.name == droppedItem.lblParameterName.Content.ToString() && device.name == droppedItem.lblDeviceName.Content.ToString());
                    if (paramsCount == 0)
                    {
                        paramsCount = device.parameters.Count;
                    }

                    if (parameter != null) {
                        int removedIdx = device.parameters.IndexOf(parameter);
                        // The target slot comes from the widget position after the drop; oldIndex
                        // only decides how many device blocks are peeled off.
                        int oldDataIndex = GetIndex(newIndex, paramsCount, oldIndex, 1);
                        // The parameter is removed first and then reinserted, so the computed
                        // index is applied to the shortened list.
                        device.parameters.RemoveAt(removedIdx);
                        device.parameters.Insert(oldDataIndex, parameter);
                    }

                    paramsCount = device.parameters.Count;

                }
                
            }
        }

        /// <summary>
        /// Converts a widget position into a position inside one device's parameter list. While
        /// both positions lie past a device's tiles, each level takes that device's tiles (its
        /// parameters and its inc header tiles) off both positions and returns what the next level
        /// finds. The result is one less than the position left, because each device starts with
        /// a header widget (see showWidgets).
        /// </summary>
        public int GetIndex(int newIndex, int paramsCount, int oldIndex, int inc) {
            // Example with 3 parameters per device and inc 1: newIndex 6 and oldIndex 5 are both
            // above 3, so 4 is taken off each, giving 2 and 1. Then 1 is not above 3, so the
            // result is 2 - 1 = 1. Only newIndex shapes the value returned.
            if (oldIndex > paramsCount && newIndex > paramsCount)
            {
                oldIndex -= paramsCount + inc;
                newIndex -= paramsCount + inc;
                return GetIndex(newIndex, paramsCount, oldIndex, inc);
            } else {
                newIndex -= 1;
                return newIndex;
            }
        }
        #endregion

        #region Biindings Vars

        /// <summary>
        /// Plain auto-property with no change notification; the trace loop polls it between
        /// samples. Starting collection and ShowChart set it, and StopChart clears it.
        /// </summary>
        public bool IsChartCollectingRequired { get; set; } = false;
        /// <summary>
        /// True while collection is considered running. The start/stop toggle sets it, and
        /// deviceConnectionStatusChanged recomputes it from device statuses. Drop, RefreshPorts,
        /// EditParameters, OpenFile and the report commands read it.
        /// </summary>
        private bool isDataCollecting = false;

        /// <summary>
        /// Shared instance from getInstance, so other code that asks for it sees the same device
        /// list and port connections.
        /// </summary>
        private ModBusDevicesCollection _deviceCollection = ModBusDevicesCollection.getInstance();

        #endregion

        #region DragAndDrop Logic
        #endregion

        #region Для отдельных UI Элементов
        // За пределами SMLoggerWindow.xaml используются следующие элементы:
        public ObservableCollection<string> DeviceNames { get; set; } = new ObservableCollection<string>();
        /// <summary>
        /// Parameter names offered for the live chart. GetDevicesInformation fills it with the
        /// parameters of all devices, and GetParametersInformation with those of the selected
        /// device only.
        /// </summary>
        public ObservableCollection<string> DeviceParameters { get; set; } = new ObservableCollection<string>();

        #region LogPanel
            #region Базовые методы и переменные
            private RelayCommand loadFileOnStart;

            public RelayCommand LoadFileOnStart {
                get {
                    // Command properties in this class build their RelayCommand on first read and
                    // reuse it afterwards. This one reloads the configuration remembered in
                    // Settings.Instance.lastFileName, then creates a SerialPortWatcher that is
                    // given this view model and held only in a local variable.
                    return loadFileOnStart ?? (loadFileOnStart = new RelayCommand(obj => {
                        LoadFileWithSettings(Settings.Instance.lastFileName);
                        SerialPortWatcher connection = new SerialPortWatcher(this);
                    }));
                }
            }

            /// <summary>
            /// Whole text of the log panel. Only LogToLogPanel assigns it, and always with a longer
            /// string, so it is never trimmed.
            /// </summary>
            private string lineFormatted;
            /// <summary>
            /// Serializes appends to lineFormatted coming from the UI thread, the collection task
            /// and the device event handlers.
            /// </summary>
            private readonly object lineFormattedLock = new object();
            public string LineFormatted {
                get {
                    return lineFormatted;
                }
                set {
                    Set(ref lineFormatted, value);
                }
            }

            /// <summary>
            /// Для вывода сообщений в панель логов. 
            /// </summary>
            /// <param name="val">Текст сообщения о событии</param>
            public void LogToLogPanel(string val) {
                // Each message is appended with a time stamp. The text only grows, and the whole
                // string is raised to the view on every call. Devices and the collection task log
                // from their own threads, so one append at a time.
                lock (lineFormattedLock)
                    LineFormatted = LineFormatted + "["+DateTime.Now.ToLongTimeString()+"]   " + val + "\r\n";
            }
            #endregion
        #endregion

        #region ZoneTable Device List

        /// <summary>
        /// Device selected in the device grid; null when nothing is selected. In that case
        /// DeleteOneDevice and EditParameters throw on it and end in their catch messages.
        /// </summary>
        private ModBusDevice currentItem;

        /// <summary>
        /// The setter can swap in a whole collection with change notification. The start/stop and
        /// port logic read this property on every call, so they follow a replacement.
        /// </summary>
        public ModBusDevicesCollection DeviceCollection {
            get => _deviceCollection;
            set => Set(ref _deviceCollection, value);
        }

        #region Свойства для борьбы с непонятными ошибками, свящанными с Drag n Drop DataGrid
        /// <summary>
        /// Row index used by UpDevice, DownDevice and btnChangeDeviceStatus_Click to pick a device.
        /// A value of -1 or one past the end makes the list indexer throw, and each of those
        /// methods catches that.
        /// </summary>
        private int selectedDgIndex;
        /// <summary>
        /// Свойство исключает использование индексации в DataGrid с помощью стандартного DFataGrid.Index, так как Index периодически возвращает '-1'.
        /// </summary>
        public int SelectedDgIndex {
            get => selectedDgIndex;
            set => Set(ref selectedDgIndex, value);
        }
        #endregion Свойства для борьбы с непонятными ошибками, свящанными с Drag n Drop DataGrid

        public ModBusDevice CurrentItem {
            get { return currentItem; }
            set {
                Set(ref currentItem, value);
            }
        }

        #region Команда удаления одного устройства из коллекции устройст
        private RelayCommand deleteOneDeviceCommand;

        public RelayCommand DeleteOneDeviceCommand
        {
            get
            {
                return deleteOneDeviceCommand ??
                    (deleteOneDeviceCommand = new RelayCommand(obj =>
                    {
                        DeleteOneDevice();
                    }));
            }
        }
        #endregion

        #region Команда добавления устройства в коллекцию устройст
        private RelayCommand addDeviceCommand;

        public RelayCommand AddDeviceCommand {
            get {
                return addDeviceCommand ??
                    (addDeviceCommand = new RelayCommand(obj => {
                        AddDevice();
                    }));
            }
        }
        #endregion

        #region Команда очистки DataGrid
        private RelayCommand clearDeviceCommand;

        public RelayCommand ClearDeviceCommand {
            get {
                return clearDeviceCommand ??
                    (clearDeviceCommand = new RelayCommand(obj => {
                        ClearDevice();
                    }));
            }
        }
        #endregion

        #region Команда перемещения устройства вверх по списку
        private RelayCommand upDeviceCommand;
        public RelayCommand UpDeviceCommand {
            get {
                return upDeviceCommand ??
                    (upDeviceCommand = new RelayCommand(obj => {
                        UpDevice();
                    }));
            }
        }

        private void UpDevice() {
            try {
                // An index outside the list throws here, before anything is removed, and the catch
                // shows the message.
                ModBusDevice currItem = DeviceCollection.devices[SelectedDgIndex];
                int newIndex = SelectedDgIndex - 1;

                //Защита от выхода за границу коллекции
                if (newIndex < 0) {
                    // At the top row the device is removed and put back at 0, so the order does
                    // not change.
                    newIndex = 0;
                }
                // Remove and then Insert. For A, B, C with index 2 selected, removing C gives A,
                // B, and inserting at 1 gives A, C, B.
                DeviceCollection.devices.Remove(currItem);
                DeviceCollection.devices.Insert(newIndex, currItem);
            } catch {
                MessageBox.Show("Нельзя переместить пустое значение!", "Ошибка перемещения", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        #endregion

        #region Команда перемещения устройства вниз по списку
        private RelayCommand downDeviceCommand;

        public RelayCommand DownDeviceCommand
        {
            get {
                return downDeviceCommand ??
                    (downDeviceCommand = new RelayCommand(obj => {
                        DownDevice();
                    }));
            }
        }

        private void DownDevice() {
            try {
                ModBusDevice currItem = DeviceCollection.devices[SelectedDgIndex];
                // Example: A, B, C with index 0 selected. A is removed, leaving B, C, and is
                // reinserted at 1, giving B, A, C.
                int newIndex = SelectedDgIndex + 1;

                //Защита от выхода за границу коллекции 
                if (newIndex > DeviceCollection.devices.Count() - 1) {
                    // The clamp uses the count before removal. At the last row that equals the
                    // length of the shortened list, so Insert appends the device back where it
                    // was: index 2 in A, B, C gives A, B and then A, B, C again.
                    newIndex = DeviceCollection.devices.Count() - 1;
                }
                DeviceCollection.devices.Remove(currItem);
                DeviceCollection.devices.Insert(newIndex, currItem);
            } catch {
                MessageBox.Show("Ошибка при перемещении элемента! Вы перемещаете пустой элемент?", "Ошибка перемещения", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        #endregion

        #region Методы команд

        #region Методы команд: методы перемещения устройств вверх и вниз
        /// <summary>
        /// Adds a device named after the last device's number plus one. The number is the digits at
        /// the end of its name: "Устройство 4" gives 5, and "Устройство 12" gives 13; a name that
        /// ends in no digit gives its last character's code less '0', plus one. On an empty list
        /// the lookup throws and the default 1 is used.
        /// </summary>
        public void AddDevice() {
            string defSettings = Settings.Instance.DefaultParametersPath;
            List<ModBusParameter> parameters = new List<ModBusParameter>();

            int name = 1;
            try {
                // An empty device list makes this index -1 and throws, and an empty last name
                // makes the next lookup throw. Either way name stays 1.
                string lastname = DeviceCollection.devices[DeviceCollection.devices.Count - 1].name;
                char idx = lastname[lastname.Length - 1];
                string digits = new string(lastname.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
                // A digit run too long for Int32, such as eleven nines, overflows in
                // Convert.ToInt32 and is caught, which also leaves 1. A name ending in 'A' gives
                // 'A' - '0' = 17, so the new device is numbered 18.
                int id = digits != "" ? Convert.ToInt32(digits) : idx - '0';
                name = id + 1;
            } catch { }

            // Each new device gets parameters from the default parameters file chosen in the "Файл"
            // menu, or from basic_config.xml next to the executable when none is chosen. If that
            // file is missing or unreadable, the device is added with no parameters and the log
            // panel says so.
            try {
                XmlSerializer serializer = new XmlSerializer(typeof(List<ModBusParameter>));
                string path = string.IsNullOrEmpty(defSettings) ? AppDomain.CurrentDomain.BaseDirectory + "\\basic_config.xml" : defSettings;
                using (FileStream settingsFile = new FileStream(path, FileMode.Open)) {
                    parameters = (List<ModBusParameter>)serializer.Deserialize(settingsFile);
                }
            } catch (Exception) {
                LogToLogPanel("Ошибка при загрузке параметров по умолчанию!");
            }


            // The name and the log prefix share one number. A repeated prefix anywhere in the list
            // makes IsAnyLogPrefixSameCheck block the start of collection.
            DeviceCollection.devices.Add(new ModBusDevice {
                name = "Устройство " + name.ToString(),
                logFileName = "Log" + name.ToString(),
                parameters = parameters
            });
        }

        /// <summary>
        /// Очищает список устройств.
        /// </summary>
        public void ClearDevice() {
            // An empty list is left alone without a prompt. Only Yes clears the list; No and
            // Cancel keep it.
            if (DeviceCollection.devices.Count() > 0) {
                MessageBoxResult result = MessageBox.Show("Вы уверены что хотите очистить список устройств?", "Очистка списка устройств", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes) {
                    DeviceCollection.devices.Clear();
                }
            }
        }

        /// <summary>
        /// Удаляет устройство.
        /// </summary>
        public void DeleteOneDevice()
        {
            // Если список устройств пуст - выводим MessageBox и выходим из метода
            // Если список не пуст, пользователю предлагается подтвердить удаление выбранного устройства, при положительном ответе, устройство, выбранное в DataGrid удаляется из коллекции.
            try
            {
                // With CurrentItem null, reading .name throws before any prompt appears, and the
                // catch shows its message.
                MessageBoxResult result = MessageBox.Show("Вы уверены что хотите удалить устройство: " + CurrentItem.name, "Удаление устройства", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    DeviceCollection.devices.Remove(CurrentItem);
                }
            } catch
            {
                MessageBox.Show("Вы пытаетесь удалить пустой объект!");
            }

        }

        /// <summary>
        /// Команда для настройки параметров устройства
        /// </summary>
        private RelayCommand editParametersCommand;

        public RelayCommand EditParametersCommand
        {
            get
            {
                return editParametersCommand ??
                    (editParametersCommand = new RelayCommand(obj =>
                    {
                        EditParameters();
                    }));
            }
        }

        /// <summary>
        /// Метод реализующий функциональность команды EditParameters
        /// </summary>
        private async void EditParameters()
        {
            // Collection is toggled off, and the stop awaited, first so parameters are not changed
            // while devices are reading them.
            if (isDataCollecting)
            {
                // With collection running, the toggle takes its stop branch. Collection is not
                // started again after editing.
                await mnuStartStopCollectData_Click();
            }
            try
            {
                // The dialog gets the device's current list and name. The device keeps its list
                // unless the dialog returns true.
                DeviceParametersWindow ParametersWindow = new DeviceParametersWindow(CurrentItem.parameters, CurrentItem.name);
                if (ParametersWindow.ShowDialog().Value)
                {
                    // The whole list is replaced by the dialog's list object.
                    CurrentItem.parameters = ParametersWindow.parameters;
                }
            } catch
            {
                MessageBox.Show("Ошибка обработки. Возможно вы пытаетесь добавить параметры в пустое устройство", "Настрока параметров", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        #endregion

        #region Команды за вкладкой "Файл"
        /// <summary>
        /// Команда для открытия файла конфигурации устройства
        /// </summary>
        private RelayCommand openFileCommand;

        public RelayCommand OpenFileCommand
        {
            get
            {
                return openFileCommand ??
                    (openFileCommand = new RelayCommand(obj =>
                    {
                        OpenFile();
                    }));
            }
        }
        /// <summary>
        /// Команда для открытия файла с настройками, появляющимися обычно после удаления и добавления нового устройства.
        /// </summary>
        private RelayCommand defaultParametersOpenFileCommand;

        public RelayCommand DefaultParametersOpenFileCommand {
            get {
                return defaultParametersOpenFileCommand ??
                    (defaultParametersOpenFileCommand = new RelayCommand(obj => {
                        OpenDefaultSettingsFile();
                    }));
            }
        }

        /// <summary>
        /// Команда для стирания из памяти пути последнего открытого файла настроек.
        /// </summary>
        private RelayCommand lastOpenFileCleanCommand;
        public RelayCommand LastOpenFileCleanCommand {
            get {
                return lastOpenFileCleanCommand ??
                    (lastOpenFileCleanCommand = new RelayCommand(obj => {
                        LastOpenFileClean();
                    }));
            }
        }
        #region Команда выхода из программы
        private RelayCommand exitCommand;

        public RelayCommand ExitCommand {
            get {
                return exitCommand ??
                    (exitCommand = new RelayCommand(obj => {
                        // Shuts the application down directly. Running collection is not stopped
                        // and the device list is not saved first.
                        Application.Current.Shutdown();
                    }));
            }
        }

        private void ClearLog() {
            MessageBoxResult result = MessageBox.Show("Вы уверены что хотите очистить лог?", "SMLogger", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes) {
            }
        }
        #endregion

        /// <summary>
        /// Команда для сохранения файла конфигурации устройства.
        /// </summary>
        private RelayCommand saveFileCommand;

        public RelayCommand SaveFileCommand {
            get {
                return saveFileCommand ??
                    (saveFileCommand = new RelayCommand(obj => {
                        SaveFile();
                    }));
            }
        }

        /// <summary>
        /// Команда для сохранения файла конфигурации с выбором пути.
        /// </summary>
        private RelayCommand saveFileAsCommand;
        public RelayCommand SaveFileAsCommand {
            get {
                return saveFileAsCommand ??
                    (saveFileAsCommand = new RelayCommand(obj => {
                        SaveFileAs();
                    }));
            }
        }

        #region Методы реализующие вышеуказанные команды

        // Открывает новый файл поиска настроек по умолчанию
        public void OpenDefaultSettingsFile() {
            try {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.FileName = "";
                openFileDialog.Filter = "XML Files (*.xml)|*.xml";

                if (openFileDialog.ShowDialog() == true) {
                    // Only the path is stored. The file is first read when AddDevice creates a
                    // device, and a bad file is reported there in the log panel.
                    Settings.Instance.DefaultParametersPath = openFileDialog.FileName;
                }
            } catch {
                MessageBox.Show("Произошла ошибка при открытии файла. Проверьте правильноть выбора и попробуйте снова!", "Ошибка открытия файла", MessageBoxButton.OK);
            }
        }
        public async void OpenFile()
        {
            // Если сбор данных запущен, он останавливается
            if (isDataCollecting)
            {
                await mnuStartStopCollectData_Click();
            }

            // создаем новый диалог открытия файла
            //      выводим диалог открытия файла на экран
            //              если файл выбран - метод выполняет десериализацию файла конфигурации и записывает его в lastFileName
            // Если же выбрать файл не получится, то будет выведено на экран сообщение о неподдерживаемом формате файла.
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.FileName = "";
                openFileDialog.Filter = "XML Files (*.xml)|*.xml";

                if (openFileDialog.ShowDialog() == true)
                {
                    // LoadFileWithSettings catches and logs its own load errors, so the catch
                    // below mainly covers dialog failures.
                    LoadFileWithSettings(openFileDialog.FileName);
                }
            } catch
            {
                MessageBox.Show("Произошла ошибка при открытии файла. Проверьте правильноть выбора и попробуйте снова!", "Ошибка открытия файла", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Стирает из памяти путь к последнему файлу конфигурации.
        /// </summary>
        private void LastOpenFileClean()
        {
            // With an empty path, SaveFile goes to the save-as dialog, and LoadFileOnStart fails
            // to open a file and writes the load error to the log panel.
            Settings.Instance.lastFileName = "";
        }

        /// <summary>
        /// Метод для открытия файла конфигурации и заполнения коллекции устройств, считанными из файла данными.
        /// </summary>
        /// <param name="filePath">Аргумент получает путь к файлу</param>
        private void LoadFileWithSettings(string filePath)
        {
            // Получаем из файла конфигурации коллекцию устройств, 
            try
            {
                XmlSerializer deSer = new XmlSerializer(typeof(List<ModBusDevice>));
                // The file is opened before the list is cleared, so a missing or locked file
                // leaves the current devices in place. A file that opens but fails to deserialize
                // has already cleared the list, leaving it empty.
                using (FileStream file = new FileStream(filePath, FileMode.Open)) {

                    DeviceCollection.devices.Clear();

                    //Наименование параметра может принимать значение null, например если загружаемый файл был создан в более старой версии программы.
                    foreach (ModBusDevice device in (List<ModBusDevice>)deSer.Deserialize(file)) {
                        DeviceCollection.devices.Add(device);
                    }
                    // The path is remembered only after every device was added.
                    Settings.Instance.lastFileName = filePath;
                }
            } catch (Exception) {
                LogToLogPanel("Ошибка при загрузке настроек!");
            }
            
        }

        /// <summary>
        /// Метод для сохранения файла в последнюю директорию сохранения.
        /// Если директория не определена, происходит вызов <see cref="SaveFileAs()"/> для указания пути сохранения.
        /// </summary>
        private void SaveFile()
        {
            // A null path also passes this test. File.WriteAllText then throws, and the catch
            // routes the save to SaveFileAs.
            if (Settings.Instance.lastFileName != "")
            {
                try
                {
                    // Стираем данные в существующем файле
                    File.WriteAllText(Settings.Instance.lastFileName, "");
                    // Сериализуем и записываем данные в файл
                    XmlSerializer serializer = new XmlSerializer(typeof(List<ModBusDevice>));
                    TextWriter textWriter = new StreamWriter(Settings.Instance.lastFileName);
                    // The serializer is built for List<ModBusDevice>, so the devices are copied
                    // into one before writing.
                    List<ModBusDevice> devices = new List<ModBusDevice>(DeviceCollection.devices);

                    serializer.Serialize(textWriter, devices);

                    textWriter.Close();
                }
                catch (Exception)
                {
                    // Any failure while writing to the remembered path falls back to asking the
                    // user for a new path.
                    SaveFileAs();
                }
            }
            else
            {
                SaveFileAs();
            }
        }

        /// <summary>
        /// Вызывает диалоговое окно сохранения для указания директории сохранения и имени конечного файла конфигурации.
        /// </summary>
        private void SaveFileAs()
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "XML Files (*.xml)|*.xml";
            // Cancel leaves the file, the remembered path and the device list untouched.
            if (saveFileDialog.ShowDialog() == true)
            {
                File.WriteAllText(saveFileDialog.FileName, "");
                // Recorded before serialization, so later SaveFile calls write to this file.
                Settings.Instance.lastFileName = saveFileDialog.FileName;
                XmlSerializer serializer = new XmlSerializer(typeof(List<ModBusDevice>));
                if (saveFileDialog.FileName.Trim() != "")
                {
                    TextWriter textWriter = new StreamWriter(saveFileDialog.FileName);
                    List<ModBusDevice> devices = new List<ModBusDevice>(DeviceCollection.devices);
                    
                    serializer.Serialize(textWriter, devices);
                    textWriter.Close();
                }
            }
        }
        #endregion
        #endregion

        #region Кнопка начала и окончания работы запуска сбора данных
        /// <summary>
        /// Кнопка начала и окончания работы запуска сбора данных
        /// </summary>
        private RelayCommand collectDataCommand;

        public RelayCommand CollectDataCommand {
            get {
                return collectDataCommand ??
                    (collectDataCommand = new RelayCommand(async obj => {
                        await mnuStartStopCollectData_Click();
                    }));
            }
        }

        /// <summary>
        /// Проверяет устройства на одинаковые префиксы логгирования
        /// </summary>
        /// <returns>bool(true/false)</returns>
        private bool IsAnyLogPrefixSameCheck()
        {
            // Returns true only when no two devices share a logFileName, and false otherwise.
            // Example: Log1, Log1, Log2 forms a group of count 2, so the result is false. An empty
            // device list gives true. Matching uses default string equality, so Log1 and log1
            // count as different.
            List<string> prefixes = new List<string>();
            foreach(ModBusDevice dev in DeviceCollection.devices)
            {
                prefixes.Add(dev.logFileName);
            }
            var groups = from x in prefixes
                         group x by x into g
                         let count = g.Count()
                         orderby count descending
                         select new { Value = g.Key, Count = count };

            // Ordering by count puts a repeated prefix first, so the first group with a count
            // above 1 decides the answer.
            foreach (var z in groups)
            {
                if (z.Count > 1)
                {
                    return false;
                }
            }
            return true;
        }

        public void SetDeviceDelay(ObservableRangeCollection<ModBusDevice> devices)
        {
        }

        /// <summary>
        /// Стартует и останавливает сбор данных
        /// </summary>
        private async Task mnuStartStopCollectData_Click()
        {
            // The whole toggle runs on a thread-pool thread. UI collections are filled inside
            // Dispatcher.Invoke in GetDevicesInformation and showWidgets, while MessageBox and
            // LogToLogPanel are called straight from this thread.
            await Task.Run(() =>
           {
               // The prefix check guards both branches. With a repeated prefix neither start nor
               // stop runs, and only isDataCollecting is cleared.
               if (IsAnyLogPrefixSameCheck())
               {
                   if (!isDataCollecting)
                   {
                       // Every device must have a deviceType. The first device without one aborts
                       // the start before any device is subscribed or connected.
                       foreach (ModBusDevice device in DeviceCollection.devices) {
                           if (device.deviceType != null) {

                           } else {
                               MessageBox.Show("У устройства < " + device.name + " > не определен тип устройства! Чтение не возможно!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                               LogToLogPanel("У устройства <" + device.name + "> не определен тип устройства! Чтение не возможно!");
                               return;
                           }
                       }

                        LogToLogPanel("Сбор данных запущен пользователем");

                        bool isAnyDeviceConnected = false;

                        for (int i = 0; i < DeviceCollection.devices.Count; i++)
                        {

                            // Devices without parameters are logged and skipped: they are neither
                            // subscribed nor connected.
                            if (DeviceCollection.devices[i].parameters.Count == 0)
                            {
                                LogToLogPanel("В устройстве <" + DeviceCollection.devices[i].name + "> не ни одного параметра! Чтение не возможно!");
                                continue;
                            }

                            // Removing before adding keeps exactly one subscription per device
                            // across repeated starts. Removing a handler that is not attached does
                            // nothing.
                            DeviceCollection.devices[i].PropertyChanged -= new PropertyChangedEventHandler(deviceConnectionStatusChanged);
                            DeviceCollection.devices[i].PropertyChanged += new PropertyChangedEventHandler(deviceConnectionStatusChanged);

                                //Колбэк для получения сообщения об ошибках чтения устройств
                            DeviceCollection.devices[i].LastErrorChanged -= new PropertyChangedEventHandler(deviceErrorChanged);
                            DeviceCollection.devices[i].LastErrorChanged += new PropertyChangedEventHandler(deviceErrorChanged);

                            // These values are copied into each device at every start, so changes
                            // made in the settings take effect only on the next start.
                            DeviceCollection.devices[i].reconnectInterval = Settings.Instance.reconnectionInterval;
                            DeviceCollection.devices[i].maxReadErrors = Settings.Instance.maxReconnectionTimes;
                            DeviceCollection.devices[i].SendToTemoteServer = Settings.Instance.sendToRemoteServer;
                            DeviceCollection.devices[i].RemoteServerLogin = Settings.Instance.remoteServerLogin;
                            DeviceCollection.devices[i].RemoteServerPassword = Settings.Instance.remoteServerPassword;
                            // Connect receives the shared collection and ConfigForReport. Its
                            // result decides whether this device counts toward
                            // isAnyDeviceConnected.
                            bool isConnected = DeviceCollection.devices[i].Connect(DeviceCollection, ConfigForReport);

                            if (isConnected)
                            {
                                isAnyDeviceConnected = true;
                            }
                            else
                            {
                                // A device that fails its first connect is disconnected again, and
                                // the remaining devices still try to connect.
                                isConnected = DeviceCollection.devices[i].disconnect(true);
                                LogToLogPanel("Ошибка подключения при первом старте, сбор данных остановлен " + DeviceCollection.devices[i].name);
                            }

                        }
                        if (isAnyDeviceConnected)                // проверяем наличие хотя бы одного подключенного устройства
                        {
                            // The name lists and widgets are rebuilt first. Both flags are raised
                            // only when at least one device connected.
                            GetDevicesInformation();
                            showWidgets();
                            isDataCollecting = true;
                            IsChartCollectingRequired = true;
                        }
                        else
                        {
                            LogToLogPanel("Ни одного подключенного устройства. Обработка прервана!");
                        }
                    }
                   else
                   {
                        LogToLogPanel("Сбор данных остановлен пользователем");
                        // Each device is disconnected first, then each shared port connection in
                        // DeviceCollection.connections, and finally stopAllConnections runs.
                        for (int i = 0; i < DeviceCollection.devices.Count; i++)
                        {
                            bool isDisconncted = DeviceCollection.devices[i].disconnect(true);
                        }

                        // The keys are copied into a list so that the dictionary can be walked by
                        // position, with quePorts[i] giving the key for index i.
                        List<string> quePorts = DeviceCollection.connections.Keys.ToList();
                        for (int i = 0; i < DeviceCollection.connections.Count; i++)
                        {
                            DeviceCollection.connections[quePorts[i]].Disconnect();
                        }
                        DeviceCollection.stopAllConnections();

                        // Fresh empty collections clear the dashboard. Drop finds no widgets until
                        // widgets are built again.
                        WidgetCollection = new ObservableCollection<BasicWidget>();
                        WidgetDeviceCollection = new ObservableCollection<WidgetSelectDevice>();


                        isDataCollecting = false;
                   }
               }
               else
               {
                   LogToLogPanel("У некоторых устройств одинаковый префикс файла логгирования. Измените имена и повторите попытку.");
                   isDataCollecting = false;
               }
           });
        }

        #endregion
        #region Команда начала отображения данных в графике приборов трансляции

        private RelayCommand showChartCommand;

        public RelayCommand ShowChartCommand
        {
            get
            {
                return showChartCommand ??
                    (showChartCommand = new RelayCommand(obj =>
                    {
                        ShowChart();
                    }));
            }
        }
        private async void ShowChart() {
            // The flag is raised before the trace starts, because TraceDataOnChartNew's loop runs
            // only while it is true.
            IsChartCollectingRequired = true;
            // TraceDataOnChartNew is async void, so this task ends at its first await while the
            // sampling loop goes on in its own task.
            await Task.Run(() => {
                TraceDataOnChartNew();
            });
        }
        #endregion

        #region Команда завершения отображения данных в графике приборов трансляции
        private RelayCommand stopChartCommand;

        public RelayCommand StopChartCommand
        {
            get
            {
                return stopChartCommand ??
                    (stopChartCommand = new RelayCommand(obj =>
                    {
                        StopChart();
                    }));
            }
        }

        private void StopChart()
        {
            // The trace loop notices the cleared flag only after its current sleep, which can last
            // as long as the chosen interval, up to five minutes.
            IsChartCollectingRequired = false;
        }
        #endregion

        #region Управление вкладкой "Состояние" для трансляции данных со всех активных приборов.
        /// <summary>
        /// Dashboard tiles in display order: for each device a header tile followed by its
        /// dashboard parameters. Drop and GetIndex depend on this layout.
        /// </summary>
        public ObservableCollection<BasicWidget> WidgetCollection {
            get => _widgetCollection;
            set => Set(ref _widgetCollection, value);

        }

        /// <summary>
        /// One selector entry for each device shown on the dashboard.
        /// </summary>
        public ObservableCollection<WidgetSelectDevice> WidgetDeviceCollection {
            get => _widgetDeviceCollection;
            set => Set(ref _widgetDeviceCollection, value);

        }

        private ObservableCollection<BasicWidget> _widgetCollection;

        private ObservableCollection<WidgetSelectDevice> _widgetDeviceCollection;

        /// <summary>
        /// Обработчик события изменения коллекции WidgetCollection
        /// </summary>
        private void onWidgetCollectionChanged(object sender, EventArgs e) {
        }

        // Реализация команды showWidgetsCommand
        private RelayCommand showWidgetsCommand;

        public RelayCommand ShowWidgetsCommand
        {
            get
            {
                return showWidgetsCommand ??
                    (showWidgetsCommand = new RelayCommand(obj =>
                    {
                        showPreWidgets();
                    }));
            }
        }

        /// <summary>
        /// Rebuilds the dashboard for connected devices only. Dispatcher.Invoke runs the body on
        /// the UI thread and blocks the caller until it finishes, so a caller on the collection
        /// task waits for the rebuild.
        /// </summary>
        private void showWidgets() {
            Application.Current.Dispatcher.Invoke(new Action(() => {
                cleanWidgets();

                System.Windows.Controls.TabControl tabControl = new System.Windows.Controls.TabControl();

                tabControl.Width = 500;
                tabControl.Height = 500;

                foreach (SMLoggerFree.Data.ModBusDevice device in DeviceCollection.devices) {
                    if (device.isConnected) {
                        // Each device gets one selector entry and one header tile, built from its
                        // first parameter through the constructor that takes an empty string, then
                        // a tile for each parameter with displayDashboard. A device with no
                        // parameters gets a selector entry but no tiles.
                        bool parameterAdded = false;
                        WidgetDeviceCollection.Add(new WidgetSelectDevice(device));
                        foreach (SMLoggerFree.Data.ModBusParameter parameter in device.parameters) {
                            if (!parameterAdded) {
                                WidgetCollection.Add(new BasicWidget(device, parameter, "", device.updateInterval));
                                parameterAdded = true;
                            }
                            if (parameter.displayDashboard) {
                                WidgetCollection.Add(new BasicWidget(device, parameter, device.updateInterval));
                            }                          
                        }
                        parameterAdded = false;
                    }
                }
                // Remove then add leaves exactly one handler attached to the collection.
                WidgetCollection.CollectionChanged -= new NotifyCollectionChangedEventHandler(onWidgetCollectionChanged);
                WidgetCollection.CollectionChanged += new NotifyCollectionChangedEventHandler(onWidgetCollectionChanged);
            }));
        }

        /// <summary>
        /// Same layout as showWidgets, but for every device whether connected or not.
        /// ShowWidgetsCommand calls it.
        /// </summary>
        private void showPreWidgets() {
            Application.Current.Dispatcher.Invoke(new Action(() => {
                cleanWidgets();

                System.Windows.Controls.TabControl tabControl = new System.Windows.Controls.TabControl();

                tabControl.Width = 500;
                tabControl.Height = 500;

                foreach (SMLoggerFree.Data.ModBusDevice device in DeviceCollection.devices) {
                    bool parameterAdded = false;
                    WidgetDeviceCollection.Add(new WidgetSelectDevice(device));
                    foreach (SMLoggerFree.Data.ModBusParameter parameter in device.parameters) {
                        if (!parameterAdded) {
                            WidgetCollection.Add(new BasicWidget(device, parameter, "", device.updateInterval));
                            parameterAdded = true;
                        }
                        if (parameter.displayDashboard) {
                            WidgetCollection.Add(new BasicWidget(device, parameter, device.updateInterval));
                        }
                    }
                    parameterAdded = false;    
                }
                WidgetCollection.CollectionChanged -= new NotifyCollectionChangedEventHandler(onWidgetCollectionChanged);
                WidgetCollection.CollectionChanged += new NotifyCollectionChangedEventHandler(onWidgetCollectionChanged);
            }));
        }

        /// <summary>
        /// Replaces the collections rather than clearing them, so the bindings receive new objects
        /// through Set and old handlers stay with the old collections.
        /// </summary>
        private void cleanWidgets() {
            WidgetDeviceCollection = new ObservableCollection<WidgetSelectDevice>();
            WidgetCollection = new ObservableCollection<BasicWidget>();
        }
        #endregion

        #endregion
    #endregion
    #region Для UI элементов во вкладке трансляции данных

        /// <summary>
        /// Bounds and steps for the live chart's axes; each setter raises change notification.
        /// </summary>
        private double _axisMax = 100;
        private double _axisMin = 0;

        private double _axisStep = 40;
        private double _axisUnit = 5;

        private double _axisMaxY = 100;
        private double _axisMinY = 0;

        public double AxisMax {
            get => _axisMax;
            set => Set(ref _axisMax, value);
        }

        public double AxisMin {
            get => _axisMin;
            set => Set(ref _axisMin, value);
        }

        public double AxisMaxY {
            get => _axisMaxY;
            set => Set(ref _axisMaxY, value);
        }

        public double AxisMinY {
            get => _axisMinY;
            set => Set(ref _axisMinY, value);
        }

        public double AxisStep {
            get => _axisStep;
            set => Set(ref _axisStep, value);
        }

        public double AxisUnit {
            get => _axisUnit;
            set => Set(ref _axisUnit, value);
        }

        private string _selectedDevice;

        public string SelectedDevice {
            get => _selectedDevice;
            set => Set(ref _selectedDevice, value);
        }

        /// <summary>
        /// Interval labels offered to the user. Each must be a key in DeltaValues, because the
        /// trace loop looks the selected label up there.
        /// </summary>
        public ObservableCollection<string> AvailiableDeltas { get; set; } = 
            new ObservableCollection<string>(deltas);
        
        /// <summary>
        /// Seconds per sample for each label. These values also set the one-hour point cap in the
        /// trace loop: 3600 divided by the value.
        /// </summary>
        public Dictionary<string, int> DeltaValues = new Dictionary<string, int>()
        {
            {"5 сек", 5 },
            {"30 сек", 30 },
            {"1 мин", 60 },
            {"5 мин", 300 }
        };

        /// <summary>
        /// Default interval label; it must match a DeltaValues key.
        /// </summary>
        private string _selectedDeltaMeasure = "5 сек";

        public string SelectedDeltaMeasure {
            get => _selectedDeltaMeasure;
            set => Set(ref _selectedDeltaMeasure, value);
        }

        private string _selectedParameter;

        public string SelectedParameter {
            get => _selectedParameter;
            set => Set(ref _selectedParameter, value);
        }

        private string _labelOnChart;

        public string LabelOnChart {
            get => _labelOnChart;
            set => Set(ref _labelOnChart, value);
        }

        private int _trend;

        /// <summary>
        /// ChartValues holder whose public setter raises change notification for ChartValuesData by
        /// hand.
        /// </summary>
        private ChartValues<MeasureModel> chartValuesData { get; set; }
        public ChartValues<MeasureModel> ChartValuesData {
            get { return chartValuesData; }
            set {
                chartValuesData = value;

                OnPropertyChanged("ChartValuesData");
            }
        }

        /// <summary>
        /// True while a trace loop runs. TraceDataOnChartNew uses it to stop an earlier loop before
        /// the new one starts.
        /// </summary>
        private bool isTraceActive = false;

        public bool IsTraceActive {
            get => isTraceActive;
            set => Set(ref isTraceActive, value);
        }

        private DataPoint minValueForTranslation;

        /// <summary>
        /// First sample of the current trace, captured before the loop starts.
        /// </summary>
        public DataPoint MinValueForTranslation {
            get => minValueForTranslation;
            set => Set( ref minValueForTranslation, value);
        }

        /// <summary>
        /// Samples the current value of the selected parameter into DataPointsTranslation at the
        /// selected interval until IsChartCollectingRequired is cleared. The device and parameter
        /// are looked up by the names held in SelectedDevice and SelectedParameter.
        /// </summary>
        private async void TraceDataOnChartNew() {
            // чтобы не вылетало исключение из-за функции Clear(),
            // но список и так должен быть пустой)
            
            try {
                DataPointsTranslation = new ObservableCollection<DataPoint>();
                ModBusDevice targetDevice = new ModBusDevice();
                // Every device is checked without stopping early, so when names repeat, the last
                // matching device is traced.
                foreach(ModBusDevice device in DeviceCollection.devices) {
                    if (device.name == SelectedDevice) targetDevice = device;
                }
                

                // When no device matched, targetDevice is still the empty device created above,
                // and this check runs on it.
                if (targetDevice.name == null) {
                    MessageBox.Show("Не найдено устройство! Повторите попытку.", "Ошибка!");
                    return;
                }

                ObservableCollection<DataPoint> test = new ObservableCollection<DataPoint>();

                // Find returns null when no parameter has the selected name. Reading .name then
                // throws, and the outer catch shows the error message.
                ModBusParameter tracableData = targetDevice.parameters.Find(x => x.name == SelectedParameter);
                LabelOnChart = tracableData.name;

                MinValueForTranslation = new DataPoint(DateTimeAxis.ToDouble(DateTime.Now), Convert.ToDouble(tracableData.stringValue));

                await Task.Run(() => {


                    // An earlier trace is asked to stop by clearing the flag. The points are then
                    // cleared, and the flag is raised again after two seconds.
                    if (IsTraceActive) {
                        IsChartCollectingRequired = false;
                        DataPointsTranslation.Clear();
                        Thread.Sleep(2000);
                        IsChartCollectingRequired = true;

                    }

                    while (IsChartCollectingRequired) {
                        IsTraceActive = true;
                        DateTime now = DateTime.Now;
                        try {
                            // Each tick, on the UI thread, a point goes into the local test
                            // collection and DataPointsTranslation is pointed at it, so the chart
                            // sees one growing collection. Failures here are swallowed and the
                            // loop goes on.
                            Application.Current.Dispatcher.Invoke(new Action(() => {
                                test.Add(new DataPoint(DateTimeAxis.ToDouble(now), Convert.ToDouble(tracableData.stringValue)));
                                DataPointsTranslation = test;
                                OnPropertyChanged2("DataPointsTranslation");
                            }));
                        } catch (Exception) {

                        }
                        

                        // If the flag was cleared during this tick, the shown points are emptied
                        // at once.
                        if (!IsChartCollectingRequired)
                            Application.Current.Dispatcher.Invoke(new Action(() => {
                                DataPointsTranslation.Clear();

                            }));

                        // The interval is read on every tick, so changing SelectedDeltaMeasure
                        // changes the spacing from the next sample on.
                        Thread.Sleep(DeltaValues[SelectedDeltaMeasure] * 1000);

                        // Keeps about one hour of points: 3600 / 5 = 720 at five seconds, 120 at
                        // 30 seconds, 60 at one minute and 12 at five minutes. Only the oldest
                        // point is removed per tick, so after a switch to a longer interval the
                        // list shrinks one point at a time.
                        if (DataPointsTranslation.Count > 3600 / DeltaValues[SelectedDeltaMeasure])
                            Application.Current.Dispatcher.Invoke(new Action(() => {
                                DataPointsTranslation.RemoveAt(0);
                            }));
                            
                        
                    }
                    // Reached only after the flag is cleared. Clearing IsTraceActive lets the next
                    // trace skip the stop step.
                    IsTraceActive = false;
                });
            } catch (Exception) {
                MessageBox.Show("Произошла ошибка при создании графика трансляции!", "Ошибка");
            }
        }

        #region Команды для обновлениия списка устройств и параметров
        private RelayCommand getDevicesInfoCommand;

        public RelayCommand GetDevicesInfoCommand {
            get {
                return getDevicesInfoCommand ??
                    (getDevicesInfoCommand = new RelayCommand(obj => {
                        GetDevicesInformation();
                    }));
            }
        }

        private RelayCommand getParametersInfoCommand;

        public RelayCommand GetParametersInfoCommand {
            get {
                return getParametersInfoCommand ??
                    (getParametersInfoCommand = new RelayCommand(obj => {
                        GetParametersInformation();
                    }));
            }
        }

        /// <summary>
        /// Fills the parameter choices for the device selected by name. With no match, the choices
        /// stay empty.
        /// </summary>
        public void GetParametersInformation() {
            Application.Current.Dispatcher.Invoke(new Action(() => {
                DeviceParameters.Clear();

                ModBusDevice device = DeviceCollection.devices.FirstOrDefault(x => x.name == SelectedDevice);
                if (device == null) return;

                foreach (ModBusParameter parameter in device.parameters) {
                    // A name is added only once even if the device lists that parameter twice.
                    if (!DeviceParameters.Contains(parameter.name)) {
                        DeviceParameters.Add(parameter.name);
                    }
                }
            }));
        }

        /// <summary>
        /// Rebuilds the device-name choices and fills DeviceParameters with all parameters of each
        /// distinctly named device; when two devices share a name, only the first one's parameters
        /// are listed. The body runs on the UI thread through Dispatcher.Invoke, so the collection
        /// task can call it.
        /// </summary>
        public void GetDevicesInformation() {
            Application.Current.Dispatcher.Invoke(new Action(() => {
                DeviceNames.Clear();
                DeviceParameters.Clear();


                foreach (ModBusDevice device in DeviceCollection.devices) {
                    if (!DeviceNames.Contains(device.name)) {
                        DeviceNames.Add(device.name);
                        foreach (ModBusParameter parameter in device.parameters) {
                            DeviceParameters.Add(parameter.name);
                        }
                    }
                }
            }));
        }
        #endregion
        #region Методы для анимирования графиков
        /// <summary>
        /// Sets a one-hour window ending one second after now, in ticks. For now at tick T, AxisMin
        /// is T - 36 000 000 000 and AxisMax is T + 10 000 000.
        /// </summary>
        private void SetAxisLimits(DateTime now) {
            AxisMax = now.Ticks + TimeSpan.FromSeconds(1).Ticks;
            AxisMin = now.Ticks - TimeSpan.FromHours(1).Ticks;
        }

        /// <summary>
        /// Frames the Y axis around one value. 0 gives -1 to 1. Above 1 it adds and subtracts 40
        /// percent, so 50 gives 30 to 70. Below 1 it adds and subtracts twice the value, so 0.5
        /// gives -0.5 to 1.5. Exactly 1 matches no branch and leaves the limits as they were.
        /// </summary>
        private void SetAxisLimitsY(double value) {
            if (value == 0) {
                AxisMaxY = 1;
                AxisMinY = -1;
            } else if (value > 1) {
                AxisMaxY = value + (value / 100 * 40);
                AxisMinY = value - (value / 100 * 40);
            } else if (value < 1) {
                AxisMaxY = value + (value / 100 * 200);
                AxisMinY = value - (value / 100 * 200);
            }
        }
        #endregion

        #endregion
    #endregion

    #region Файловая трансляция
        /// <summary>
        /// Visibility flags for the six file-chart series, all shown at first.
        /// </summary>
        private bool paramVisibility1 = true;
        public bool ParamVisibility1 {
            get => paramVisibility1;
            set => Set(ref paramVisibility1, value);
        }

        private bool paramVisibility2 = true;
        public bool ParamVisibility2 {
            get => paramVisibility2;
            set => Set(ref paramVisibility2, value);
        }

        private bool paramVisibility3 = true;
        public bool ParamVisibility3 {
            get => paramVisibility3;
            set => Set(ref paramVisibility3, value);
        }

        private bool paramVisibility4 = true;
        public bool ParamVisibility4 {
            get => paramVisibility4;
            set => Set(ref paramVisibility4, value);
        }

        private bool paramVisibility5 = true;
        public bool ParamVisibility5 {
            get => paramVisibility5;
            set => Set(ref paramVisibility5, value);
        }

        private bool paramVisibility6 = true;
        public bool ParamVisibility6 {
            get => paramVisibility6;
            set => Set(ref paramVisibility6, value);
        }

        /// <summary>
        /// Axis bounds and steps for the file charts; each setter raises change notification.
        /// </summary>
        private double _axisMaxFile = 100;
        private double _axisMinFile = 0;
        private double _axisMinFileVisible = 0;

        private double _axisStepFile = 40;
        private double _axisUnitFile = 5;
        
        public double AxisMaxFile {
            get => _axisMaxFile;
            set => Set(ref _axisMaxFile, value);
        }

        public double AxisMinFile {
            get => _axisMinFile;
            set => Set(ref _axisMinFile, value);
        }

        public double AxisMinFileVisible {
            get => _axisMinFileVisible;
            set => Set(ref _axisMinFileVisible, value);
        }

        public double AxisStepFile {
            get => _axisStepFile;
            set => Set(ref _axisStepFile, value);
        }

        public double AxisUnitFile {
            get => _axisUnitFile;
            set => Set(ref _axisUnitFile, value);
        }
        private string _labelOnChartFile;
        public string LabelOnChartFile {
            get => _labelOnChartFile;
            set => Set(ref _labelOnChartFile, value);
        }

        private ChartValues<MeasureModel> chartValuesDataFile { get; set; }
        public ChartValues<MeasureModel> ChartValuesDataFile {
            get { return chartValuesDataFile; }
            set {
                chartValuesDataFile = value;
                OnPropertyChanged("ChartValuesDataFile");
            }
        }

        /// <summary>
        /// Column names from the first CSV's header, without the date/time column; filled by
        /// OpenFileForTracing.
        /// </summary>
        public ObservableCollection<string> DeviceParametersForFileTracing { get; set; } = 
            new ObservableCollection<string>();

        /// <summary>
        /// Column names from the second CSV's header, filled by OpenFileForTracingSecond.
        /// </summary>
        public ObservableCollection<string> DeviceParametersForFileTracingSecond { get; set; } =
            new ObservableCollection<string>();

        /// <summary>
        /// Starts true; SwitchToTracingFromFile flips it.
        /// </summary>
        private bool selectUiForFile = true;
        public bool SelectUiForFile {
            get => selectUiForFile;
            set => Set(ref selectUiForFile, value);
        }

        /// <summary>
        /// Full path of the second CSV, read by ShowChartFromFileNewSecond.
        /// </summary>
        private string dataSetFileNameSecond;
        public string DataSetFileNameSecond {
            get => dataSetFileNameSecond;
            set => Set(ref dataSetFileNameSecond, value);
        }

        /// <summary>
        /// Name of the second CSV without its folder, taken from SafeFileName.
        /// </summary>
        private string dataSetFileNameRealSecond;
        public string DataSetFileNameRealSecond {
            get => dataSetFileNameRealSecond;
            set => Set(ref dataSetFileNameRealSecond, value);
        }

        /// <summary>
        /// Full path of the first CSV, read by ShowChartFromFileNew.
        /// </summary>
        private string dataSetFileName;
        public string DataSetFileName {
            get => dataSetFileName;
            set => Set(ref dataSetFileName, value);
        }

        /// <summary>
        /// Name of the first CSV without its folder.
        /// </summary>
        private string dataSetFileNameReal;
        public string DataSetFileNameReal {
            get => dataSetFileNameReal;
            set => Set(ref dataSetFileNameReal, value);
        }

        /// <summary>
        /// This selection and the ones suffixed 1 and 2 pick the first file's three series.
        /// ShowChartFromFileNew turns them into column indices by matching header names.
        /// </summary>
        private string _selectedParameterForFileTracing;

        public string SelectedParameterForFileTracing {
            get => _selectedParameterForFileTracing;
            set => Set(ref _selectedParameterForFileTracing, value);
        }

        private string _selectedParameterForFileTracing1;

        public string SelectedParameterForFileTracing1 {
            get => _selectedParameterForFileTracing1;
            set => Set(ref _selectedParameterForFileTracing1, value);
        }

        private string _selectedParameterForFileTracing2;

        public string SelectedParameterForFileTracing2 {
            get => _selectedParameterForFileTracing2;
            set => Set(ref _selectedParameterForFileTracing2, value);
        }

        private string _selectedParameterForFileTracing3;

        public string SelectedParameterForFileTracing3 {
            get => _selectedParameterForFileTracing3;
            set => Set(ref _selectedParameterForFileTracing3, value);
        }

        /// <summary>
        /// The selections suffixed 3 to 5 serve the second file in ShowChartFromFileNewSecond.
        /// </summary>
        private string _selectedParameterForFileTracing4;

        public string SelectedParameterForFileTracing4 {
            get => _selectedParameterForFileTracing4;
            set => Set(ref _selectedParameterForFileTracing4, value);
        }

        private string _selectedParameterForFileTracing5;

        public string SelectedParameterForFileTracing5 {
            get => _selectedParameterForFileTracing5;
            set => Set(ref _selectedParameterForFileTracing5, value);
        }


        #region RelayCommands for FTracer tab

        private RelayCommand changeUiForTracingFromFileCommand;

        public RelayCommand ChangeUiForTracingFromFileCommand {
            get {
                return changeUiForTracingFromFileCommand ??
                    (changeUiForTracingFromFileCommand = new RelayCommand(obj => {
                        SwitchToTracingFromFile();
                    }));
            }
        }

        private RelayCommand openFileForTracingCommand;

        public RelayCommand OpenFileForTracingCommand {
            get {
                return openFileForTracingCommand ??
                    (openFileForTracingCommand = new RelayCommand(obj => {
                        OpenFileForTracing();
                    }));
            }
        }

        private RelayCommand openFileForTracingSecondCommand;

        public RelayCommand OpenFileForTracingSecondCommand {
            get {
                return openFileForTracingSecondCommand ??
                    (openFileForTracingSecondCommand = new RelayCommand(obj => {
                        OpenFileForTracingSecond();
                    }));
            }
        }


        private RelayCommand showChartFromFileCommand;

        public RelayCommand ShowChartFromFileCommand {
            get {
                return showChartFromFileCommand ??
                    (showChartFromFileCommand = new RelayCommand(obj => {
                        ShowChartFromFileNew();
                    }));
            }
        }

        private RelayCommand showChartFromFileSecondCommand;

        public RelayCommand ShowChartFromFileSecondCommand {
            get {
                return showChartFromFileSecondCommand ??
                    (showChartFromFileSecondCommand = new RelayCommand(obj => {
                        ShowChartFromFileNewSecond();
                    }));
            }
        }

        private RelayCommand clearParameterOneCommand;
        public RelayCommand ClearParameterOneCommand {
            get {
                return clearParameterOneCommand ??
                    (clearParameterOneCommand = new RelayCommand(obj => {
                        ClearParameterOne();
                    }));
            }
        }

        private RelayCommand clearParameterTwoCommand;
        public RelayCommand ClearParameterTwoCommand {
            get {
                return clearParameterTwoCommand ??
                    (clearParameterTwoCommand = new RelayCommand(obj => {
                        ClearParameterTwo();
                    }));
            }
        }

        private RelayCommand clearParameterThreeCommand;
        public RelayCommand ClearParameterThreeCommand {
            get {
                return clearParameterThreeCommand ??
                    (clearParameterThreeCommand = new RelayCommand(obj => {
                        ClearParameterThree();
                    }));
            }
        }

        private RelayCommand clearParameterFourCommand;
        public RelayCommand ClearParameterFourCommand {
            get {
                return clearParameterFourCommand ??
                    (clearParameterFourCommand = new RelayCommand(obj => {
                        ClearParameterFour();
                    }));
            }
        }

        private RelayCommand clearParameterFiveCommand;
        public RelayCommand ClearParameterFiveCommand {
            get {
                return clearParameterFiveCommand ??
                    (clearParameterFiveCommand = new RelayCommand(obj => {
                        ClearParameterFive();
                    }));
            }
        }

        private RelayCommand clearParameterSixCommand;
        public RelayCommand ClearParameterSixCommand {
            get {
                return clearParameterSixCommand ??
                    (clearParameterSixCommand = new RelayCommand(obj => {
                        ClearParameterSix();
                    }));
            }
        }

        #endregion

        /// <summary>
        /// Setting a selection to null makes the header search skip it, so its column index stays 0
        /// and its series is dropped.
        /// </summary>
        private void ClearParameterOne() {
            SelectedParameterForFileTracing = null;
        }

        private void ClearParameterTwo() {
            SelectedParameterForFileTracing1 = null;
        }

        private void ClearParameterThree() {
            SelectedParameterForFileTracing2 = null;
        }

        private void ClearParameterFour() {
            SelectedParameterForFileTracing3 = null;
        }

        private void ClearParameterFive() {
            SelectedParameterForFileTracing4 = null;
        }

        private void ClearParameterSix() {
            SelectedParameterForFileTracing5 = null;
        }

        /// <summary>
        /// First plotted point of the first file's chart, set by TraceDataFromFileNew.
        /// </summary>
        private DataPoint minValueForFile;

        public DataPoint MinValueForFile {
            get => minValueForFile;
            set => Set(ref minValueForFile, value);
        }

        /// <summary>
        /// First plotted point of the second file's chart, set by TraceDataFromFileNewSecond.
        /// </summary>
        private DataPoint minValueForFileSecond;

        public DataPoint MinValueForFileSecond {
            get => minValueForFileSecond;
            set => Set(ref minValueForFileSecond, value);
        }

        /// <summary>
        /// Метод обработки csv файла и вывода данных на экран
        /// </summary>
        public void ShowChartFromFileNew()
        {
            // Index 0 means not selected. Column 0 holds each row's timestamp, so no series is
            // ever read from it.
            int parameterIndex = 0;
            int parameterIndexSecond = 0;
            int parameterIndexThird = 0;

            // Новый поток для обработки данных из файла.
            Task.Run(() =>
            {
                try
                {
                    // Пытаемся найти индексы всех выбранных параметров/////////////
                    using (StreamReader reader = new StreamReader(DataSetFileName, Encoding.Default))
                    {

                        int numIndex= 0;

                        // Only the header line is read here. A file with no lines makes ReadLine
                        // return null, and Split then throws into the catch.
                        string[] readHeader = reader.ReadLine().Split(';');

                        numIndex = readHeader.Length;
                        // Exact, case-sensitive header match; a name that appears in several
                        // columns resolves to the last one.
                        for(int i = 0; i < readHeader.Length; i++) {
                            if (SelectedParameterForFileTracing == readHeader[i] && SelectedParameterForFileTracing != null) {
                                parameterIndex = i;
                            }
                            if (SelectedParameterForFileTracing1 == readHeader[i] && SelectedParameterForFileTracing1 != null) {
                                parameterIndexSecond = i;
                            }
                            if (SelectedParameterForFileTracing2 == readHeader[i] && SelectedParameterForFileTracing2 != null) {
                                parameterIndexThird = i;
                            }

                        }
                    }
                    //////////////////////////////////////////////
                    var allLines = File.ReadLines(DataSetFileName, Encoding.Default);
                    // All lines but the header, kept as an array because each selected column
                    // walks the rows again.
                    var dataColumns = allLines.Where((val, idx) => idx != 0).ToArray();

                    Dictionary<int, List<DataPoint>> foundParameters = new Dictionary<int, List<DataPoint>>();

                    List<MeasureModel> valueList = new List<MeasureModel>();
                    List<DataPoint> valueList0 = new List<DataPoint>();
                    List<DataPoint> valueList1 = new List<DataPoint>();
                    List<DataPoint> valueList2 = new List<DataPoint>();

                    // Builds one dictionary entry per column to read, keyed by column index. With
                    // only the first selection set, the entries are that column and key 0. With
                    // the first unset, they are the second and third. Otherwise all three are
                    // used. Equal keys throw ArgumentException, so choosing nothing (key 0 twice)
                    // or one column twice ends in the error message.
                    if (parameterIndexSecond == parameterIndexThird && parameterIndexSecond == 0) {
                        foundParameters = new Dictionary<int, List<DataPoint>>() {
                            { parameterIndex, valueList0 }, { parameterIndexThird, valueList2 }
                        };
                    } else if (parameterIndexSecond == parameterIndexThird && parameterIndexThird == 0) {
                        foundParameters = new Dictionary<int, List<DataPoint>>() {
                            { parameterIndex, valueList0 }, { parameterIndexThird, valueList2 }
                        };
                    } else if (parameterIndex == 0) {
                        foundParameters = new Dictionary<int, List<DataPoint>>() {
                            { parameterIndexSecond, valueList1 }, { parameterIndexThird, valueList2 }
                        };
                    } else {
                        foundParameters = new Dictionary<int, List<DataPoint>>() {
                            { parameterIndex, valueList0 }, { parameterIndexSecond, valueList1 }, { parameterIndexThird, valueList2 }
                        };
                    }

                    //Заполняем словарь foundParameters данными с файла.
                    foreach (var kvp in foundParameters) {
                        int empty = 0; // Задел на производительность, показывает количество запихнутых точек в список.
                        // Key 0 marks an unused slot. Its list stays empty, and
                        // TraceDataFromFileNew leaves that series blank.
                        if (kvp.Key != 0) {
                            foreach (var iter in dataColumns) {
                                var splited = iter.Split(';');

                                try {
                                    // Rows with a millisecond timestamp, dd.MM.yyyy HH:mm:ss.fff,
                                    // become a point at that time. The value is parsed with the
                                    // current culture.
                                    kvp.Value.Add(
                                        new DataPoint(
                                            DateTimeAxis.ToDouble(
                                                DateTime.ParseExact(
                                                    splited[0],
                                                    "dd.MM.yyyy HH:mm:ss.fff",
                                                    CultureInfo.InvariantCulture)),
                                            Convert.ToDouble(
                                                    splited[kvp.Key]                                            
                                            )
                                        )
                                    );
                                    empty++;
                                }
                                catch (Exception)
                                {
                                    // Any failure above, in the date or in the value, lands here,
                                    // and the date is retried with minute precision, dd.MM.yyyy
                                    // HH:mm. A row whose timestamp carries seconds fails this
                                    // parse too, and that exception ends the whole load in the
                                    // outer message.
                                    double rowTime = DateTimeAxis.ToDouble(
                                                DateTime.ParseExact(
                                                    splited[0],
                                                    "dd.MM.yyyy HH:mm",
                                                    CultureInfo.InvariantCulture));
                                    // Minute-precision rows are kept only when later than the last
                                    // kept point, so one point per minute survives: rows at 10:00,
                                    // 10:00 and 10:01 give points at 10:00 and 10:01. The first
                                    // row of a column is kept whenever its date parses.
                                    if (empty != 0) {
                                        if (rowTime != kvp.Value[empty - 1].X && rowTime > kvp.Value[empty - 1].X) {

                                            kvp.Value.Add(
                                                new DataPoint(
                                                    rowTime,
                                                    Convert.ToDouble(
                                                        splited[kvp.Key]
                                                    )
                                                )
                                            );
                                            empty++;
                                        }
                                    } else {
                                        kvp.Value.Add(
                                                new DataPoint(
                                                    rowTime,
                                                    Convert.ToDouble(
                                                        splited[kvp.Key]
                                                    )
                                                )
                                            );
                                        empty++;
                                    }
                                }


                            }
                        }
                    }

                    // The filled dictionary is handed to TraceDataFromFileNew on this worker
                    // thread.
                    TraceDataFromFileNew(valueList, foundParameters);

                }
                catch (Exception)
                {
                    MessageBox.Show("Ошибка чтения данных с файла. Проверьте целостность данных и повторите попытку.", "Ошибка", 
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }

            });

        }

        /// <summary>
        /// Follows the same steps as ShowChartFromFileNew, but for the second file and
        /// SelectedParameterForFileTracing3 to 5. The way the dictionary is chosen differs below.
        /// </summary>
        public void ShowChartFromFileNewSecond() {
            int parameterIndex = 0;
            int parameterIndexSecond = 0;
            int parameterIndexThird = 0;

            // Новый поток для обработки данных из файла.
            Task.Run(() => {
                try {
                    // Пытаемся найти индексы всех выбранных параметров/////////////
                    using (StreamReader reader = new StreamReader(DataSetFileNameSecond, Encoding.Default)) {

                        int numIndex = 0;

                        string[] readHeader = reader.ReadLine().Split(';');

                        numIndex = readHeader.Length;
                        for (int i = 0; i < readHeader.Length; i++) {
                            if (SelectedParameterForFileTracing3 == readHeader[i] && SelectedParameterForFileTracing3 != null) {
                                parameterIndex = i;
                            }
                            if (SelectedParameterForFileTracing4 == readHeader[i] && SelectedParameterForFileTracing4 != null) {
                                parameterIndexSecond = i;
                            }
                            if (SelectedParameterForFileTracing5 == readHeader[i] && SelectedParameterForFileTracing5 != null) {
                                parameterIndexThird = i;
                            }

                        }
                    }
                    //////////////////////////////////////////////
                    var allLines = File.ReadLines(DataSetFileNameSecond, Encoding.Default);
                    var dataColumns = allLines.Where((val, idx) => idx != 0).ToArray();

                    Dictionary<int, List<DataPoint>> foundParameters = new Dictionary<int, List<DataPoint>>();

                    List<MeasureModel> valueList = new List<MeasureModel>();
                    List<DataPoint> valueList0 = new List<DataPoint>();
                    List<DataPoint> valueList1 = new List<DataPoint>();
                    List<DataPoint> valueList2 = new List<DataPoint>();

                    // There is no branch for an unset first selection. With the first unset and
                    // both others chosen, the else branch builds key 0, the second and the third,
                    // so the second file's first series stays blank.
                    if (parameterIndexSecond == parameterIndexThird && parameterIndexSecond == 0) {
                        foundParameters = new Dictionary<int, List<DataPoint>>() {
                            { parameterIndex, valueList0 }, { parameterIndexThird, valueList2 }
                        };
                    } else if (parameterIndexSecond == parameterIndexThird && parameterIndexThird == 0) {
                        foundParameters = new Dictionary<int, List<DataPoint>>() {
                            { parameterIndex, valueList0 }, { parameterIndexThird, valueList2 }
                        };
                    } else {
                        foundParameters = new Dictionary<int, List<DataPoint>>() {
                            { parameterIndex, valueList0 }, { parameterIndexSecond, valueList1 }, { parameterIndexThird, valueList2 }
                        };
                    }

                    //Заполняем словарь foundParameters данными с файла.
                    foreach (var kvp in foundParameters) {
                        int empty = 0; // Задел на производительность, показывает количество запихнутых точек в список.
                        if (kvp.Key != 0) {
                            foreach (var iter in dataColumns) {
                                var splited = iter.Split(';');

                                try {
                                    kvp.Value.Add(
                                        new DataPoint(
                                            DateTimeAxis.ToDouble(
                                                DateTime.ParseExact(
                                                    splited[0],
                                                    "dd.MM.yyyy HH:mm:ss.fff",
                                                    CultureInfo.InvariantCulture)),
                                            Convert.ToDouble(
                                                    splited[kvp.Key]
                                            )
                                        )
                                    );
                                    empty++;
                                } catch (Exception) {
                                    double rowTime = DateTimeAxis.ToDouble(
                                                DateTime.ParseExact(
                                                    splited[0],
                                                    "dd.MM.yyyy HH:mm",
                                                    CultureInfo.InvariantCulture));
                                    if (empty != 0) {
                                        if (rowTime != kvp.Value[empty - 1].X && rowTime > kvp.Value[empty - 1].X) {

                                            kvp.Value.Add(
                                                new DataPoint(
                                                    rowTime,
                                                    Convert.ToDouble(
                                                        splited[kvp.Key]
                                                    )
                                                )
                                            );
                                            empty++;
                                        }
                                    } else {
                                        kvp.Value.Add(
                                                new DataPoint(
                                                    rowTime,
                                                    Convert.ToDouble(
                                                        splited[kvp.Key]
                                                    )
                                                )
                                            );
                                        empty++;
                                    }
                                }


                            }
                        }
                    }

                    // The filled dictionary is handed to TraceDataFromFileNewSecond on this worker
                    // thread.
                    TraceDataFromFileNewSecond(valueList, foundParameters);

                } catch (Exception) {
                    MessageBox.Show("Ошибка чтения данных с файла. Проверьте целостность данных и повторите попытку.", "Ошибка",
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }

            });

        }

        /// <summary>
        /// Series for the file charts. DataPoints to DataPointsThird are set by
        /// TraceDataFromFileNew, and DataPointsFour to DataPointsSix by TraceDataFromFileNewSecond.
        /// Each setter raises its notification by hand.
        /// </summary>
        private IEnumerable<DataPoint> dataPoints { get; set; }
        public IEnumerable<DataPoint> DataPoints {
            get { return dataPoints; }
            set {
                dataPoints = value;

                OnPropertyChanged("DataPoints");
            }
        }

        private IEnumerable<DataPoint> dataPointsSecond { get; set; }
        public IEnumerable<DataPoint> DataPointsSecond {
            get { return dataPointsSecond; }
            set {
                dataPointsSecond = value;

                OnPropertyChanged("DataPointsSecond");
            }
        }

        private IEnumerable<DataPoint> dataPointsThird { get; set; }
        public IEnumerable<DataPoint> DataPointsThird {
            get { return dataPointsThird; }
            set {
                dataPointsThird = value;

                OnPropertyChanged("DataPointsThird");
            }
        }

        private IEnumerable<DataPoint> dataPointsFour { get; set; }
        public IEnumerable<DataPoint> DataPointsFour {
            get { return dataPointsFour; }
            set {
                dataPointsFour = value;

                OnPropertyChanged("DataPointsFour");
            }
        }

        private IEnumerable<DataPoint> dataPointsFive { get; set; }
        public IEnumerable<DataPoint> DataPointsFive {
            get { return dataPointsFive; }
            set {
                dataPointsFive = value;

                OnPropertyChanged("DataPointsFive");
            }
        }

        private IEnumerable<DataPoint> dataPointsSix { get; set; }
        public IEnumerable<DataPoint> DataPointsSix {
            get { return dataPointsSix; }
            set {
                dataPointsSix = value;

                OnPropertyChanged("DataPointsSix");
            }
        }

        private ObservableCollection<DataPoint> dataPointsTranslation { get; set; }
        /// <summary>
        /// Live-trace points; the trace loop reassigns this property on every tick.
        /// </summary>
        public ObservableCollection<DataPoint> DataPointsTranslation {
            get { return dataPointsTranslation; }
            set {
                dataPointsTranslation = value;

                OnPropertyChanged("DataPoints");
            }
        }

        /// <summary>
        /// Maps dictionary entries to the three first-chart series by position, not by key. All
        /// three are reset first, so a series with no data clears its old line. The first point of
        /// the first series that has points becomes the chart's minimum.
        /// </summary>
        public void TraceDataFromFileNew(List<MeasureModel> data, Dictionary<int, List<DataPoint>> points) {
            DataPoints = Enumerable.Empty<DataPoint>();
            DataPointsSecond = Enumerable.Empty<DataPoint>();
            DataPointsThird = Enumerable.Empty<DataPoint>();

            // First throws InvalidOperationException when every series is empty. That happens
            // inside the caller's task and ends in its error message.
            MinValueForFile = points.Values.First(series => series.Count != 0)[0];

            if (points.Values.ElementAt(0).Count != 0)
                DataPoints = points.Values.ElementAt(0);

            if (points.Values.ElementAt(1).Count != 0)
                DataPointsSecond = points.Values.ElementAt(1);

            // The dictionary holds two or three entries, so the third series is read only when one
            // is present.
            if (points.Values.Count == 3)
                if (points.Values.ElementAt(2).Count != 0)
                    DataPointsThird = points.Values.ElementAt(2);

        }

        /// <summary>
        /// Maps the entries the same way as TraceDataFromFileNew, onto the second file's three
        /// series and MinValueForFileSecond.
        /// </summary>
        public void TraceDataFromFileNewSecond(List<MeasureModel> data, Dictionary<int, List<DataPoint>> points) {
            DataPointsFour = Enumerable.Empty<DataPoint>();
            DataPointsFive = Enumerable.Empty<DataPoint>();
            DataPointsSix = Enumerable.Empty<DataPoint>();

            MinValueForFileSecond = points.Values.First(series => series.Count != 0)[0];

            if (points.Values.ElementAt(0).Count != 0)
                DataPointsFour = points.Values.ElementAt(0);

            if (points.Values.ElementAt(1).Count != 0)
                DataPointsFive = points.Values.ElementAt(1);

            if (points.Values.Count == 3)
                if (points.Values.ElementAt(2).Count != 0)
                    DataPointsSix = points.Values.ElementAt(2);

        }

        public void OpenFileForTracingSecond() {
            try {
                // The old column list is cleared before the dialog opens, so cancelling leaves it
                // empty.
                DeviceParametersForFileTracingSecond.Clear();
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.FileName = "";
                openFileDialog.Filter = "CSV Files (*.csv)|*.csv";

                if (openFileDialog.ShowDialog() == true)
                {
                    DataSetFileNameSecond = openFileDialog.FileName;
                    DataSetFileNameRealSecond = openFileDialog.SafeFileName;
                    // Reads with Encoding.Default, the system default encoding, as
                    // ShowChartFromFileNewSecond does later. Header names must decode the same way
                    // in both places to match.
                    using (StreamReader reader = new StreamReader(DataSetFileNameSecond, Encoding.Default))
                    {
                        string[] readHeader = reader.ReadLine().Split(';');

                        // A header without date/time gives IndexOf -1, which matches no position,
                        // so every column is offered.
                        int numIndex = Array.IndexOf(readHeader, "date/time");
                        readHeader = readHeader.Where((val, idx) => idx != numIndex).ToArray();

                        foreach (string parameter in readHeader)
                        {
                            DeviceParametersForFileTracingSecond.Add(parameter);
                        }
                    }
                }

            }
            catch (Exception)
            {
                MessageBox.Show("Произошла ошибка при открытии файла. Проверьте правильноть выбора и попробуйте снова!", "Ошибка открытия файла", MessageBoxButton.OK);
            }
        }

        public void OpenFileForTracing()
        {
            try
            {
                // The same steps as OpenFileForTracingSecond, applied to the first CSV and its
                // column list.
                DeviceParametersForFileTracing.Clear();
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.FileName = "";
                openFileDialog.Filter = "CSV Files (*.csv)|*.csv";

                if (openFileDialog.ShowDialog() == true)
                {
                    DataSetFileName = openFileDialog.FileName;
                    DataSetFileNameReal = openFileDialog.SafeFileName;
                    using (StreamReader reader = new StreamReader(DataSetFileName, Encoding.Default))
                    {
                        string[] readHeader = reader.ReadLine().Split(';');

                        int numIndex = Array.IndexOf(readHeader, "date/time");
                        readHeader = readHeader.Where((val, idx) => idx != numIndex).ToArray();

                        foreach (string parameter in readHeader)
                        {
                            DeviceParametersForFileTracing.Add(parameter);
                        }
                    }
                }

            } catch (Exception)
            {
                MessageBox.Show("Произошла ошибка при открытии файла. Проверьте правильноть выбора и попробуйте снова!", "Ошибка открытия файла", MessageBoxButton.OK);
            }
        }

        public void SwitchToTracingFromFile()
        {
            if (!SelectUiForFile)
            {
                SelectUiForFile = true;
            }
            else if (SelectUiForFile)
            {
                SelectUiForFile = false;
            }
        }
        #endregion
    #region Вкладка отчетов
        /// <summary>
        /// Menu header for the collection toggle; in WPF the leading underscore marks the access
        /// key. deviceConnectionStatusChanged switches it between the start and stop texts.
        /// </summary>
        private string collectDataButtonHeader = "_Начать сбор данных";

        public string CollectDataButtonHeader {
            get => collectDataButtonHeader;
            set => Set(ref collectDataButtonHeader, value);
        }

        /// <summary>
        /// Runs on any property change of a subscribed device, not only on status changes.
        /// Collection counts as running while at least one device is not Disconnected: two devices,
        /// one Disconnected and one in any other status, give true.
        /// </summary>
        private void deviceConnectionStatusChanged(Object sender, EventArgs e) {
            bool isCollecting = false;
            for(int i = 0; i < DeviceCollection.devices.Count; i++) {
                if (DeviceCollection.devices[i].connectionStatus != ModBusDeviceConnectionStatuses.Disconnected) {
                    isCollecting = true;
                }
            }
            isDataCollecting = isCollecting;
            CollectDataButtonHeader = isDataCollecting ? "_Завершить сбор данных" : "_Начать сбор данных";
        }

        /// <summary>
        /// Метод срабатывает при возникновении ошибок на чтении прибора и добавляет в лог-панель эти события.
        /// </summary>
        private void deviceErrorChanged(Object sender, EventArgs e) {
            // sender is the device that raised LastErrorChanged; its error text and name go to the
            // log panel.
            LogToLogPanel(((ModBusDevice)sender).LastErrorText + " " + ((ModBusDevice)sender).name);
        }
        #region Смена статуса соединения с отдельным устройством
        private RelayCommand changeDeviceStatusCommand;

        public RelayCommand ChangeDeviceStatusCommand {
            get {
                return changeDeviceStatusCommand ??
                    (changeDeviceStatusCommand = new RelayCommand(obj => {
                        btnChangeDeviceStatus_Click();
                    }));
            }
        }

        /// <summary>
        /// Label formatter for the live chart's time axis; starts null.
        /// </summary>
        private Func<double, string> dateTimeFormatter;

        public Func<double, string> DateTimeFormatter {
            get => dateTimeFormatter;
            set => Set(ref dateTimeFormatter, value);
        }

        /// <summary>
        /// Label formatter for the file charts' time axis; starts null.
        /// </summary>
        private Func<double, string> dateTimeFormatterFile;

        public Func<double, string> DateTimeFormatterFile {
            get => dateTimeFormatterFile;
            set => Set(ref dateTimeFormatterFile, value);
        }

        private void btnChangeDeviceStatus_Click() {
            //Меняет статус отдельного устройства, остановка чтения или повторный запуск.
            try {
                // Works from the row index, not from CurrentItem. An index outside the list throws
                // into the catch message.
                ModBusDevice device = DeviceCollection.devices[SelectedDgIndex];
                
                // Only Disconnected counts as stopped, and any other status leads to a disconnect.
                // isDataCollecting is not set here; it changes only through
                // deviceConnectionStatusChanged, which is attached during a full start.
                if (device.connectionStatus == ModBusDeviceConnectionStatuses.Disconnected) {
                    // Connect gets the same arguments as in a full start, but the Settings values
                    // are not copied into the device again here.
                    device.Connect(DeviceCollection, ConfigForReport);
                    showWidgets();
                    LogToLogPanel("Начат сбор данных (" + device.name + ").");
                } else {
                    device.disconnect(true);
                    showWidgets();
                    LogToLogPanel("Сбор данных завершен (" + device.name + ").");
                }
            } catch {
                MessageBox.Show("Произошла ошибка при смене статуса устройства", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }


        #endregion
        #region Команда тестового соединения
        private RelayCommand testCommand;

        public RelayCommand TestCommand {
            get {
                return testCommand ??
                    (testCommand = new RelayCommand(obj => {
                        TestConnect();
                    }));
            }
        }

        public void TestConnect() {
        }
        #endregion
        #region Команда скрытия меню установки параметров передачи данных
        // Для отображения и скрытия свойств передачи данных на сервер.

        private RelayCommand hideReportSettings;

        public RelayCommand HideReportSettings {
            get {
                return hideReportSettings ??
                    (hideReportSettings = new RelayCommand(obj => {
                        ChangeVisibility();
                    }));
            }
        }

        /// <summary>
        /// Starts true; ChangeVisibility flips it.
        /// </summary>
        private bool hideReport = true;

        public bool HideReport {
            get => hideReport;
            set => Set(ref hideReport, value);
        }

        public void ChangeVisibility() {
            if (!HideReport) {
                HideReport = true;
            } else if (HideReport) {
                HideReport = false;
            }
        }
        #endregion
        #region Команды для чтения и записи данных о пороговых параметрах ИБП в устройство.
        private RelayCommand readReportLimitsCommand;

        public RelayCommand ReadReportLimitsCommand {
            get {
                return readReportLimitsCommand ??
                    (readReportLimitsCommand = new RelayCommand(obj => {
                        // Works only while collection runs. Each device whose name equals the
                        // selected report device gets the flag; only the flag is set here.
                        if (isDataCollecting) {
                            foreach (ModBusDevice device in DeviceCollection.devices) {
                                if (device.name == ConfigForReport.SelectedDeviceForReports) {
                                    device.ReadLimitsForReport = true;
                                }
                            }
                        } else {
                            MessageBox.Show("Не запущен сбор данных. Ошибка чтения пороговых значений с устройства.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                            LogToLogPanel("Не запущен сбор данных. Ошибка чтения пороговых значений с устройства.");
                        }
                    }));
            }
        }

        private RelayCommand writeReportLimitsCommand;

        public RelayCommand WriteReportLimitsCommand {
            get {
                return writeReportLimitsCommand ??
                    (writeReportLimitsCommand = new RelayCommand(obj => {
                        // Same rule as reading: collection must run, and each device with the
                        // selected name gets the write flag.
                        if (isDataCollecting) {
                            foreach (ModBusDevice device in DeviceCollection.devices) {
                                if (device.name == ConfigForReport.SelectedDeviceForReports) {
                                    device.WriteLimitsForReport = true;
                                }
                            }
                        } else {
                            MessageBox.Show("Не запущен сбор данных. Ошибка записи пороговых значений в устройство.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                            LogToLogPanel("Не запущен сбор данных. Ошибка записи пороговых значений в устройство.");
                        }
                    }));
            }
        }
        #endregion
        #region Команды для работы с вкладкой генерации отчетов
        /// <summary>
        /// Passed to each device through Connect. It holds the selected report device, the report
        /// type names, and the data lists that FillSheetsWithData writes out.
        /// </summary>
        private CommonConfig configForReport = new CommonConfig();

        public CommonConfig ConfigForReport {
            get => configForReport;
            set => Set(ref configForReport, value);
        }

        /// <summary>
        /// Команда Чтения журнала событий с устройства.
        /// </summary>
        private RelayCommand readReportCommand;

        public RelayCommand ReadReportCommand {
            get {
                return readReportCommand ??
                    (readReportCommand = new RelayCommand(obj => {
                        // Needs running collection; otherwise only a log message is written.
                        if (isDataCollecting)
                            ReadReport();
                        else
                            LogToLogPanel("Ошибка при попытке получения журнала событий. Получение журнала событий доступно только при запущенном сборе данных.");
                    }));
            }
        }
        /// <summary>
        /// Sets IsReportNeeded on each device whose name equals the selected report device, so
        /// devices with a repeated name are all flagged.
        /// </summary>
        public void ReadReport() {
            foreach (ModBusDevice device in DeviceCollection.devices) {
                if (device.name == ConfigForReport.SelectedDeviceForReports) {
                    device.IsReportNeeded = true;
                }
            }
        }

        private RelayCommand saveReportCommand;

        public RelayCommand SaveReportCommand {
            get {
                return saveReportCommand ??
                    (saveReportCommand = new RelayCommand(obj => {
                        SaveReport();
                    }));
            }
        }
        #endregion
        /// <summary>
        /// Метод сохранения файла, вызывает метод вызова диалогового окна сохранения файла "SaveFileDialog()" и извлекает из него путь к файлу
        /// После получения пути получаем список записей журнала
        /// </summary>
        public void SaveReport() {

            try {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "Xlsx Files (*.xlsx)|*.xlsx";
                // Cancel writes nothing. Errors thrown while building the workbook, outside
                // CreateXlsxFile's own catches, land in this catch with the exception text.
                if (saveFileDialog.ShowDialog() == true) {
                    CreateXlsxFile(saveFileDialog.FileName);

                }
            } catch (Exception ex) {
                MessageBox.Show("Произошла ошибка при создании файла журнала событий. Код ошибки: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Worksheets of the last export, one per report type name, in list order.
        /// FillSheetsWithData addresses them by position, 0 to 5.
        /// </summary>
        public List<IXLWorksheet> allSheets = new List<IXLWorksheet>();

        /// <summary>
        /// Создает файл отчета, используя библиотечный класс.
        /// </summary>
        private void CreateXlsxFile(string path) {
            XLWorkbook workbook = new XLWorkbook();

            // Cleared so that positions start at 0 again for each export.
            allSheets.Clear();
            foreach(string workSheetName in ConfigForReport.ReportTypesList) {
                allSheets.Add(workbook.Worksheets.Add(workSheetName));
            }            
            
            // A fill failure is reported, but the workbook is still saved with whatever cells were
            // written.
            try {
                FillSheetsWithData();
            } catch {
                MessageBox.Show("Произошла ошибка при записи файла.");
                LogToLogPanel("Ошибка при записи файла журнала событий.");
            }

            try {
                workbook.SaveAs(path);
                LogToLogPanel("Данные о журнале событий выгружены в " + path);
            } catch (Exception) {
                MessageBox.Show("Произошла ошибка при записи файла. Возможно файл используется другим процессом.");
                LogToLogPanel("Ошибка при выгрузке файла журнала событий.");
            }
        }

        private void FillSheetsWithData() {
            if (ConfigForReport.OverVoltageData.Count != 0) {
                // Each non-empty list must hold at least ten entries: rows 1 to 10 get FirstDate
                // and SecondDate in A and B and three values in C to E. A list of 4 entries throws
                // at its fifth row, leaving rows 1 to 4 on that sheet and the later sheets
                // unfilled. With fewer than six names, a non-empty list throws when it reaches a
                // missing sheet.
                for (int i = 0; i < 10; i++) {
                    allSheets[0].Cell("A" + (i + 1)).Value = ConfigForReport.OverVoltageData[i].FirstDate;
                    allSheets[0].Cell("B" + (i + 1)).Value = ConfigForReport.OverVoltageData[i].SecondDate;
                    allSheets[0].Cell("C" + (i + 1)).Value = ConfigForReport.OverVoltageData[i].FirstValue;
                    allSheets[0].Cell("D" + (i + 1)).Value = ConfigForReport.OverVoltageData[i].SecondValue;
                    allSheets[0].Cell("E" + (i + 1)).Value = ConfigForReport.OverVoltageData[i].ThirdValue;
                }
            }

            if (ConfigForReport.LowVoltageData.Count != 0) {
                // LowVoltageData goes to the second sheet in the same ten-row layout.
                for (int i = 0; i < 10; i++) {
                    allSheets[1].Cell("A" + (i + 1)).Value = ConfigForReport.LowVoltageData[i].FirstDate;
                    allSheets[1].Cell("B" + (i + 1)).Value = ConfigForReport.LowVoltageData[i].SecondDate;
                    allSheets[1].Cell("C" + (i + 1)).Value = ConfigForReport.LowVoltageData[i].FirstValue;
                    allSheets[1].Cell("D" + (i + 1)).Value = ConfigForReport.LowVoltageData[i].SecondValue;
                    allSheets[1].Cell("E" + (i + 1)).Value = ConfigForReport.LowVoltageData[i].ThirdValue;
                }
            }

            if (ConfigForReport.OverStrenghtData.Count != 0) {
                // OverStrenghtData goes to the third sheet.
                for (int i = 0; i < 10; i++) {
                    allSheets[2].Cell("A" + (i + 1)).Value = ConfigForReport.OverStrenghtData[i].FirstDate;
                    allSheets[2].Cell("B" + (i + 1)).Value = ConfigForReport.OverStrenghtData[i].SecondDate;
                    allSheets[2].Cell("C" + (i + 1)).Value = ConfigForReport.OverStrenghtData[i].FirstValue;
                    allSheets[2].Cell("D" + (i + 1)).Value = ConfigForReport.OverStrenghtData[i].SecondValue;
                    allSheets[2].Cell("E" + (i + 1)).Value = ConfigForReport.OverStrenghtData[i].ThirdValue;
                }
            }

            if (ConfigForReport.LowStrenghtData.Count != 0) {
                // LowStrenghtData goes to the fourth sheet.
                for (int i = 0; i < 10; i++) {
                    allSheets[3].Cell("A" + (i + 1)).Value = ConfigForReport.LowStrenghtData[i].FirstDate;
                    allSheets[3].Cell("B" + (i + 1)).Value = ConfigForReport.LowStrenghtData[i].SecondDate;
                    allSheets[3].Cell("C" + (i + 1)).Value = ConfigForReport.LowStrenghtData[i].FirstValue;
                    allSheets[3].Cell("D" + (i + 1)).Value = ConfigForReport.LowStrenghtData[i].SecondValue;
                    allSheets[3].Cell("E" + (i + 1)).Value = ConfigForReport.LowStrenghtData[i].ThirdValue;
                }
            }

            if (ConfigForReport.OverPowerData.Count != 0) {
                // OverPowerData goes to the fifth sheet.
                for (int i = 0; i < 10; i++) {
                    allSheets[4].Cell("A" + (i + 1)).Value = ConfigForReport.OverPowerData[i].FirstDate;
                    allSheets[4].Cell("B" + (i + 1)).Value = ConfigForReport.OverPowerData[i].SecondDate;
                    allSheets[4].Cell("C" + (i + 1)).Value = ConfigForReport.OverPowerData[i].FirstValue;
                    allSheets[4].Cell("D" + (i + 1)).Value = ConfigForReport.OverPowerData[i].SecondValue;
                    allSheets[4].Cell("E" + (i + 1)).Value = ConfigForReport.OverPowerData[i].ThirdValue;
                }
            }

            if (ConfigForReport.LowPowerData.Count != 0) {
                // LowPowerData goes to the sixth sheet.
                for (int i = 0; i < 10; i++) {
                    allSheets[5].Cell("A" + (i + 1)).Value = ConfigForReport.LowPowerData[i].FirstDate;
                    allSheets[5].Cell("B" + (i + 1)).Value = ConfigForReport.LowPowerData[i].SecondDate;
                    allSheets[5].Cell("C" + (i + 1)).Value = ConfigForReport.LowPowerData[i].FirstValue;
                    allSheets[5].Cell("D" + (i + 1)).Value = ConfigForReport.LowPowerData[i].SecondValue;
                    allSheets[5].Cell("E" + (i + 1)).Value = ConfigForReport.LowPowerData[i].ThirdValue;
                }
            }            
        }
        #endregion
        #region Информационные панели
            #region Список портов          
            /// <summary>   
            /// Обновляет список COM портов и доступные для них параметры подсоединенных устройств
            /// При отсутствии подключенных устройств в панели COM портов выводится "Нет доступных COM-портов"
            /// </summary>
            public bool RefreshPorts() {
                // While collecting, the port lists are left alone and false is returned.
                if (!isDataCollecting) {
                    try {
                        string foundPort = "";
                        // Snapshot of the ports present right now, from
                        // ComPortCommunication.getPorts.
                        ObservableCollection<string> fPorts = new ObservableCollection<string>(ComPortCommunication.getPorts());
                        foreach (ModBusDevice dev in DeviceCollection.devices) {
                            if (fPorts.Contains(dev.comPortName)) {
                                // A device whose own port is still present keeps that port name.
                                foundPort = dev.comPortName;
                            }

                            dev.activeComPorts.Clear();
                            foreach (string port in fPorts) {
                                dev.activeComPorts.Add(port);
                            }

                            if (foundPort != "") {
                                dev.comPortName = foundPort;
                            } else {
                                // With no ports at all this index throws and the method returns
                                // false; devices handled earlier keep their updated lists.
                                dev.comPortName = dev.activeComPorts[0];
                            }
                            dev.SelectedPortIndex = 1;
                        }
                        return true;
                    } catch (Exception) {
                        return false;
                    }
                } else return false;
            }

            /// <summary>
            /// Queues RefreshPorts on the UI dispatcher at Background priority and awaits it; its
            /// result is discarded.
            /// </summary>
            public async void SetComPort() {
                await Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => RefreshPorts()));
            }
            #endregion
        #endregion
        #region Опции

        #region "О программе"
        #region Команда выводящая инструкцию по использованию программы
        private RelayCommand openInstructionCommand;

        public RelayCommand OpenInstructionCommand {
            get {
                return openInstructionCommand ??
                    (openInstructionCommand = new RelayCommand(obj => {
                        OpenInstruction();
                    }));
            }
        }
        #endregion Команда выводящая инструкцию по использованию программы
        #region Команда выводящая инструкцию по использованию СМБ
        private RelayCommand openInstructionSMBCommand;

        public RelayCommand OpenInstructionSMBCommand {
            get {
                return openInstructionSMBCommand ??
                    (openInstructionSMBCommand = new RelayCommand(obj => {
                        OpenInstructionSMB();
                    }));
            }
        }
        #endregion Команда выводящая инструкцию по использованию СМБ
        #region Команда выводящая инструкцию по использованию устройств СМБ
        private RelayCommand openProtocolCommand;

        public RelayCommand OpenProtocolCommand {
            get {
                return openProtocolCommand ??
                    (openProtocolCommand = new RelayCommand(obj => {
                        OpenProtocol();
                    }));
            }
        }
        #endregion Команда выводящая инструкцию по использованию устройств СМБ
        #endregion "О программе"
        #region Допечатка подпечаток
        public void OpenInstruction() {
            try {
                // Environment.CurrentDirectory is the process's working directory, which need not
                // be the executable's folder. A missing file, or no program to open it, lands in
                // the catch.
                string path = Environment.CurrentDirectory;
                Process.Start(path + "\\Instruction.pdf");
            } catch {
                MessageBox.Show("Ошибка открытия файла.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public void OpenProtocol() {
            try {
                // Looks for Protocol.pdf in the working directory, as OpenInstruction does for its
                // file.
                Process.Start(Environment.CurrentDirectory + "\\Protocol.pdf");
            } catch {
                MessageBox.Show("Ошибка открытия файла.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public void OpenInstructionSMB() {
            try {
                string path = Environment.CurrentDirectory;
                // Looks for InstructionSMB.pdf in the working directory.
                Process.Start(path + "\\InstructionSMB.pdf");
            } catch {
                MessageBox.Show("Ошибка открытия файла.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        #endregion
        #endregion
        #region Вспомогательные данные
        // Массив данных о запоминаемых точках графика.
        private static readonly string[] deltas = { "5 сек", "30 сек", "1 мин", "5 мин" };

        private readonly SerialPort serialPort = new SerialPort("COM3");

        /// <summary>
        /// A time and value pair, used as the element type of the ChartValues properties.
        /// </summary>
        public class MeasureModel {
            public DateTime Session { get; set; }
            public double Value { get; set; }
        }
        #endregion

    }
}
