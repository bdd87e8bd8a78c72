using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace SMLoggerFree.Connection
{
    /// <summary>
    /// Serial link to the PLC. Every instance shares one static SerialPort, so opening, closing and
    /// reading act on the same port whichever instance makes the call.
    /// </summary>
    public class ComPortCommunication : IConnectable
    {

        /// <summary>
        /// Framing settings are read from application settings once, when the instance is created.
        /// </summary>
        int dataBits = Properties.Settings.Default.PortDataBits;
        Parity parity = Properties.Settings.Default.PortParity;
        StopBits stopBits = Properties.Settings.Default.PortStopBits;
        private int timeout = 500;
        private int receiveTimeout = 100;

        private static ComPortCommunication instance;
        private static SerialPort currentSerialPort;

        /// <summary>
        /// Флаг о получении данных на главном порту
        /// </summary>
        private bool isDataReceived;
        /// <summary>
        /// Последние данные с ощего порта
        /// </summary>
        public string lastRecivedData;
        public string allExchangeData;

        /// <summary>
        /// Получение единственного экземпляра class
        /// при каждом обращении для предотвращения залипания данных
        /// </summary>
        /// <returns></returns>
        public static ComPortCommunication getInstance()
        {
            // Each call replaces the static instance with a fresh one with empty buffers. The
            // shared DataReceived handler writes only into the newest instance, so one obtained
            // earlier no longer gets replies.
            instance = new ComPortCommunication();
            instance.isDataReceived = false;
            instance.lastRecivedData = ""; // для предотвращения записи данных в буфер обмена
            return instance;
        }

        static ComPortCommunication()
        {
            currentSerialPort = new SerialPort();
            // One handler for the one shared port: the data goes to the instance from getInstance.
            currentSerialPort.DataReceived += (sender, e) => instance?.CurrentSerialPort_DataReceived(sender, e);
        }

        /// <summary>
        /// Получить список доступных COM портов
        /// 
        /// </summary>
        /// <returns>список портов</returns>
        public static string[] getPorts()
        {
            string[] ports = SerialPort.GetPortNames();
            return ports;
        }

        /// <summary>
        /// Запись данных на COM порт
        /// результат обработки буфера обмена не учитывается
        /// </summary>
        /// <param name="command"></param>
        /// <returns>False в случае ошибки</returns>
        public bool write(String command)
        {

            // Cleared before sending so that the reply returned later holds only data that arrived
            // after this command.
            lastRecivedData = "";
            isDataReceived = false;
            try
            {
                currentSerialPort.WriteLine(command.Trim());
                currentSerialPort.Write(new Byte[] { 13, 10 }, 0, 2);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Запись данных для записи на порт
        /// </summary>
        /// <param name="command">данные для записи</param>
        /// <returns>Строку, полученную в буфере обмена</returns>
        public String writeAndReceive(String command)
        {
            // Polls every receiveTimeout ms. With 100 and 500, the sixth sleep brings testingTime
            // to 600, which exceeds 500, so "ERROR" comes back after about 600 ms with no data.
            int testingTime = 0;
            if (write(command))
            {
                while (!isDataReceived)
                {
                    Thread.Sleep(receiveTimeout);
                    testingTime += receiveTimeout;
                    if (testingTime > timeout)
                    {
                        return "ERROR";
                    }
                }
                // One more pause after the first chunk lets further chunks of the same reply be
                // appended before returning. Data arriving after this pause is not part of the
                // result.
                Thread.Sleep(receiveTimeout);
            }
            else
            {
                return "ERROR";
            }
            return lastRecivedData;
        }


        /// <summary>
        /// Подключиться к ПЛК
        /// </summary>
        /// <param name="comPortName">Имя порта для подключения. Например, "COM6."</param>
        /// <param name="baudrate">Скорость передачи данных в бит/сек</param>
        /// <returns>True, если подключение было установлено. False, если подключение установить не удалось</returns>
        public bool Connect(string comPortName, int baudrate)
        {
            // An open port is closed first so the new settings can be applied. A blank name then
            // returns false and leaves the port closed.
            if (currentSerialPort.IsOpen)
            {
                currentSerialPort.Close();
            }
            if (comPortName.Trim() == "")
            {
                return false;
            }
            currentSerialPort.PortName = comPortName;
            currentSerialPort.BaudRate = baudrate;
            currentSerialPort.Parity = parity;
            currentSerialPort.StopBits = stopBits;
            currentSerialPort.DataBits = dataBits;

            // Both timeouts are 500 ms. A write that does not finish in time throws, and write
            // then returns false.
            currentSerialPort.ReadTimeout = timeout;
            currentSerialPort.WriteTimeout = timeout;
            try
            {
                currentSerialPort.Open();
            }
            catch (Exception e)
            {
                MessageBox.Show("Error in opening serial port:" + e.Message, "Error",MessageBoxButton.OK,MessageBoxImage.Error);
                return false;
            }

            if (currentSerialPort.IsOpen)
                return true;
            else
                return false;

        }

        /// <summary>
        /// Метод для обработки данных
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CurrentSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Читаем данные из COM-порта в строку String
                string fullstring = currentSerialPort.ReadExisting();
                // Removes ANSI escape sequences (ESC [, parameter bytes, then a final byte in
                // @..~) so terminal control codes never reach the stored text.
                string replsystemsymbols = new Regex(@"\x1B\[[^@-~]*[@-~]").Replace(fullstring, "");

                // Appends because one reply can arrive over several events. allExchangeData holds
                // the whole session and is never cleared in this class.
                lastRecivedData += replsystemsymbols;
                allExchangeData += replsystemsymbols;

                // Runs on the thread SerialPort uses for events. writeAndReceive polls this flag.
                isDataReceived = true;
            }
            catch (TimeoutException)
            {
                // On timeout the waiting caller is released with an empty result instead of
                // polling until its own limit.
                isDataReceived = true;
                lastRecivedData = "";
            }

        }

        public bool isOpen ()
        {
            return currentSerialPort.IsOpen;
        }

        /// <summary>
        /// Закрытие ком порта
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            // Returns false when the port was already closed.
            if (currentSerialPort.IsOpen)
            {
                currentSerialPort.Close();
                return true;
            }
            else
                return false;
        }

    }

}
