// Stand-in for EasyModbus's ModbusClient (not served here): a Modbus RTU master on a serial port,
// with only the members this program calls. The (ip, port) form only keeps its address: the
// program reaches TCP devices through ModbusRtuMasterOverTcp.
using System;
using System.IO.Ports;

namespace EasyModbus
{
    public class ModbusClient
    {
        public enum RegisterOrder { LowHigh, HighLow }

        private readonly SerialPort serialPort;

        public ModbusClient(string serialPort)
        {
            this.serialPort = new SerialPort(serialPort);
        }

        public ModbusClient(string ipAddress, int port)
        {
            IPAddress = ipAddress;
            Port = port;
        }

        public int Baudrate { get; set; } = 9600;
        public Parity Parity { get; set; } = Parity.None;
        public StopBits StopBits { get; set; } = StopBits.One;
        /// <summary>Milliseconds to wait for a reply.</summary>
        public int ConnectionTimeout { get; set; } = 1000;
        public int NumberOfRetries { get; set; } = 3;
        public string IPAddress { get; set; }
        public int Port { get; set; }
        public byte UnitIdentifier { get; set; } = 1;

        public bool Connected => serialPort != null && serialPort.IsOpen;

        public void Connect()
        {
            serialPort.BaudRate = Baudrate;
            serialPort.Parity = Parity;
            serialPort.StopBits = StopBits;
            serialPort.DataBits = 8;
            serialPort.Open();
        }

        public void Disconnect()
        {
            if (Connected) serialPort.Close();
        }

        /// <summary>Function 3; each register comes back as a signed 16-bit value.</summary>
        public int[] ReadHoldingRegisters(int startingAddress, int quantity)
        {
            byte[] reply = RtuFrame.Transact(serialPort.BaseStream, UnitIdentifier,
                new byte[] { 3, (byte)(startingAddress >> 8), (byte)startingAddress, (byte)(quantity >> 8), (byte)quantity },
                ConnectionTimeout, NumberOfRetries);
            int[] registers = new int[quantity];
            for (int i = 0; i < quantity; i++)
                registers[i] = (short)((reply[2 + 2 * i] << 8) | reply[3 + 2 * i]);
            return registers;
        }

        /// <summary>Function 6.</summary>
        public void WriteSingleRegister(int startingAddress, int value)
        {
            RtuFrame.Transact(serialPort.BaseStream, UnitIdentifier,
                new byte[] { 6, (byte)(startingAddress >> 8), (byte)startingAddress, (byte)(value >> 8), (byte)value },
                ConnectionTimeout, NumberOfRetries);
        }

        /// <summary>Two registers as an IEEE 754 float; HighLow: the first register is the high word.</summary>
        public static float ConvertRegistersToFloat(int[] registers, RegisterOrder registerOrder)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes((int)ConvertRegistersToLong(registers, registerOrder)), 0);
        }

        /// <summary>The registers as one two's-complement integer of 16 bits per register.</summary>
        public static long ConvertRegistersToLong(int[] registers, RegisterOrder registerOrder)
        {
            long value = 0;
            for (int i = 0; i < registers.Length; i++)
            {
                int register = registerOrder == RegisterOrder.HighLow ? registers[i] : registers[registers.Length - 1 - i];
                value = (value << 16) | (ushort)register;
            }
            int bits = 16 * registers.Length;
            if (bits < 64 && (value & (1L << (bits - 1))) != 0)
                value -= 1L << bits;
            return value;
        }
    }
}
