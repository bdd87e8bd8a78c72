using System;
using System.ComponentModel;

namespace SMLoggerFree.Data
{
    /// <summary>
    /// Статусы соединений с устройством
    /// </summary>
    public enum ConnectionStatuses : int
    {
        Disconnected,
        Connected,
        Error
    }
    /// <summary>
    /// Статусы соединений ModBus Устройства
    /// </summary>
    public enum ModBusDeviceConnectionStatuses : int
    {
        Disconnected,
        Connected,
        AwaitReconnect
    }
    /// <summary>
    /// Типы кодировок данных в файле
    /// </summary>
    [Serializable]
    public enum FileDataEncoding: int
    {
        [Description("Windows - 1251")]
        WIN1251,
        [Description("UTF8")]
        UTF8,
        [Description("ASCII")]
        ASCII,
        [Description("Unicode")]
        UNICODE
    }
    /// <summary>
    /// Типы значений в откликах устройств
    /// </summary>
    [Serializable]
    public enum ModBusParameterValueType : int
    {
        [Description("Число с плавающей точкой (2 байта)")]
        Float,
        [Description("Целое 16 бит (1 байт)")]
        Int,
        [Description("Целое 32 бита (2 байта)")]
        Long,
        [Description("Char 2*8 бита (1 байт)")]
        Char,
        [Description("Дата и время (3 байта)")]
        DateTime
    }
    /// <summary>
    /// Тип устройства
    /// </summary>
    public enum DeviceTypes : int
    {
        DeviceType1,
        DeviceType2
    }
}
