/*
 * Wraps a named virtual MIDI port from the BMIDI native library and passes the bytes it delivers
 * to a .NET event; MidiDeviceInfo separately records a device name and its MIDI in and out port
 * IDs. Constructing EmulatedPorts checks that the library and its bus driver exist and calls
 * UNLOCK_init. AddPort registers the port by name, and ConnectPort looks the index up again,
 * retries the connection and, on success, stores the handle in a static map. The single static
 * callback uses that map to find the instance whose MidiDataReceived it raises, and DisconnectPort
 * removes the entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BTMidiConnector
{
    public class EmulatedPorts
    {
        /// <summary>
        /// Together with portName, this is the key for every BMIDI lookup; ConnectPort re-reads the
        /// port index from both on each attempt.
        /// </summary>
        public string appID;
        public string portName;
        public IntPtr Handle { get; private set; }
        public int PortIndex { get; private set; }
        public bool IsConnected { get; private set; }

        public event EventHandler<byte[]>? MidiDataReceived;

        /// <summary>
        /// Throws InvalidOperationException when the library or bus driver is missing, so no
        /// instance is created without both.
        /// </summary>
        public EmulatedPorts(string appID, string portName)
        {
            this.appID = appID;
            this.portName = portName;
            Handle = IntPtr.Zero;
            IsConnected = false;
            InitializeLibrary();
        }

        private void InitializeLibrary()
        {
            if (!BMIDI.isLibAvailable())
            {
                Console.WriteLine("BMIDI library is not installed.");
                throw new InvalidOperationException("BMIDI library is not available.");
            }

            if (!BMIDI.IsBusInstalled())
            {
                Console.WriteLine("BMIDI bus driver is not installed.");
                throw new InvalidOperationException("BMIDI bus driver is not installed.");
            }

            BMIDI.UNLOCK_init();
            System.Threading.Thread.Sleep(100); // Small delay after init
        }

        public BMIDI.RESULT AddPort()
        {
            // The index found by name is passed by ref to AddPort and becomes PortIndex only on
            // OK; after any other result PortIndex keeps its earlier value.
            int portIndex = BMIDI.GetPortIndexByName(appID, portName);
            var result = BMIDI.AddPort(appID, portName, portName, ref portIndex);
            if (result == BMIDI.RESULT.OK)
            {
                PortIndex = portIndex;
            }
            return result;
        }

        public BMIDI.RESULT RemovePort()
        {
            // A negative index, left by a successful removal or a failed lookup in ConnectPort,
            // returns ERROR_PORT_DOES_NOT_EXIST without calling the library.
            if (PortIndex >= 0)
            {
                var result = BMIDI.RemovePort(appID, PortIndex);
                if (result == BMIDI.RESULT.OK)
                {
                    PortIndex = -1;
                }
                return result;
            }
            return BMIDI.RESULT.ERROR_PORT_DOES_NOT_EXIST;
        }

        public BMIDI.RESULT ConnectPort()
        {
            BMIDI.RESULT result = BMIDI.RESULT.ERROR_INVALID_PARAM;
            IntPtr newHandle = IntPtr.Zero;

            // Up to 30 attempts. A port not found waits 500 ms, a port-missing or IO result from
            // Connect waits 500 or 1000 ms, and an invalid parameter waits 20 ms, so 30 IO errors
            // take about 30 s. OK or any other result ends the loop.
            for (int i = 0; i < 30; i++)
            {
                // Get the latest port index before connecting (it might have changed after power cycle)
                PortIndex = BMIDI.GetPortIndexByName(appID, portName);
                // A port not found here is waited for, unlike a port that is missing in the lookup
                // after a failed Connect below.
                if (PortIndex < 0)
                {
                    Console.WriteLine($"Port '{portName}' not found for app '{appID}'");
                    result = BMIDI.RESULT.ERROR_PORT_DOES_NOT_EXIST;
                    System.Threading.Thread.Sleep(500);
                    continue;
                }

                var connectResult = BMIDI.Connect(appID, PortIndex, BMIDI.PORT_DIR.INOUT, onBMIDI_DataRef, IntPtr.Zero, ref newHandle);

                if (connectResult == BMIDI.RESULT.ERROR_PORT_DOES_NOT_EXIST || connectResult == BMIDI.RESULT.UNKNOWN_ERROR_IO)
                {
                    // Check one more time if port really got removed
                    PortIndex = BMIDI.GetPortIndexByName(appID, portName);
                    // Once the port has vanished after Connect failed, retrying cannot help, so
                    // the loop ends with ERROR_PORT_DOES_NOT_EXIST.
                    if (PortIndex < 0)
                    {
                        Console.WriteLine("ERROR: port got removed externally.");
                        result = BMIDI.RESULT.ERROR_PORT_DOES_NOT_EXIST;
                        break;
                    }

                    if (i == 0)
                    {
                        Console.WriteLine("waiting for public port to exist...");
                    }

                    // For UNKNOWN_ERROR_IO, wait longer
                    if (connectResult == BMIDI.RESULT.UNKNOWN_ERROR_IO)
                    {
                        Console.WriteLine($"Unknown IO error on attempt {i + 1}, retrying...");
                        System.Threading.Thread.Sleep(1000);
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(500);
                    }

                    // Store this result in case all attempts fail
                    result = connectResult;
                    continue;
                }

                if (connectResult == BMIDI.RESULT.ERROR_INVALID_PARAM)
                {
                    // Invalid parameter - just retry without waiting as long
                    Console.WriteLine($"Invalid parameter for port '{portName}', retrying...");
                    result = connectResult;
                    System.Threading.Thread.Sleep(20);
                    continue;
                }

                result = connectResult;
                if (result == BMIDI.RESULT.OK)
                {
                    // Registered before Handle is set, so the callback can find this instance from
                    // the handle the library passes it.
                    handleToInstanceMap[newHandle] = this;
                    Handle = newHandle;
                    IsConnected = true;
                    Console.WriteLine($"Successfully connected to port '{portName}'");
                    break; // Exit loop on success
                }
                else
                {
                    Console.WriteLine($"Unexpected result connecting to port '{portName}': {BMIDI.GetErrorString(result)}");
                    break; // Exit loop on unexpected error
                }
            }

            // Called on every way out of the loop, whether the connection succeeded or failed.
            BMIDI.UNLOCK_release();
            return result;
        }

        public BMIDI.RESULT DisconnectPort()
        {
            // The map entry and Handle are cleared whatever the library returns, so the instance
            // counts as disconnected even after an error result.
            var result = BMIDI.Disconnect(Handle, BMIDI.PORT_DIR.INOUT);
            handleToInstanceMap.TryRemove(Handle, out _);
            Handle = IntPtr.Zero;
            IsConnected = false;
            return result;
        }

        /// <summary>
        /// The same static callback is passed to every Connect call. Bytes are copied into a new
        /// managed array first, and a handle missing from the map, as after DisconnectPort, is
        /// still logged but raises no event.
        /// </summary>
        public static void onBMIDI_Data(IntPtr handle, IntPtr nativeMsg, int len, IntPtr userData)
        {
            byte[] msg = new byte[len];
            Marshal.Copy(nativeMsg, msg, 0, len);

            var instance = FindInstanceByHandle(handle);
            if (instance != null)
            {
                instance.MidiDataReceived?.Invoke(instance, msg);
            }

            // Debug logging with timestamp
            string hexString = "";
            DateTime timestamp = DateTime.Now;
            Console.WriteLine($"Received {len} MIDI bytes at {timestamp:yyyy-MM-dd HH:mm:ss.fff}");
            // Each byte becomes two uppercase hex digits and a space, so bytes 0x90 and 0x3C log
            // as "90 3C ".
            for (int i = 0; i < len; i++)
            {
                hexString += $"{msg[i]:X2} ";
            }
            Console.WriteLine($"  {hexString}");
        }

        private static EmulatedPorts? FindInstanceByHandle(IntPtr handle)
        {
            if (handleToInstanceMap.TryGetValue(handle, out var instance))
            {
                return instance;
            }
            return null;
        }

        /// <summary>
        /// Kept in a static field so the delegate passed to Connect stays referenced and is not
        /// garbage-collected while native code can still call it.
        /// </summary>
        private static BMIDI.CALLBACK_FUNC onBMIDI_DataRef = new BMIDI.CALLBACK_FUNC(onBMIDI_Data);
        /// <summary>
        /// Shared by all instances and read from the static callback; ConcurrentDictionary allows
        /// that lookup alongside adds and removes from other threads.
        /// </summary>
        private static ConcurrentDictionary<IntPtr, EmulatedPorts> handleToInstanceMap = new ConcurrentDictionary<IntPtr, EmulatedPorts>();
    }

    /// <summary>
    /// Only MidiInPortId is fixed at construction; the name and output port ID can be replaced
    /// later through the setters.
    /// </summary>
    public class MidiDeviceInfo
    {
        public string DeviceName { get; private set; }
        public string MidiInPortId { get; }
        public string MidiOutPortId { get; private set; }


        public MidiDeviceInfo(string deviceName, string midiInPortId, string midiOutPortId)
        {
            DeviceName = deviceName;
            MidiInPortId = midiInPortId;
            MidiOutPortId = midiOutPortId;
        }

        public void SetMidiOutPortId(string midiOutPortId)
        {
            MidiOutPortId = midiOutPortId;
        }

        public void SetDeviceName(string deviceName)
        {
            DeviceName = deviceName;
        }

        public override string ToString()
        {
            return $"DeviceName: {DeviceName}, MidiInPortId: {MidiInPortId}, MidiOutPortId: {MidiOutPortId}";
        }
    }
}
