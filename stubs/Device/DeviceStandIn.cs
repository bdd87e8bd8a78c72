// Stand-in for the measuring device (hardware, not rebuilt): a Modbus RTU slave reached over TCP,
// with RTU frames and CRC as ModbusRtuMasterOverTcp sends them. It answers function 3 (read holding
// registers), 6 (write single register: stores and echoes) and 0x14 (read file record: the event
// journal) from the slave id, registers and journal records it is given, and an exception for any
// register it was not given. It listens on 127.0.0.1, or dials in to a host and port as a device
// does over GSM.
//
//   mono Device.exe <file> <port>          listen on 127.0.0.1:<port>
//   mono Device.exe <file> <host>:<port>   dial in to the program's GSM listener
//
// The file holds lines (# starts a comment):
//   slave 1
//   register <address> <value>
//   journal <file> <record> <yy mm dd hh mi ss> <yy mm dd hh mi ss> <value1> <value2> <value3>
// Journal values are in tenths, as the device keeps them.
using EasyModbus;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIns
{
    public class DeviceStandIn : IDisposable
    {
        /// <summary>Registers of one journal record: two stamps of three registers, three values.</summary>
        public const int RecordRegisters = 9;

        private TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        public byte SlaveId { get; }
        public Dictionary<int, int> Registers { get; }
        /// <summary>Record contents (18 bytes) by file number and record number.</summary>
        public Dictionary<(int file, int record), byte[]> Journal { get; }

        public DeviceStandIn(byte slaveId, Dictionary<int, int> registers, Dictionary<(int, int), byte[]> journal = null)
        {
            SlaveId = slaveId;
            Registers = registers;
            Journal = journal ?? new Dictionary<(int, int), byte[]>();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Listens on 127.0.0.1 (port 0: any free port) and serves each connection.</summary>
        public DeviceStandIn Listen(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true) Serve(listener.AcceptTcpClient());
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            return this;
        }

        /// <summary>Connects to the host's listener and serves that connection.</summary>
        public DeviceStandIn DialIn(string host, int port)
        {
            Serve(new TcpClient(host, port));
            return this;
        }

        private void Serve(TcpClient client)
        {
            lock (clients) clients.Add(client);
            new Thread(() =>
            {
                try
                {
                    Stream stream = client.GetStream();
                    while (true)
                    {
                        byte[] reply = Answer(RtuFrame.Read(stream, true));
                        if (reply != null) stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
                finally { client.Close(); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>The reply frame to a request frame, or null (silence) for a bad CRC or another slave.</summary>
        public byte[] Answer(byte[] request)
        {
            if (!RtuFrame.CrcOk(request) || request[0] != SlaveId)
                return null;
            byte function = request[1];
            int first = (request[2] << 8) | request[3];
            int second = (request[4] << 8) | request[5];
            byte[] pdu;
            lock (Registers)
            {
                switch (function)
                {
                    case 3:
                        if (second == 0 || Enumerable.Range(first, second).Any(a => !Registers.ContainsKey(a)))
                            return Exception(function, 2);
                        pdu = new byte[] { 3, (byte)(2 * second) }
                            .Concat(Enumerable.Range(first, second).SelectMany(a => new[] { (byte)(Registers[a] >> 8), (byte)Registers[a] }))
                            .ToArray();
                        break;
                    case 6:
                        if (!Registers.ContainsKey(first))
                            return Exception(function, 2);
                        Registers[first] = second;
                        pdu = request.Skip(1).Take(5).ToArray();
                        break;
                    case 0x14:
                        // Sub-request: reference type at 3, file at 4-5, record at 6-7, length at 8-9.
                        int file = second;
                        int record = (request[6] << 8) | request[7];
                        int length = (request[8] << 8) | request[9];
                        if (request[3] != 6 || length != RecordRegisters)
                            return Exception(function, 2);
                        byte[] data = Journal.TryGetValue((file, record), out byte[] stored) ? stored : new byte[2 * length];
                        pdu = new byte[] { 0x14, (byte)(2 + data.Length), (byte)(1 + data.Length), 6 }.Concat(data).ToArray();
                        break;
                    default:
                        return Exception(function, 1);
                }
            }
            return RtuFrame.Seal(SlaveId, pdu);
        }

        private byte[] Exception(byte function, byte code)
        {
            return RtuFrame.Seal(SlaveId, new byte[] { (byte)(function | 0x80), code });
        }

        /// <summary>A journal record: two stamps (yy mm dd hh mi ss) and three values in tenths.</summary>
        public static byte[] Record(byte[] firstStamp, byte[] secondStamp, params short[] values)
        {
            return firstStamp.Concat(secondStamp).Concat(values.SelectMany(v => new[] { (byte)(v >> 8), (byte)v })).ToArray();
        }

        public static DeviceStandIn Load(string path)
        {
            byte slaveId = 1;
            var registers = new Dictionary<int, int>();
            var journal = new Dictionary<(int, int), byte[]>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                int[] numbers = words.Skip(1).Select(int.Parse).ToArray();
                switch (words[0])
                {
                    case "slave": slaveId = (byte)numbers[0]; break;
                    case "register": registers[numbers[0]] = numbers[1]; break;
                    case "journal":
                        journal[(numbers[0], numbers[1])] = Record(
                            numbers.Skip(2).Take(6).Select(n => (byte)n).ToArray(),
                            numbers.Skip(8).Take(6).Select(n => (byte)n).ToArray(),
                            numbers.Skip(14).Take(3).Select(n => (short)n).ToArray());
                        break;
                    default: throw new FormatException("Unknown line: " + line);
                }
            }
            return new DeviceStandIn(slaveId, registers, journal);
        }

        public void Dispose()
        {
            listener?.Stop();
            lock (clients) clients.ForEach(c => c.Close());
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Device.exe <file> <port> | <file> <host>:<port>");
                return;
            }
            DeviceStandIn device = Load(args[0]);
            string[] target = args[1].Split(':');
            if (target.Length == 2)
                device.DialIn(target[0], int.Parse(target[1]));
            else
                device.Listen(int.Parse(target[0]));
            Console.WriteLine("Device stand-in, slave {0}: {1}. Enter ends it.", device.SlaveId, args[1]);
            Console.ReadLine();
            device.Dispose();
        }
    }
}
