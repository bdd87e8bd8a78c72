/*
 * Turns Modbus register arrays, one 16-bit register per int, into bytes, float, int, long or
 * DateTime. Float and long read two consecutive registers, the first as high word. DateTime
 * flattens three registers through the byte conversion.
 */
using EasyModbus;
using System;
using System.Collections.Generic;
using System.Text;

namespace SMLoggerFree.Converters
{
    class ValuesConverter
    {
        public static byte[] fromIntArrayToByteArray(int[] input, bool reverse = false)
        {
            List<byte> list = new List<byte>();
            for (int i = 0; i < input.Length; i++)
            {
                // The cast keeps only the low 16 bits. Each register is made big-endian, then the
                // final reverse flips the whole array, so on a little-endian host {0x0102, 0x0304}
                // yields [04,03,02,01].
                byte[] bytes = BitConverter.GetBytes((ushort)input[i]);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(bytes);
                list.AddRange(bytes);
            }
            byte[] array = list.ToArray();
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(array);
            }
            return array;
        }
        public static float fromIntArrayToFloat(int[] input, int startReadingFrom = 0)
        {
            return ModbusClient.ConvertRegistersToFloat(new[] { input[startReadingFrom], input[startReadingFrom + 1] }, ModbusClient.RegisterOrder.HighLow);
        }
        public static int fromIntArrayToInt(int[] input, int startReadingFrom = 0)
        {
            return input[startReadingFrom];
        }
        public static long fromIntArrayToLong(int[] input, int startReadingFrom = 0)
        {
            return ModbusClient.ConvertRegistersToLong(new[] { input[startReadingFrom], input[startReadingFrom + 1] }, ModbusClient.RegisterOrder.HighLow);
        }
        public static DateTime fromIntArrayToDateTime(int[] input, int startReadingFrom = 0)
        {
            if (input.Length != 3)
                return new DateTime();
            byte[] bytes = ValuesConverter.fromIntArrayToByteArray(input, false);
            try
            {
                string s = DateTime.Now.Year.ToString().Substring(0, 2);
                // On a little-endian host bytes[5] and bytes[4] are the first register's high and
                // low bytes (two-digit year, month), down to bytes[0], the third register's low
                // byte (second). Invalid fields throw and return the default DateTime.
                return new DateTime(int.Parse(s + bytes[5].ToString()), bytes[4], bytes[3], bytes[2], bytes[1], bytes[0]);
            }
            catch
            {
                return new DateTime();
            }
        }
    }
}
