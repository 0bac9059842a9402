/*
 * Scans Bluetooth LE advertisements and keeps an observable list of nearby devices whose
 * advertised local name exactly matches one of a fixed set of names. Construction starts the
 * watcher. A matching advertisement is dropped if its address was reported through
 * OnDeviceConnected, or if that address, turned into a MIDII_ hardware ID, is among the IDs given
 * to the constructor. Otherwise the device is added to Devices on the WPF dispatcher thread, or
 * its name is refreshed. OnDeviceConnected and OnDeviceDisconnected maintain the connected-address
 * list that the handler checks under a lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Lights;
using Windows.Devices.Radios;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
namespace BTMidiConnector
{
    internal class BT_Devices_Enum
    {
        private BluetoothLEAdvertisementWatcher? bleWatcher;
        /// <summary>
        /// Only the advertisement handler adds or renames entries here, on the dispatcher thread;
        /// StartBluetoothLEAdvertisementWatcher empties it and OnDeviceConnected removes entries on
        /// its caller's thread.
        /// </summary>
        public ObservableCollection<BluetoothDeviceModel> Devices { get; private set; } = new ObservableCollection<BluetoothDeviceModel>();

        // Event to notify when Bluetooth errors occur
        public event EventHandler<string>? BluetoothErrorOccurred;

        private Regex regex = new Regex(@"^SM.*\(Bluetooth MIDI IN\)$");
        /// <summary>
        /// List.Contains compares exactly and case-sensitively, so each casing that must match
        /// needs its own entry; advertisements with any other local name are ignored.
        /// </summary>
        private List<string> specificDeviceNames = new List<string> { "SMC-PAD", "SMC-PAD Pocket", "SMK-37 Pro_BLE", "SMK-37 Elite_BLE", "SMK25II", "FootCtrl", "FootCtrlPlus", "SMK25Mini", "SMK25", "SMC-Mixer", "SMK25V2", "Smk25V2", "SMK25v2", "VMK25", "VMK25Pro", "VMP16", "VMX8", "MidiPortA", "MidiPortB", "SMARTKEY25", "Midi Transceiver", "STARRYKEY-37 PLAY_BLE", "STARRYPAD MINI", "MKE-P37_BLE"};
        /// <summary>
        /// Holds addresses reported by OnDeviceConnected; the list is also the lock object for
        /// every read and write of itself.
        /// </summary>
        private List<ulong> connectedDevices = new List<ulong>();
        /// <summary>
        /// Taken from the constructor and not changed afterwards; compared against IDs built by
        /// ConvertBluetoothAddressToHardwareId.
        /// </summary>
        private List<string> connectedDeviceHardwareIds = new List<string>();

        public BT_Devices_Enum() : this(new List<string>())
        {
        }

        /// <summary>
        /// A null list is replaced with an empty one, and scanning starts before the constructor
        /// returns, so Devices can begin filling at once.
        /// </summary>
        public BT_Devices_Enum(List<string> alreadyConnectedHardwareIds)
        {
            // Store the connected device hardware IDs for CoreMIDI filtering
            connectedDeviceHardwareIds = alreadyConnectedHardwareIds ?? new List<string>();
            Console.WriteLine($"BT_Devices_Enum initialized with {connectedDeviceHardwareIds.Count} already connected device hardware IDs:");
            foreach (var hardwareId in connectedDeviceHardwareIds)
            {
                Console.WriteLine($"  - {hardwareId}");
            }

            StartBluetoothLEAdvertisementWatcher();
        }

        /// <summary>
        /// Checks whether the system Bluetooth radio is turned on
        /// </summary>
        public async Task<bool> IsBluetoothOnAsync()
        {
            // Only the first radio of kind Bluetooth is checked; with no Bluetooth radio the
            // result is false.
            var radios = await Radio.GetRadiosAsync();
            var bluetoothAdapter = radios.FirstOrDefault(radio => radio.Kind == RadioKind.Bluetooth);
            return bluetoothAdapter != null && bluetoothAdapter.State == RadioState.On;
        }
        #region Device Matching Methods

        /// <summary>
        /// Converts a Bluetooth address to a MIDII_ device hardware ID format
        /// </summary>
        /// <param name="bluetoothAddress">The Bluetooth address to convert</param>
        /// <returns>Hardware ID in MIDII_ format</returns>
        private string ConvertBluetoothAddressToHardwareId(ulong bluetoothAddress)
        {
            try
            {
                // Extract the last 4 bytes of the Bluetooth address for MIDII_ format
                var addressBytes = (uint)(bluetoothAddress & 0xFFFFFFFF);
                // Masking keeps the low 32 bits and X8 pads them to eight uppercase hex digits, so
                // address 0x0011AABBCCDD becomes MIDII_AABBCCDD; addresses differing only in the
                // top two bytes give the same ID.
                return $"MIDII_{addressBytes:X8}";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error converting Bluetooth address {bluetoothAddress:X12} to hardware ID: {ex.Message}");
                return string.Empty;
            }
        }

        #endregion

        /// <summary>
        /// Clears Devices and creates a new watcher each time it runs; a watcher from an earlier
        /// call is unsubscribed and stopped first.
        /// </summary>
        internal void StartBluetoothLEAdvertisementWatcher()
        {
            try
            {
                if (bleWatcher != null)
                {
                    bleWatcher.Received -= OnAdvertisementReceived;
                    bleWatcher.Stop();
                }
                Devices.Clear();
                bleWatcher = new BluetoothLEAdvertisementWatcher();
                // Active scanning also requests scan responses, where a device may place the local
                // name that the name filter depends on.
                bleWatcher.ScanningMode = BluetoothLEScanningMode.Active;
                bleWatcher.Received += OnAdvertisementReceived;
                bleWatcher.Start();
            }
            catch (Exception)
            {
                // Any failure while stopping, creating or starting the watcher is reported only
                // through this fixed message; the exception itself is discarded.
                BluetoothErrorOccurred?.Invoke(this, "Please make sure the system Bluetooth is turned on.");

            }
        }

        
        
        /// <summary>
        /// Runs once per received advertisement, so one device triggers it repeatedly; being async
        /// void, its exceptions are not returned to the watcher.
        /// </summary>
        private async void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {

            var bluetoothAddress = args.BluetoothAddress;
            var deviceName = args.Advertisement.LocalName;

            // Filter out devices that are already connected
            lock (connectedDevices)
            {
                if (connectedDevices.Contains(bluetoothAddress))
                {
                    return;
                }
            }

            // Specific check for device names
            if (specificDeviceNames.Contains(deviceName))
            {
                // Convert Bluetooth address to hardware ID for filtering
                var deviceHardwareId = ConvertBluetoothAddressToHardwareId(bluetoothAddress);

                // Filter based on already connected devices from main UI
                if (connectedDeviceHardwareIds.Contains(deviceHardwareId))
                {
                    Console.WriteLine($"Device '{deviceName}' (Hardware ID: {deviceHardwareId}) is already connected in main UI, filtering from discovery list");
                    return;
                }

                // Update UI elements on the UI thread
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    // Find existing device by Bluetooth address
                    var existingDevice = Devices.FirstOrDefault(d => d.BluetoothAddress == bluetoothAddress);
                    // Dispatcher.Invoke runs this lambda on the UI thread and returns its Task for
                    // the outer await; after the await below it resumes on that thread, so Devices
                    // is changed only there.
                    if (existingDevice == null)
                    {
                        using var bleDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress);
                        var deviceInformation = bleDevice?.DeviceInformation;
                        // Checked again because another advertisement for the same address can
                        // pass the first lookup while this one awaits FromBluetoothAddressAsync;
                        // without it the device could be added twice.
                        if (deviceInformation != null && !Devices.Any(d => d.BluetoothAddress == bluetoothAddress))
                        {
                            Devices.Add(new BluetoothDeviceModel
                            {
                                BluetoothAddress = bluetoothAddress,
                                Name = deviceName,
                                DeviceInformation = deviceInformation,
                                Id = deviceInformation.Id
                            });
                        }
                    }
                    else
                    {
                        // Update existing device
                        existingDevice.Name = deviceName;
                    }
                });
            }
        }

        /// <summary>
        /// Only listed names are recorded; a duplicate address is ignored, and a new one drops its
        /// Devices entry at once and blocks its later advertisements until OnDeviceDisconnected.
        /// </summary>
        public void OnDeviceConnected(ulong bluetoothAddress, string deviceName)
        {
            // Specific check for device names
            if (specificDeviceNames.Contains(deviceName))
            {
                lock (connectedDevices)
                {
                    if (!connectedDevices.Contains(bluetoothAddress))
                    {
                        connectedDevices.Add(bluetoothAddress);
                        // Remove from Devices if present
                        var deviceToRemove = Devices.FirstOrDefault(d => d.BluetoothAddress == bluetoothAddress);
                        if (deviceToRemove != null)
                        {
                            Devices.Remove(deviceToRemove);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removing the address lets its next advertisement pass the filter again; nothing is
        /// re-added here, and an unknown address changes nothing.
        /// </summary>
        public void OnDeviceDisconnected(ulong bluetoothAddress)
        {
            lock (connectedDevices)
            {
                if (connectedDevices.Contains(bluetoothAddress))
                {
                    connectedDevices.Remove(bluetoothAddress);
                }
            }
        }

    }

    /// <summary>
    /// Name comes from the advertisement and is overwritten by later ones from the same address; Id
    /// is copied from DeviceInformation.Id when the entry is created.
    /// </summary>
    public class BluetoothDeviceModel
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public ulong BluetoothAddress { get; set; }
        public Windows.Devices.Enumeration.DeviceInformation? DeviceInformation { get; set; }
    }
}
