/*
 * Checks that setting deviceType replaces a device's parameter list with that type's own list. A
 * second test writes two edited devices with XmlSerializer and reads them back, to show that
 * reloading keeps the saved parameters rather than the type's defaults.
 */
using SMLoggerFree.Data;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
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
            // The "old" parameter must be gone: both the count and the first name come from the
            // chosen type's list.
            var device = new ModBusDevice { parameters = new List<ModBusParameter> { new ModBusParameter { name = "old" } } };

            device.deviceType = type;

            Assert.Equal(count, device.parameters.Count);
            Assert.Equal(firstName, device.parameters[0].name);
        }

        [Fact]
        public void AReopenedConfigurationKeepsEachDevicesSavedParameters()
        {
            var first = new ModBusDevice { name = "Устройство 1", parameters = new List<ModBusParameter> { new ModBusParameter() } };
            first.deviceType = "SM-H";
            var second = new ModBusDevice { name = "Устройство 2", parameters = new List<ModBusParameter> { new ModBusParameter() } };
            second.deviceType = "SM-E";
            // Renaming the first parameter and dropping the last leaves SM-E's five parameters as
            // four that differ from its defaults.
            second.parameters[0].name = "Вход";
            second.parameters.RemoveAt(second.parameters.Count - 1);
            string path = Path.GetTempFileName();
            var serializer = new XmlSerializer(typeof(List<ModBusDevice>));
            using (TextWriter writer = new StreamWriter(path))
                serializer.Serialize(writer, new List<ModBusDevice> { first, second });

            List<ModBusDevice> loaded;
            using (var file = new FileStream(path, FileMode.Open))
                loaded = (List<ModBusDevice>)serializer.Deserialize(file);

            // Deserializing sets deviceType again; the asserts below fail if that reloads the
            // type's list over the saved one, which would give loaded[1] five parameters starting
            // with "Напряжение входа".
            Assert.Equal(new[] { "SM-H", "SM-E" }, loaded.Select(d => d.deviceType));
            Assert.Equal(first.parameters.Select(p => p.name), loaded[0].parameters.Select(p => p.name));
            Assert.Equal(new[] { "Вход", "Напряжение выхода", "Ток", "Мощность" }, loaded[1].parameters.Select(p => p.name));
        }
    }
}
