// Stand-in for the Tako.CRC library (not served here): only the CRC-16/Modbus provider that
// ModbusManualHandling asks for, written from its callers.
namespace Tako.CRC
{
    public enum EnumOriginalDataFormat
    {
        HexString
    }

    public enum EnumCRCProvider
    {
        ModbusRTU
    }

    public class CRCStatus
    {
        /// <summary>The CRC, high byte first.</summary>
        public byte[] CrcArray { get; set; }
    }

    public abstract class CRCProviderBase
    {
        public abstract CRCStatus GetCRC(byte[] data);
    }

    public class CRCManager
    {
        /// <summary>How text input would be read; byte input is taken as it is.</summary>
        public EnumOriginalDataFormat DataFormat { get; set; }

        public CRCProviderBase CreateCRCProvider(EnumCRCProvider provider)
        {
            return new ModbusRtuCrcProvider();
        }
    }

    public class ModbusRtuCrcProvider : CRCProviderBase
    {
        /// <summary>CRC-16/Modbus: start 0xFFFF, reflected polynomial 0xA001.</summary>
        public static ushort Compute(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public override CRCStatus GetCRC(byte[] data)
        {
            ushort crc = Compute(data, data.Length);
            return new CRCStatus { CrcArray = new[] { (byte)(crc >> 8), (byte)crc } };
        }
    }
}
