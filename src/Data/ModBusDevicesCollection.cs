/*
 * Keeps one shared list of Modbus devices and a dictionary of Modbus clients, and opens and closes
 * links for them. Callers reach the shared object through getInstance and bind to devices. Connect
 * takes flags for COM, Ethernet and GSM: it registers a client for each new key, then tries every
 * chosen link. Disconnect refuses to close a COM port that a connected device still uses. Property
 * changes are routed to one of three events by property name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using EasyModbus;
using System.Windows.Threading;
using SMLoggerFree.Commands;
using SMLoggerFree.ViewModels;
using System.Xml.Serialization;
using SMLoggerFree.Observable2;
using System.Net.Sockets;
using ModbusLibrary;
using System.Net;
using MvvmHelpers;
using BaseViewModel = SMLoggerFree.ViewModels.BaseViewModel;

namespace SMLoggerFree.Data
{
    [Serializable]
    public class ModBusDevicesCollection : BaseViewModel, INotifyPropertyChanged
    {

        [NonSerialized]
        static ModBusDevicesCollection instance;
        [field: NonSerialized]
        public event PropertyChangedEventHandler LastErrorChanged;
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        [field: NonSerialized]
        public event PropertyChangedEventHandler ConnectionStatusChanged;

        /// <summary>
        /// "LastErrorText" raises only LastErrorChanged, so PropertyChanged listeners never see it;
        /// "isConnected" raises ConnectionStatusChanged and then PropertyChanged; every other name,
        /// including the empty default, raises only PropertyChanged.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName = "")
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

        /// <summary>
        /// Builds the shared object on the first call and returns that same object on every later
        /// call.
        /// </summary>
        public static ModBusDevicesCollection getInstance()
        {
            if (instance == null)
                instance = new ModBusDevicesCollection();
            return instance;
        }

       
       
        ObservableRangeCollection<ModBusDevice> _devices = new ObservableRangeCollection<ModBusDevice>();


        /// <summary>
        /// Keys are the COM port name, the IP text, or the GSM port number as text; a key already
        /// present is reused as it stands, so its earlier client settings are kept.
        /// </summary>
        public SerializableDictionary<string, ModbusClient> connections = new SerializableDictionary<string, ModbusClient>();



        public ObservableRangeCollection<ModBusDevice> devices
        {
            get { return _devices; }
            set
            {
                _devices = value;
                NotifyPropertyChanged("devices");
            }
        }


        public void stopAllConnections()
        {
            // Starts over with an empty dictionary, so the next Connect for any key builds a new
            // client with fresh settings.
            connections = new SerializableDictionary<string, ModbusClient>();
        }

        public void GetConnectionType(bool eth, bool com, Dictionary<string,ModbusClient> connections)
        {
            if (com)
            {
            }
        }


        /// <summary>
        /// Resolves this machine's own name and keeps the last IPv4 address in the list. For
        /// example, with two IPv4 addresses and one IPv6 address, the second IPv4 address is
        /// returned. Returns an empty string when no IPv4 address is listed.
        /// </summary>
        public string GetLocalIp()
        {
            string localIP="";
            IPHostEntry host;
            string localHost;
            localHost = Environment.MachineName;
            host = Dns.GetHostEntry(localHost);
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    localIP = Convert.ToString(ip);
                }
            }
            return localIP;
        }
       

        public bool Connect(string comPortName, string ip, int port, int boudRate, int gsmPort, out string gsmIp, bool gsm, bool eth, 
            bool com, out ModbusRtuMasterOverTcp ethClient, out ModbusRtuMasterOverTcp gsmClient, out TcpClient recievedClient, 
            out  TcpListener server)
        {
                // C# requires every out parameter to be assigned on all paths. Only the GSM branch
                // assigns gsmIp, server and recievedClient again later.
                gsmIp = "";
                bool success = false;
                 ethClient = new ModbusRtuMasterOverTcp();
                 gsmClient = new ModbusRtuMasterOverTcp();
                 recievedClient = new TcpClient();
                 server = new TcpListener(1881); ;

                if (com)//если нужно подключиться к COM-порту, теоретически ничего не должно произойти, так как подключение проверяется после соединения)))
                    if (!connections.ContainsKey(comPortName))
                    {
                        // A COM client gets the given baud rate, stop bits and parity from
                        // application settings, a 250 timeout and one retry.
                        connections.Add(comPortName, new ModbusClient(comPortName));
                        connections[comPortName].Baudrate = boudRate;
                        connections[comPortName].StopBits = SMLoggerFree.Properties.Settings.Default.PortStopBits;
                        connections[comPortName].Parity = SMLoggerFree.Properties.Settings.Default.PortParity;
                        connections[comPortName].ConnectionTimeout = 250;
                        connections[comPortName].NumberOfRetries = 1;
                    }

                if (eth)
                {
                    if (!connections.ContainsKey(ip))
                    {
                        // Ethernet and GSM clients get a 10000 timeout and three retries.
                        connections.Add(ip, new ModbusClient(ip, port));
                        connections[ip].ConnectionTimeout = 10000;
                        connections[ip].NumberOfRetries = 3;
                        connections[ip].IPAddress = ip;
                        connections[ip].Port = port;
                    }

                }
                if (gsm)
                {
                    if (!connections.ContainsKey(gsmPort.ToString()))
                    {
                    connections.Add(gsmPort.ToString(), new ModbusClient(gsmIp, gsmPort));
                    connections[gsmPort.ToString()].ConnectionTimeout = 10000;
                    connections[gsmPort.ToString()].NumberOfRetries = 3;
                    connections[gsmPort.ToString()].IPAddress = gsmIp;
                    connections[gsmPort.ToString()].Port = gsmPort;                   
                    }
                }
                // Each enabled branch below overwrites success, so the last enabled link in the
                // order Ethernet, GSM, COM decides the result. With eth and com both set, a
                // working Ethernet link and a failed COM port give false.
                string key = "";
                if (eth)
                {
                    key = ip;
                    try
                    {
                        // This attempt uses ethClient, which goes back to the caller, not the
                        // dictionary entry registered above.
                        success = ethClient.Connect(ip, port);  
                    }
                    catch (Exception)
                    {
                        success = false;
                    }
                }
                if (gsm)
                {
                try
                {
                    gsmIp = GetLocalIp();
                    connections[gsmPort.ToString()].IPAddress = gsmIp;
                    IPAddress iP = IPAddress.Parse(gsmIp);
                    // Listens on the local IPv4 address at gsmPort, and AcceptTcpClient blocks
                    // until a remote device connects, so Connect does not return before that or an
                    // exception.
                    server = new TcpListener(iP, gsmPort);
                    server.Start();
                    recievedClient = new TcpClient();
                    recievedClient = server.AcceptTcpClient();
                    if (recievedClient != null)
                        success = true;
                }
                catch (Exception)
                    {
                    success = false;
                }
                }
                if (com)
                {
                key = comPortName;
                try
                {
                    // The result comes from the client's Connected flag after Connect; any
                    // exception counts as failure.
                    connections[key].Connect();
                    success = connections[key].Connected;
                }
                catch (Exception)
                {
                    success = false;
                }
                }
            
            return success;
        }


        /// <summary>
        /// Returns false, changing nothing, while any connected device uses this port name.
        /// Otherwise it closes the stored client and returns true, even when the key is absent or
        /// Disconnect throws, since those exceptions are swallowed.
        /// </summary>
        public bool Disconnect(string comPortName)
        {
            for (int i = 0;i<devices.Count;i++)
            {
                if (devices[i].isConnected)
                {
                    if (devices[i].comPortName == comPortName)
                        return false;
                }

            }
            {
                try
                {                   
                    connections[comPortName].Disconnect();
                }
                catch (Exception)
                { 
                
                }
            }
            return true;
        }

        public bool disconnect()
        {
            return false;
        }
    }
}
