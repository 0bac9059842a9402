/*
 * Checks two behaviours of BT_Devices_Enum with no real devices: the error event raised when the
 * advertisement watcher starts, and which listed devices a connect notice removes. The handler is
 * attached before the watcher starts, so a message raised during the start call is still caught.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BTMidiConnector.Tests
{
    public class BT_Devices_EnumTests
    {
        [Fact]
        public void StartingTheWatcherWithoutBluetoothRaisesTheError()
        {
            // As the window does: attach the handler, then start the watcher.
            var devicesEnum = new BT_Devices_Enum(new List<string>());
            var messages = new List<string>();
            devicesEnum.BluetoothErrorOccurred += (sender, message) => messages.Add(message);

            devicesEnum.StartBluetoothLEAdvertisementWatcher();

            // Exactly one message, with this exact text, is expected; a second or a different
            // message fails the test.
            Assert.Equal(new[] { "Please make sure the system Bluetooth is turned on." }, messages);
        }

        [Fact]
        public void OnDeviceConnectedRemovesOnlyKnownNames()
        {
            var devicesEnum = new BT_Devices_Enum();
            devicesEnum.Devices.Add(new BluetoothDeviceModel { BluetoothAddress = 1, Name = "SMK25V2" });
            devicesEnum.Devices.Add(new BluetoothDeviceModel { BluetoothAddress = 2, Name = "Other Keyboard" });

            devicesEnum.OnDeviceConnected(1, "SMK25V2");
            devicesEnum.OnDeviceConnected(2, "Other Keyboard");

            // Both entries get a connect call, yet only address 2 is expected to remain, so the
            // SMK25V2 entry is removed and the other name is kept.
            Assert.Equal(new ulong[] { 2 }, devicesEnum.Devices.Select(d => d.BluetoothAddress));
        }
    }
}
