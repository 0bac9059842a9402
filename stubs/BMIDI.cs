// Stand-in for the BMIDI virtual MIDI bus library and its bus driver, which no registry serves.
// It keeps the bus in memory: ports registered per app, and the connections made to them. It
// carries the members that EmulatedPorts calls, and no others.
using System;
using System.Collections.Generic;

namespace BTMidiConnector
{
    public static class BMIDI
    {
        public enum RESULT
        {
            OK,
            ERROR_PORT_DOES_NOT_EXIST,
            UNKNOWN_ERROR_IO,
            ERROR_INVALID_PARAM
        }

        public enum PORT_DIR
        {
            INOUT
        }

        public delegate void CALLBACK_FUNC(IntPtr handle, IntPtr msg, int len, IntPtr userData);

        private class Connection
        {
            public CALLBACK_FUNC? Callback;
            public IntPtr UserData;
        }

        private static readonly object busLock = new object();
        // appID -> (port index -> port name)
        private static readonly Dictionary<string, Dictionary<int, string>> ports = new Dictionary<string, Dictionary<int, string>>();
        private static readonly Dictionary<IntPtr, Connection> connections = new Dictionary<IntPtr, Connection>();
        private static long lastHandle;

        public static bool isLibAvailable()
        {
            return true;
        }

        public static bool IsBusInstalled()
        {
            return true;
        }

        public static void UNLOCK_init()
        {
            // Nothing to unlock in the stand-in.
        }

        public static void UNLOCK_release()
        {
            // Nothing to unlock in the stand-in.
        }

        public static int GetPortIndexByName(string appID, string portName)
        {
            lock (busLock)
            {
                if (ports.TryGetValue(appID, out var appPorts))
                {
                    foreach (var port in appPorts)
                    {
                        if (port.Value == portName)
                        {
                            return port.Key;
                        }
                    }
                }
                return -1;
            }
        }

        public static RESULT AddPort(string appID, string portName, string publicName, ref int portIndex)
        {
            lock (busLock)
            {
                if (!ports.TryGetValue(appID, out var appPorts))
                {
                    appPorts = new Dictionary<int, string>();
                    ports[appID] = appPorts;
                }
                int existing = GetPortIndexByName(appID, portName);
                if (existing >= 0)
                {
                    portIndex = existing;
                    return RESULT.OK;
                }
                int index = 0;
                while (appPorts.ContainsKey(index))
                {
                    index++;
                }
                appPorts[index] = portName;
                portIndex = index;
                return RESULT.OK;
            }
        }

        public static RESULT RemovePort(string appID, int portIndex)
        {
            lock (busLock)
            {
                if (!ports.TryGetValue(appID, out var appPorts) || !appPorts.Remove(portIndex))
                {
                    return RESULT.ERROR_PORT_DOES_NOT_EXIST;
                }
                return RESULT.OK;
            }
        }

        public static RESULT Connect(string appID, int portIndex, PORT_DIR direction, CALLBACK_FUNC callback, IntPtr userData, ref IntPtr handle)
        {
            lock (busLock)
            {
                if (!ports.TryGetValue(appID, out var appPorts) || !appPorts.ContainsKey(portIndex))
                {
                    return RESULT.ERROR_PORT_DOES_NOT_EXIST;
                }
                handle = new IntPtr(++lastHandle);
                connections[handle] = new Connection
                {
                    Callback = callback,
                    UserData = userData
                };
                return RESULT.OK;
            }
        }

        public static RESULT Disconnect(IntPtr handle, PORT_DIR direction)
        {
            lock (busLock)
            {
                return connections.Remove(handle) ? RESULT.OK : RESULT.ERROR_INVALID_PARAM;
            }
        }

        public static string GetErrorString(RESULT result)
        {
            switch (result)
            {
                case RESULT.OK:
                    return "OK";
                case RESULT.ERROR_PORT_DOES_NOT_EXIST:
                    return "The port does not exist.";
                case RESULT.UNKNOWN_ERROR_IO:
                    return "Unknown I/O error on the bus.";
                case RESULT.ERROR_INVALID_PARAM:
                    return "Invalid parameter.";
                default:
                    return $"Unknown result {result}.";
            }
        }
    }
}
