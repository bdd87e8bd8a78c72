/*
 * Checks the read-file-record request frames (function 0x14) that ModbusManualHandling builds in
 * RTU and TCP form.
 */
using SMLoggerFree.Data;
using System.Linq;
using Xunit;

namespace SMLoggerFree.Tests
{
    public class ModbusManualHandlingTests
    {
        [Fact]
        public void ReadFileRequestEndsWithItsCrcLowByteFirst()
        {
            byte[] frame = ModbusManualHandling.CreateReadFileHeaderRTU(0x11, 0x08, 3);

            Assert.Equal(12, frame.Length);
            // Slave 0x11, function 0x14, byte count 7, reference type 6, file 0x0008, record
            // 0x0003, then length 9, which no argument supplies.
            Assert.Equal(new byte[] { 0x11, 0x14, 0x07, 0x06, 0x00, 0x08, 0x00, 0x03, 0x00, 0x09 }, frame.Take(10).ToArray());
            ushort crc = ModbusManualHandling.ModRTU_CRC(frame, 10);
            // Modbus RTU sends the CRC low byte first, so frame[10] holds the low byte.
            Assert.Equal((byte)crc, frame[10]);
            Assert.Equal((byte)(crc >> 8), frame[11]);
        }

        [Fact]
        public void ReadFileTcpHeaderAsksForTheGivenRecord()
        {
            byte[] header = ModbusManualHandling.CreateReadFileHeaderTCP(1, 1, 7, 0x08, 0x0105, 9);

            // The bytes after offset 11 hold file 0x0008, record 0x0105 and length 9, each high
            // byte first.
            Assert.Equal(new byte[] { 0x00, 0x08, 0x01, 0x05, 0x00, 0x09 }, header.Skip(11).ToArray());
        }
    }
}
