/*
 * Holds application settings as one shared object that is read from Settings.xml in the current
 * working directory and written back after every change. Instance builds it on first use through
 * LoadSettings. LoadSettings deserializes the file with XmlSerializer or, on failure, returns
 * defaults carrying an error message. Every public setter goes through NotifyPropertyChanged,
 * which stays silent while IsSettingsLoading is true and otherwise raises events and calls
 * SaveSettings. XmlSerializer writes only public members, so the file holds the public properties,
 * not the private fields behind them.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.ComponentModel;
using EasyModbus;

using System.Net.NetworkInformation;

namespace SMLoggerFree.Data
{
    [Serializable]
    public class Settings : INotifyPropertyChanged
    {
        private static Settings instance;
        public Settings() {
        }

        public static Settings Instance
        {
            get
            {
                if (instance == null)
                {

                    // The first object exists so LoadSettings has something to run on, and so
                    // FullFileName, which reads the static field, can resolve. It is then replaced
                    // by the loaded or default object, whose flag is cleared here so later changes
                    // are saved.
                    instance = new Settings();
                    instance = instance.LoadSettings();
                    instance.IsSettingsLoading = false;
                }
                return instance;
            }
        }

        /// <summary>
        /// Starts true for every new object, including those XmlSerializer creates, so setters
        /// called during deserialization neither raise events nor write the file.
        /// </summary>
        [XmlIgnore]
        bool IsSettingsLoading=true;
        [XmlIgnore]
        string FileName = "Settings.xml";
        [XmlIgnore]
        string FullFileName {
            get
            {
                // Resolved from the working directory at call time, not the program's folder, and
                // from the shared object's FileName.
                return Directory.GetCurrentDirectory() + "\\" + instance.FileName;
            }

        }
        #region Parameters

        [XmlIgnore]
        string _defaultParametersPath = "";
        [XmlIgnore]
        string _lastFileName = "";

        [XmlIgnore]
        bool _openFileOnStart = true;
        [XmlIgnore]
        bool _startDataCollectingOnStart = false;

        /// <summary>
        /// Choices offered for FileEncoding; as a public property it is also written to and read
        /// from the file.
        /// </summary>
        FileDataEncoding[] allEncodings = new FileDataEncoding[] { FileDataEncoding.WIN1251, FileDataEncoding.UTF8, FileDataEncoding.UNICODE, FileDataEncoding.ASCII };
        /// <summary>
        /// These defaults apply when the file lacks a value or cannot be read.
        /// </summary>
        [XmlIgnore]
        FileDataEncoding _FileEncoding = FileDataEncoding.WIN1251;

        [XmlIgnore]
        private string gqlServerUrl;
        [XmlIgnore]
        int _maxReconnectionTimes = 100;
        [XmlIgnore]
        int _reconnectionInterval = 1000;
        [XmlIgnore]
        bool _sendToRemoteServer = false;
        [XmlIgnore]
        string _remoteServerLogin = "";
        [XmlIgnore]
        string _remoteServerPassword = "";

        #endregion

        public string DefaultParametersPath {
            get { return _defaultParametersPath; }
            set
            {
                _defaultParametersPath = value;
                NotifyPropertyChanged("DefaultParametersPath");
            }
        }
        public string lastFileName
        {
            get { return _lastFileName; }
            set
            {
                _lastFileName = value;
                NotifyPropertyChanged("lastFileName");
            }
        }
        public bool openFileOnStart
        {
            get { return _openFileOnStart; }
            set
            {
                _openFileOnStart = value;
                NotifyPropertyChanged("openFileOnStart");
            }
        }
        public bool startDataCollectingOnStart
        {
            get { return _startDataCollectingOnStart; }
            set
            {
                _startDataCollectingOnStart = value;
                NotifyPropertyChanged("startDataCollectingOnStart");
            }
        }


        public FileDataEncoding[] AllEncodings
        {
            get { return allEncodings; }
            set
            {
                allEncodings = value;
                NotifyPropertyChanged("AllEncodings");
            }
        }

        public FileDataEncoding FileEncoding
        {
            get { return _FileEncoding; }
            set
            {
                _FileEncoding = value;
                NotifyPropertyChanged("FileEncoding");
            }
        }

        public int maxReconnectionTimes
        {
            get { return _maxReconnectionTimes; }
            set
            {
                _maxReconnectionTimes = value;
                NotifyPropertyChanged("maxReconnectionTimes");
            }
        }
        public int reconnectionInterval
        {
            get { return _reconnectionInterval; }
            set
            {
                _reconnectionInterval = value;
                NotifyPropertyChanged("reconnectionInterval");
            }
        }
        public bool sendToRemoteServer
        {
            get { return _sendToRemoteServer; }
            set
            {
                _sendToRemoteServer = value;
                NotifyPropertyChanged("sendToRemoteServer");
            }
        }
        public string GqlServerUrl
        {
            get { return gqlServerUrl; }
            set
            {
                gqlServerUrl = value;
                NotifyPropertyChanged("GqlServerUrl");
            }
        }
        public string remoteServerLogin
        {
            get { return _remoteServerLogin; }
            set
            {
                _remoteServerLogin = value;
                NotifyPropertyChanged("remoteServerLogin");
            }
        }
        public string remoteServerPassword
        {
            get { return _remoteServerPassword; }
            set
            {
                _remoteServerPassword = value;
                NotifyPropertyChanged("remoteServerPassword");
            }
        }

        #region Errors
        [XmlIgnore]
        string _LastError;
        [XmlIgnore]
        public string LastError
        {
            get { return _LastError; }
            set
            {
                _LastError = value;
                NotifyPropertyChanged("LastError");
            }
        }
        #endregion


        #region INotify
        public event PropertyChangedEventHandler LastErrorChanged;
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName = "")
        {
            // While loading, nothing is raised or saved, so deserializing an object cannot rewrite
            // the file being read.
            if (IsSettingsLoading) return;
            switch (propertyName)
            {
                // LastError notifies LastErrorChanged here and PropertyChanged below.
                case "LastError":
                    LastErrorChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                    break;
                default:
                    break;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            // Every property change rewrites the whole file. LastError is not saved, and a failed
            // save sets it, so it does not save again.
            if (propertyName != "LastError") SaveSettings();
        }
        #endregion
        /// <summary>
        /// FileMode.Open fails when the file is absent, which lands in the catch. The flag reset at
        /// the end applies to this object, not to the returned one; that object's flag stays true
        /// until Instance clears it.
        /// </summary>
        public Settings LoadSettings()
        {          
            try
            {
                IsSettingsLoading = true;
                XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                Settings streamResult;
                using (FileStream fs = new FileStream(FullFileName, FileMode.Open))
                {
                    streamResult = (Settings)serializer.Deserialize(fs);
                }
                IsSettingsLoading = false;
                return streamResult;
            }
            catch
            {
                // The error goes on the returned defaults. Their IsSettingsLoading is still true, so
                // it raises no event and saves nothing; the flag stays true until Instance clears it.
                return new Settings { LastError = "Ошибка загрузки файла настроек" };
            }
        }
        /// <summary>
        /// Maps the setting to a .NET encoding; WIN1251 uses code page 1251, and any value outside
        /// the four named cases falls back to UTF-8.
        /// </summary>
        public Encoding getFileEncoding()
        {        
                switch (FileEncoding)
                {
                    case FileDataEncoding.UTF8:
                        {
                            return Encoding.UTF8;
                        }
                    case FileDataEncoding.ASCII:
                        {
                            return Encoding.ASCII;
                        }

                    case FileDataEncoding.UNICODE:
                        {
                            return Encoding.Unicode;
                        }
                    case FileDataEncoding.WIN1251:
                        {

                            return Encoding.GetEncoding(1251);
                        }
                    default:
                        return Encoding.UTF8;
                }
        }
        /// <summary>
        /// Returns false without writing while loading. Otherwise it empties the file, then
        /// serializes the whole object through a StreamWriter, which writes UTF-8 whatever
        /// FileEncoding says. Any exception becomes a LastError message and a false result.
        /// </summary>
        public bool SaveSettings()
        {
            try {
                if (!IsSettingsLoading) { 

                    File.WriteAllText(FullFileName, "");
                    XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                    TextWriter textWriter = new StreamWriter(FullFileName);
                    serializer.Serialize(textWriter, this);
                    textWriter.Close();
                    return true;
                }
                return false;
                
            }
            catch
            {
                LastError = "Ошибка записи файла настроек. Проверьте наличие прав доступа!";
                return false;
            }
        }
    }
}
