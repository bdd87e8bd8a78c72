using SMLoggerFree.Data;
using System.Collections.Generic;
using Xunit;

namespace SMLoggerFree.Tests
{
    public class DeviceTypeTests
    {
        [Theory]
        [InlineData("SM-H", "Напряжение", 4)]
        [InlineData("SM-E", "Напряжение входа", 5)]
        [InlineData("SM-B", "Напряжение батареи", 3)]
        [InlineData("SM-G33H", "Напряжение фазы A", 5)]
        public void ChoosingATypeLoadsItsParameterFile(string type, string firstName, int count)
        {
            var device = new ModBusDevice { parameters = new List<ModBusParameter> { new ModBusParameter { name = "old" } } };

            device.deviceType = type;

            Assert.Equal(count, device.parameters.Count);
            Assert.Equal(firstName, device.parameters[0].name);
        }
    }
}
