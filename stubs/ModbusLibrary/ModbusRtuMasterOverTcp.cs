// Stand-in for ModbusLibrary's ModbusRtuMasterOverTcp (not served here): Modbus RTU frames, CRC
// included, over a TCP socket, with only the members this program calls.
using System.Linq;
using System.Net.Sockets;
using EasyModbus;

namespace ModbusLibrary
{
    public class ModbusRtuMasterOverTcp
    {
        private const int Timeout = 2000;
        private TcpClient client;

        public bool Connect(string ip, int port)
        {
            try
            {
                client = new TcpClient();
                client.Connect(ip, port);
                return true;
            }
            catch (SocketException)
            {
                client = null;
                return false;
            }
        }

        public void DisConnect()
        {
            client?.Close();
            client = null;
        }

        /// <summary>
        /// Function 3: the registers' bytes, big-endian pairs, or null when the slave answers with
        /// an exception. A silent slave throws "No Response from Modbus Slave".
        /// </summary>
        public byte[] ReadKeepRegister(byte slaveId, ushort startAddress, byte quantity)
        {
            try
            {
                byte[] reply = RtuFrame.Transact(client.GetStream(), slaveId,
                    new byte[] { 3, (byte)(startAddress >> 8), (byte)startAddress, 0, quantity }, Timeout, 0);
                return reply.Skip(2).Take(reply[1]).ToArray();
            }
            catch (ModbusException)
            {
                return null;
            }
        }

        /// <summary>Function 6; false when the slave answers with an exception.</summary>
        public bool PresetSingleRegister(byte slaveId, ushort address, ushort value)
        {
            try
            {
                RtuFrame.Transact(client.GetStream(), slaveId,
                    new byte[] { 6, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value }, Timeout, 0);
                return true;
            }
            catch (ModbusException)
            {
                return false;
            }
        }
    }
}
