// Part of the stand-ins for EasyModbus and ModbusLibrary (not served here): the Modbus RTU framing
// that both masters share over any Stream (a serial port or a TCP socket), and the device stand-in
// uses on the slave side.
using System;
using System.IO;
using Tako.CRC;

namespace EasyModbus
{
    public class ModbusException : Exception
    {
        public ModbusException(string message) : base(message) { }
    }

    public static class RtuFrame
    {
        /// <summary>Slave id, then the PDU, then the CRC low byte first.</summary>
        public static byte[] Seal(byte slaveId, byte[] pdu)
        {
            byte[] frame = new byte[pdu.Length + 3];
            frame[0] = slaveId;
            Array.Copy(pdu, 0, frame, 1, pdu.Length);
            ushort crc = ModbusRtuCrcProvider.Compute(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        public static bool CrcOk(byte[] frame)
        {
            ushort crc = ModbusRtuCrcProvider.Compute(frame, frame.Length - 2);
            return frame[frame.Length - 2] == (byte)crc && frame[frame.Length - 1] == (byte)(crc >> 8);
        }

        /// <summary>
        /// Reads one whole frame. Its length follows from the function code: a byte count at index 2
        /// for file records, and for read replies; five bytes for an exception, eight for the fixed
        /// forms (read requests, single writes).
        /// </summary>
        public static byte[] Read(Stream stream, bool isRequest)
        {
            byte[] head = ReadExactly(stream, 2);
            byte function = head[1];
            byte[] rest;
            if ((function & 0x80) != 0)
                rest = ReadExactly(stream, 3);
            else if (function == 0x14 || (!isRequest && (function == 3 || function == 4)))
            {
                byte[] count = ReadExactly(stream, 1);
                rest = Concat(count, ReadExactly(stream, count[0] + 2));
            }
            else
                rest = ReadExactly(stream, 6);
            return Concat(head, rest);
        }

        /// <summary>
        /// Sends a request and returns the reply's PDU (function code first). A silent slave is
        /// asked again up to retries times, then "No Response from Modbus Slave" is thrown.
        /// </summary>
        public static byte[] Transact(Stream stream, byte slaveId, byte[] pdu, int timeout, int retries)
        {
            byte[] request = Seal(slaveId, pdu);
            stream.ReadTimeout = timeout;
            for (int attempt = 0; ; attempt++)
            {
                stream.Write(request, 0, request.Length);
                byte[] reply;
                try
                {
                    reply = Read(stream, false);
                }
                catch (Exception e) when (e is IOException || e is TimeoutException)
                {
                    if (attempt < retries) continue;
                    throw new TimeoutException("No Response from Modbus Slave");
                }
                if (!CrcOk(reply) || reply[0] != slaveId)
                    throw new ModbusException("Response CRC check failed");
                if (reply[1] == (pdu[0] | 0x80))
                    throw new ModbusException("Modbus exception code " + reply[2]);
                if (reply[1] != pdu[0])
                    throw new ModbusException("Response to another function");
                byte[] replyPdu = new byte[reply.Length - 3];
                Array.Copy(reply, 1, replyPdu, 0, replyPdu.Length);
                return replyPdu;
            }
        }

        public static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) throw new IOException("Connection closed");
                read += n;
            }
            return buffer;
        }

        private static byte[] Concat(byte[] first, byte[] second)
        {
            byte[] all = new byte[first.Length + second.Length];
            first.CopyTo(all, 0);
            second.CopyTo(all, first.Length);
            return all;
        }
    }
}
