using SMLoggerFree.Data;
using StandIns;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SMLoggerFree.Tests
{
    public class DeviceCollectionTests
    {
        /// <summary>
        /// Index i pairs LimitAddresses[i] with LimitFields[i], so both must keep
        /// CommonConfig.limitsAddresses' order.
        /// </summary>
        private static readonly int[] LimitAddresses = new CommonConfig().limitsAddresses.ToArray();

        private static DeviceStandIn StartDevice()
        {
            // Register 3 holds 0xFFFB, the 16-bit form of -5 (65531); the read test expects -5
            // back, so read returns registers as signed 16-bit values.
            var registers = new Dictionary<int, int> { { 0, 0x4148 }, { 1, 0 }, { 2, 230 }, { 3, -5 & 0xFFFF } };
            for (int i = 0; i < LimitAddresses.Length; i++)
                registers[LimitAddresses[i]] = 2000 + i;
            // The 7 matches the slaveId that TcpDevice sets; the port the device connects to is
            // read back from standIn.Port.
            return new DeviceStandIn(7, registers).Listen(0);
        }

        private static ModBusDevice TcpDevice(int port)
        {
            return new ModBusDevice { name = "Устройство 1", SelectedConnectionType = "TCP", deviceIp = "127.0.0.1", devicePort = port, slaveId = 7 };
        }

        private static ModBusDevice ConnectedDevice(DeviceStandIn standIn, CommonConfig config)
        {
            ModBusDevice device = TcpDevice(standIn.Port);
            // Connect gets the shared collection from getInstance, the same one every test uses.
            Assert.True(device.Connect(ModBusDevicesCollection.getInstance(), config));
            return device;
        }

        private static CommonConfig FilledLimits(double value)
        {
            var config = new CommonConfig();
            foreach (var field in LimitFields)
                field.SetValue(config, value.ToString());
            return config;
        }

        // In the order of CommonConfig.limitsAddresses.
        private static readonly System.Reflection.PropertyInfo[] LimitFields = new[]
        {
            "UpperIAValue", "LowerIAValue", "UpperUVValue", "LowerUVValue", "UpperPVValue", "LowerPVValue",
            "UpperIAValueHyperstasis", "LowerIAValueHyperstasis", "UpperUVValueHyperstasis",
            "LowerUVValueHyperstasis", "UpperPVValueHyperstasis", "LowerPVValueHyperstasis",
        }.Select(name => typeof(CommonConfig).GetProperty(name)).ToArray();

        [Fact]
        public void TcpDeviceConnectsAndReadsTheDevicesRegisters()
        {
            using (DeviceStandIn standIn = StartDevice())
            {
                ModBusDevice device = ConnectedDevice(standIn, new CommonConfig());
                try
                {
                    Assert.Equal(ModBusDeviceConnectionStatuses.Connected, device.connectionStatus);
                    // The device's own connection flags are passed in the order GSM, Ethernet,
                    // COM; the result is a tuple of values and a success flag.
                    var (values, ok) = device.read(0, 4, device.GsmConnectionRequired, device.EthConnectionRequired, device.ComConnectionRequired);
                    Assert.True(ok);
                    // 0x4148 (16712) is below 0x8000 and stays positive, while 0xFFFB comes back
                    // as -5.
                    Assert.Equal(new[] { 0x4148, 0, 230, -5 }, values);
                }
                finally
                {
                    device.disconnect(true);
                }
            }
        }

        [Fact]
        public void ConnectWithNothingListeningLeavesTheDeviceDisconnected()
        {
            // Binding to port 0 and stopping at once yields a free port where nothing listens when
            // Connect tries it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ModBusDevice device = TcpDevice(port);

            Assert.False(device.Connect(ModBusDevicesCollection.getInstance(), new CommonConfig()));
            Assert.False(device.isConnected);
            Assert.Equal(ModBusDeviceConnectionStatuses.Disconnected, device.connectionStatus);
        }

        [Fact]
        public void AGsmDeviceWhoseSetupFailsIsLeftDisconnected()
        {
            var device = new ModBusDevice { name = "Устройство 1", SelectedConnectionType = "GSM" };

            // No collection is passed; Connect must return false and leave the status at
            // Disconnected.
            Assert.False(device.Connect(null, new CommonConfig()));
            Assert.Equal(ModBusDeviceConnectionStatuses.Disconnected, device.connectionStatus);
        }

        [Fact]
        public void ReadingLimitsFillsTheFieldsInTenths()
        {
            using (DeviceStandIn standIn = StartDevice())
            {
                // The fields start at "0", so the asserts pass only if reading overwrote every
                // one.
                CommonConfig config = FilledLimits(0);
                ModBusDevice device = ConnectedDevice(standIn, config);
                device.ReadLimitsForReport = true;

                device.ReadWriteLimitValues(device, config);

                device.disconnect(true);
                for (int i = 0; i < LimitFields.Length; i++)
                    Assert.Equal(((2000 + i) / 10.0).ToString(), LimitFields[i].GetValue(config));
                // The request flag is cleared after one read.
                Assert.False(device.ReadLimitsForReport);
            }
        }

        [Fact]
        public void WritingLimitsStoresTheFieldsTimesTen()
        {
            using (DeviceStandIn standIn = StartDevice())
            {
                CommonConfig config = FilledLimits(12.5);
                // 12.5 × 10 gives 125 in the first eleven registers; 0.3 × 10 gives 3 in the last,
                // the address of LowerPVValueHyperstasis.
                config.LowerPVValueHyperstasis = "0.3";
                ModBusDevice device = ConnectedDevice(standIn, config);
                device.WriteLimitsForReport = true;

                device.ReadWriteLimitValues(device, config);

                device.disconnect(true);
                Assert.All(LimitAddresses.Take(11), address => Assert.Equal(125, standIn.Registers[address]));
                Assert.Equal(3, standIn.Registers[LimitAddresses[11]]);
            }
        }

        [Fact]
        public void AnEmptyLimitFieldWritesNothingAndSaysWhy()
        {
            using (DeviceStandIn standIn = StartDevice())
            {
                CommonConfig config = FilledLimits(12.5);
                // One empty field must stop the whole write, so every register keeps its 2000 + i.
                config.UpperUVValue = "";
                ModBusDevice device = ConnectedDevice(standIn, config);
                device.WriteLimitsForReport = true;

                device.ReadWriteLimitValues(device, config);

                string error = device.LastErrorText;
                device.disconnect(true);
                Assert.All(LimitAddresses.Select((address, i) => (address, i)), r => Assert.Equal(2000 + r.i, standIn.Registers[r.address]));
                Assert.StartsWith("Не заполнены все поля", error);
                // The write flag is cleared even though nothing was written.
                Assert.False(device.WriteLimitsForReport);
            }
        }

        [Fact]
        public void PortIsNotReleasedWhileAConnectedDeviceUsesIt()
        {
            // A fresh collection, not the singleton; no connection is opened, only isConnected is
            // toggled.
            var collection = new ModBusDevicesCollection();
            var device = new ModBusDevice { comPortName = "COM7", isConnected = true };
            collection.devices.Add(device);

            // Disconnect of a port returns false while any device on that port has isConnected
            // true.
            Assert.False(collection.Disconnect("COM7"));
            device.isConnected = false;
            Assert.True(collection.Disconnect("COM7"));
        }
    }
}
