/*
 * Builds Modbus read-file-record requests by hand: a 17-byte TCP frame with its multi-byte fields
 * big-endian, and a 12-byte RTU frame whose CRC comes from the Tako.CRC provider through TakoCrc.
 * ModRTU_CRC and CalculateCRC compute a Modbus CRC-16 with seed 0xFFFF and reflected polynomial
 * 0xA001 on their own, without that library. The methods share no state, so they can be called in
 * any order.
 */
using System;
using System.Net;
using System.Text;
using Tako.CRC;

namespace SMLoggerFree.Data
{
    public static class ModbusManualHandling
    {
        public static byte[] CreateReadFileHeaderTCP(ushort id, byte unit, byte count,
            ushort fileNumber, ushort recordNumber, ushort recordLength)
        {
            byte[] package = new byte[17];

            // GetBytes follows host byte order, so on a little-endian host swapping the pair
            // writes the transaction id high byte first.
            byte[] _id = BitConverter.GetBytes((short)id);
            package[0] = _id[1];
            package[1] = _id[0];

            // Bytes 2–3 hold protocol id 0, and bytes 4–5 give length 11, the count of bytes 6
            // through 16 that follow.
            byte[] protocol_type = BitConverter.GetBytes((IPAddress.HostToNetworkOrder((short)11)));
            package[2] = 0;
            package[3] = 0;
            package[4] = 0;
            package[5] = 11;

            package[6] = unit;

            // After HostToNetworkOrder, GetBytes index 0 is the high byte, so each field lands
            // big-endian; 300 is written as 0x01, 0x2C.
            byte[] _count = BitConverter.GetBytes((IPAddress.HostToNetworkOrder((short)count)));
            package[8] = _count[0];
            package[9] = _count[1];

            package[10] = 0x06;

            byte[] _fileNumber = BitConverter.GetBytes((IPAddress.HostToNetworkOrder((short)(fileNumber))));
            package[11] = _fileNumber[0];
            package[12] = _fileNumber[1];

            byte[] _recordNumber = BitConverter.GetBytes((IPAddress.HostToNetworkOrder((short)(recordNumber))));
            package[13] = _recordNumber[0];
            package[14] = _recordNumber[1];

            byte[] _recordLength = BitConverter.GetBytes((IPAddress.HostToNetworkOrder((short)(recordLength))));
            package[15] = _recordLength[0];
            package[16] = _recordLength[1];

            return package;
        }

        /// <summary>
        /// Computes the Modbus CRC-16 over the first len bytes only; a len beyond buf.Length throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static ushort ModRTU_CRC(byte[] buf, int len)
        {
            ushort crc = 0xFFFF;
            
            for (int pos = 0; pos < len; pos++)
            {
                crc ^= buf[pos];
                // Eight shifts per byte; when the bit shifted out was 1, the reflected polynomial
                // 0xA001 is folded in.
                for (int i = 8; i != 0; i--)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        crc >>= 1;
                        crc ^= 0xA001;
                    }
                    else
                        crc >>= 1;    
                }
            }
            return crc;
        }

        /// <summary>
        /// Frame layout: address, function 0x14, byte count 7, reference type 6, file number
        /// fileType, record number writeNum, record length 9, then the CRC, 12 bytes in all.
        /// </summary>
        public static byte[] CreateReadFileHeaderRTU(byte address, byte fileType, byte writeNum)
        {
            byte[] package = new byte[10];

            byte[] _resultPackage = new byte[12];

            byte[] _address = Encoding.ASCII.GetBytes(address.ToString("X"));

            package[0] = address;
            package[1] = 0x14;
            package[2] = 0x07;
            package[3] = 0x06;
            package[4] = 0x00;
            package[5] = fileType;//тип файла:
            package[6] = 0x00;
            package[7] = writeNum;//начало записи
            package[8] = 0x00;
            package[9] = 0x09;

            byte[] takoCRC = TakoCrc(package);

            Array.Copy(package, _resultPackage, package.Length);
            // The provider's first CRC byte goes in the final position and its second byte just
            // before it.
            _resultPackage[_resultPackage.Length - 1] = takoCRC[0];
            _resultPackage[_resultPackage.Length - 2] = takoCRC[1];

            return _resultPackage;
        }

        private static byte[] TakoCrc(byte[] bytes)
        {
            var managerCRC = new CRCManager();
            managerCRC.DataFormat = EnumOriginalDataFormat.HexString;
            CRCProviderBase provide = managerCRC.CreateCRCProvider(EnumCRCProvider.ModbusRTU);
            var status = provide.GetCRC(bytes);

            return status.CrcArray;
        }

        /**
        * Функция расчета контрольной суммы CRC
        * params
        * @data - массив, данные
        * @return
        * массив из двух байт.
        * Стандарт Modbus RTU: low byte first, Начальное значение 0xFFFF
        */
        private static byte[] CalculateCRC(byte[] data)
        {
            ushort xorIn = 0xFFFF;
            char i;
            byte HByte = 0xFF;  // High CRC byte initialized
            byte LByte = 0xFF;  // Low CRC byte initialized
            byte[] result = new byte[2];  

            // The last two bytes are skipped as the CRC's own slot; with fewer than two bytes the
            // seed comes back as FF FF.
            for (int j = 0; j < data.Length-2; j++)
            {
                xorIn ^= data[j];  // XOR byte into least sig. byte of crc

                for (int C = 0; C < 8; ++C)
                {
                    i = (char)(xorIn & 1);
                    xorIn = (ushort)((xorIn >> 1) & 0x7fff);   //shift right - SHR
                    if (i == 1)
                        xorIn ^= 0xA001;           // XOR 0xA001
                }
            }

            // The result is low byte first, the order Modbus RTU sends it in; HByte and LByte only
            // mirror the two entries.
            result[1] = HByte = (byte)((xorIn >> 8) & 0xFF); // high-order byte
            result[0] = LByte = (byte)(xorIn & 0xFF);        // low-order byte

            return result;
        }        
    }
}
