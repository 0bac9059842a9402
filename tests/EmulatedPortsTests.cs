/*
 * Drives EmulatedPorts through a full port life against the in-memory BMIDI bus: add, connect,
 * feed bytes through the static callback, disconnect and remove. The bus state is static and
 * shared, so each test uses its own port name under "TestApp" to keep the tests from seeing each
 * other's ports.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace BTMidiConnector.Tests
{
    public class EmulatedPortsTests
    {
        [Fact]
        public void PortLifeRaisesArrivingData()
        {
            var port = new EmulatedPorts("TestApp", "Life Port");
            Assert.Equal(BMIDI.RESULT.OK, port.AddPort());
            Assert.Equal(BMIDI.RESULT.OK, port.ConnectPort());
            Assert.True(port.IsConnected);
            Assert.NotEqual(IntPtr.Zero, port.Handle);

            byte[]? received = null;
            port.MidiDataReceived += (sender, data) => received = data;
            byte[] sent = { 0x90, 0x3C, 0x7F };
            // The callback takes a raw pointer and a length, so the bytes are copied into
            // unmanaged memory first; the finally block frees it even when the callback throws.
            IntPtr native = Marshal.AllocHGlobal(sent.Length);
            try
            {
                Marshal.Copy(sent, 0, native, sent.Length);
                // The handle is the one the bus gave out on connect, and the callback must map it
                // back to this port for the event to fire.
                EmulatedPorts.onBMIDI_Data(port.Handle, native, sent.Length, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(native);
            }
            Assert.Equal(sent, received);

            Assert.Equal(BMIDI.RESULT.OK, port.DisconnectPort());
            Assert.False(port.IsConnected);
            Assert.Equal(BMIDI.RESULT.OK, port.RemovePort());
            // A second remove fails because the stub's RemovePort reports a missing index as
            // ERROR_PORT_DOES_NOT_EXIST.
            Assert.Equal(BMIDI.RESULT.ERROR_PORT_DOES_NOT_EXIST, port.RemovePort());
        }

        [Fact]
        public void ConnectingAPortNeverAddedFails()
        {
            var port = new EmulatedPorts("TestApp", "Never Added");
            // The bus refuses to connect to a port index that was never registered for the app ID.
            Assert.Equal(BMIDI.RESULT.ERROR_PORT_DOES_NOT_EXIST, port.ConnectPort());
            Assert.False(port.IsConnected);
        }
    }
}
