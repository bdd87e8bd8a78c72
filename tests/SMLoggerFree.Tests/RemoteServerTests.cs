using SMLoggerFree.Data;
using SMLoggerFree.GraphQL;
using StandIns;
using System.Collections.Generic;
using Xunit;

namespace SMLoggerFree.Tests
{
    public class RemoteServerTests
    {
        private const string Login = "operator@example.test";
        private const string Password = "secret";

        /// <summary>
        /// Parameter ids on the server are the start addresses: the Float at 0 spans two registers,
        /// and the Int at 2 is scaled by 0.1.
        /// </summary>
        private static ModBusDevice UploadingDevice(int port, string password)
        {
            return new ModBusDevice
            {
                name = "Устройство 1", SelectedConnectionType = "TCP", deviceIp = "127.0.0.1", devicePort = port,
                SendToTemoteServer = true, RemoteServerLogin = Login, RemoteServerPassword = password,
                parameters = new List<ModBusParameter>
                {
                    new ModBusParameter { name = "Напряжение", valueType = ModBusParameterValueType.Float, startAddress = 0, unit = "В" },
                    new ModBusParameter { name = "Ток", valueType = ModBusParameterValueType.Int, startAddress = 2, koeff = 0.1f, unit = "А" },
                },
            };
        }

        private static DeviceStandIn StartDevice()
        {
            // 0x4366, 0x0000 is the float 0x43660000, which is 230.0; 57 × 0.1 gives 5.7 for the
            // current.
            return new DeviceStandIn(1, new Dictionary<int, int> { { 0, 0x4366 }, { 1, 0 }, { 2, 57 } }).Listen(0);
        }

        [Fact]
        public void ConnectedDeviceRegistersItselfAndItsValuesAreStored()
        {
            using (var server = new GraphQLServerStandIn(0, Login, Password))
            using (DeviceStandIn standIn = StartDevice())
            {
                // Set before Connect, which uploads the device to the URL in Settings.
                Settings.Instance.GqlServerUrl = server.Url;
                ModBusDevice device = UploadingDevice(standIn.Port, Password);
                Assert.True(device.Connect(ModBusDevicesCollection.getInstance(), new CommonConfig()));
                try
                {
                    Assert.True(device.IsConnectedRemoteServer);
                    Assert.Equal(2, server.Parameters.Count);
                    // The server keys parameters by device name and start address, so "Ток" sits
                    // at ("Устройство 1", 2).
                    Assert.Equal("Ток", (string)server.Parameters[("Устройство 1", 2)]["name"]);

                    foreach (ModBusParameter parameter in device.parameters)
                        parameter.setValue(device.read(parameter.startAddress, parameter.getReadQuantity(), false, true, false).Item1);
                    // A second processor logs in on its own; the server accepts any token it has
                    // issued.
                    Assert.True(new GraphQLWebProcessor(Login, Password, Settings.Instance.GqlServerUrl).SendModBusDeviceValues(device));
                }
                finally
                {
                    device.disconnect(true);
                }
                // The server keeps the last value per parameter, as the exact stringValue text.
                Assert.Equal(device.parameters[0].stringValue, server.Logs[("Устройство 1", 0)]);
                Assert.Equal(device.parameters[1].stringValue, server.Logs[("Устройство 1", 2)]);
                Assert.Equal((230.0).ToString(), device.parameters[0].stringValue);
            }
        }

        [Fact]
        public void WrongPasswordGetsNoTokenAndStoresNothing()
        {
            using (var server = new GraphQLServerStandIn(0, Login, Password))
            using (DeviceStandIn standIn = StartDevice())
            {
                Settings.Instance.GqlServerUrl = server.Url;
                ModBusDevice device = UploadingDevice(standIn.Port, "wrong");

                // The device connects even though the login fails; registration is skipped, as the
                // empty Devices shows below.
                Assert.True(device.Connect(ModBusDevicesCollection.getInstance(), new CommonConfig()));
                device.disconnect(true);

                var processor = new GraphQLWebProcessor(Login, "wrong", server.Url);
                // isConnected is false right after construction, so the constructor's login
                // attempt has already failed.
                Assert.False(processor.isConnected);
                Assert.False(processor.SendModBusDeviceValues(device));
                Assert.Empty(server.Devices);
                Assert.Empty(server.Logs);
            }
        }
    }
}
