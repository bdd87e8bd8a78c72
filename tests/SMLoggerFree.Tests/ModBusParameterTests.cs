/*
 * Checks how ModBusParameter.setValue turns registers into stringValue for the Float, Int, Long
 * and DateTime types. Values are scaled by koeff, and round sets the decimals of
 * stringValueRounded.
 */
using SMLoggerFree.Data;
using System;
using System.Globalization;
using Xunit;

namespace SMLoggerFree.Tests
{
    public class ModBusParameterTests
    {
        private static ModBusParameter Read(ModBusParameterValueType type, float koeff, int round, params int[] registers)
        {
            var parameter = new ModBusParameter { valueType = type, koeff = koeff, round = round };
            Assert.True(parameter.setValue(registers));
            return parameter;
        }

        /// <summary>
        /// Parsed in the current culture, so a comma as the decimal separator is handled too.
        /// </summary>
        private static double Number(string text) => double.Parse(text, CultureInfo.CurrentCulture);

        /// <summary>
        /// 0x4148 then 0x0000 joins to 0x41480000, which is 12.5; times koeff 2 gives 25.
        /// </summary>
        [Fact]
        public void FloatRegistersAreHighWordFirstTimesKoeff()
        {
            // 12.5f is 0x41480000.
            Assert.Equal(25, Number(Read(ModBusParameterValueType.Float, 2, 2, 0x4148, 0x0000).stringValue));
        }

        [Fact]
        public void IntRegisterTimesKoeffRoundsMidpointAwayFromZero()
        {
            // 25 × 0.01 gives 0.25; one decimal gives 0.3 because the midpoint rounds away from
            // zero, where banker's rounding would give 0.2.
            var parameter = Read(ModBusParameterValueType.Int, 0.01f, 1, 25);
            Assert.Equal(0.25, Number(parameter.stringValue));
            Assert.Equal(0.3, Number(parameter.stringValueRounded));
        }

        [Fact]
        public void LongJoinsTwoRegistersAsSigned32Bits()
        {
            // 0x0001, 0x0002 joins to 0x00010002 = 65538; 0xFFFF, 0xFFFE joins to 0xFFFFFFFE,
            // which is -2 as a signed 32-bit value.
            Assert.Equal(65538, Number(Read(ModBusParameterValueType.Long, 1, 0, 0x0001, 0x0002).stringValue));
            Assert.Equal(-2, Number(Read(ModBusParameterValueType.Long, 1, 0, 0xFFFF, 0xFFFE).stringValue));
        }

        [Fact]
        public void DateTimeTakesYearMonthDayHourMinuteSecondFromThreeRegisters()
        {
            // Each register gives two fields, high byte first: 0x1A (26, year 2026), 0x03 month,
            // 0x0F (15) day, 0x0A (10) hour, 5 minutes, 9 seconds.
            string value = Read(ModBusParameterValueType.DateTime, 1, 0, 0x1A03, 0x0F0A, 0x0509).stringValue;
            Assert.Equal(new DateTime(2026, 3, 15, 10, 5, 9).ToString(), value);
        }
    }
}
