/*
 * Lets the user pick a nearby Bluetooth LE device from a list and pair with it. The constructor
 * creates a BT_Devices_Enum that leaves out the given hardware IDs, binds its Devices collection
 * to the list box and starts its advertisement watcher. Errors from the enumerator are moved to
 * the UI thread and shown in an overlay. Connecting, from the button or a double-click, makes up
 * to three attempts. Each attempt refreshes the device's DeviceInformation and then calls
 * AttemptPairing, which tries custom pairing with auto-accept and a 15-second limit before falling
 * back to standard pairing. On success the window closes; otherwise the progress overlay is hidden
 * and the button is enabled again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;
using static System.Net.Mime.MediaTypeNames;
using Windows.Devices.Bluetooth.Advertisement;
using Application = System.Windows.Application;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using Windows.Media.Protection.PlayReady;

namespace BTMidiConnector
{
    /// <summary>
    /// Logique d'interaction pour window_devices_add.xaml
    /// </summary>
    public partial class Window_Devices_Add : Window
    {
        /// <summary>
        /// Supplies the devices shown in listBoxDevices and raises BluetoothErrorOccurred; created
        /// once per window in the constructor.
        /// </summary>
        private BT_Devices_Enum bluetoothDevicesEnum;
        public BluetoothLEDevice ConnectedDevice { get; private set; }

        /// <summary>
        /// Passes an empty list, so no device is filtered out of the results.
        /// </summary>
        public Window_Devices_Add() : this(new List<string>())
        {
        }

        public Window_Devices_Add(List<string> connectedDeviceHardwareIds)
        {
            // Must run first, because listBoxDevices and the overlay elements used below are only
            // set once the XAML has loaded.
            InitializeComponent();
            // Pass the connected devices's hardware ID to filter it out from the list
            bluetoothDevicesEnum = new BT_Devices_Enum(connectedDeviceHardwareIds);
            // The list shows the enumerator's Devices collection directly, so each selected item
            // is whatever the enumerator stores there, which ButtonConnect_Click expects to be a
            // BluetoothDeviceModel.
            listBoxDevices.ItemsSource = bluetoothDevicesEnum.Devices;
            // The handler is attached before the watcher starts, so an error raised while starting
            // still reaches OnBluetoothErrorOccurred.
            bluetoothDevicesEnum.BluetoothErrorOccurred += OnBluetoothErrorOccurred;
            bluetoothDevicesEnum.StartBluetoothLEAdvertisementWatcher();
        }

        /// <summary>
        /// The event can arrive on a non-UI thread, and UI elements may only be touched from the
        /// dispatcher thread; Invoke also blocks the raising thread until the overlay is shown.
        /// </summary>
        private void OnBluetoothErrorOccurred(object sender, string message)
        {
            // Marshal to UI thread
            Dispatcher.Invoke(() =>
            {
                ShowOverlay(message);
            });
        }

        private void ShowOverlay(string message)
        {
            overlayBorder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The second overlay reports connection progress, and each call replaces its text, so only
        /// the latest step is visible.
        /// </summary>
        private void ShowConnectOverlay(string message)
        {
            overlayTextBlock2.Text = message;
            overlayBorder2.Visibility = Visibility.Visible;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left mouse button is pressed, which this handler's
            // event guarantees, and it moves the window with the pointer.
            DragMove();
        }
        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine(WindowState.ToString() + "visibility");
            this.Close();
        }

        /// <summary>
        /// A double-click runs the same connect flow on the current selection, including the case
        /// where nothing is selected.
        /// </summary>
        private void ListBoxDevices_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ButtonConnect_Click(sender, e);
        }

        /// <summary>
        /// This is async void because it is an event handler, so nothing awaits it. Failures inside
        /// an attempt are caught per attempt so the loop and the button reset still run.
        /// </summary>
        private async void ButtonConnect_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for every attempt and delay, and is only enabled again at
            // the end of the method.
            buttonConnect.IsEnabled = false; // Disable button to prevent double-clicking
            ShowConnectOverlay("Preparing connection...");
            var device = listBoxDevices.SelectedItem;
            // If there is no selection or it is not a BluetoothDeviceModel, control goes straight
            // to the else branch, which just hides the progress overlay.
            if (device is BluetoothDeviceModel deviceToPair)
            {
                // Try connection with retry logic
                bool pairingSuccess = false;
                const int maxRetries = 3;
                
                // For example, if every refresh fails, attempts 1 and 2 each wait 1 s and retry,
                // and attempt 3 waits 3 s and breaks, which is about 5 s in total before the
                // overlay hides.
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    ShowConnectOverlay($"Pairing attempt {attempt}/{maxRetries}...");
                    Console.WriteLine($"Pairing attempt {attempt} for device: {deviceToPair.Name}");
                    
                    try
                    {
                        // Refresh device information before attempting pairing
                        ShowConnectOverlay("Refreshing device info...");
                        // A fresh DeviceInformation is fetched on every attempt so that the
                        // IsPaired check and the pairing call use the current pairing state, not
                        // the state from when the device was listed.
                        var deviceInfo = await RefreshDeviceInformation(deviceToPair);
                        
                        if (deviceInfo == null)
                        {
                            Console.WriteLine($"Failed to refresh device information for {deviceToPair.Name}");
                            if (attempt == maxRetries)
                            {
                                ShowConnectOverlay($"Failed to refresh device info");
                                await Task.Delay(3000);
                                break;
                            }
                            await Task.Delay(1000); // Wait before retry
                            continue;
                        }

                        // Check if device is already paired
                        if (deviceInfo.Pairing.IsPaired)
                        {
                            Console.WriteLine($"Device {deviceToPair.Name} is already paired");
                            ShowConnectOverlay($"Already paired!");
                            pairingSuccess = true;
                            await Task.Delay(1500);
                            break;
                        }

                        ShowConnectOverlay($"Connecting to {deviceToPair.Name}...");
                        // AttemptPairing returns null only when pairing threw an exception, which
                        // is handled here like a retryable error.
                        var pairingResult = await AttemptPairing(deviceInfo);
                        
                        if (pairingResult == null)
                        {
                            Console.WriteLine($"Pairing returned null for {deviceToPair.Name}");
                            if (attempt < maxRetries)
                            {
                                ShowConnectOverlay("Connection error, retrying...");
                                await Task.Delay(2000);
                                continue;
                            }
                            else
                            {
                                ShowConnectOverlay($"Connection failed after {maxRetries} attempts");
                                await Task.Delay(3000);
                                // On the last attempt, continue ends the loop, because attempt
                                // then exceeds maxRetries and pairingSuccess is still false.
                                continue;
                            }
                        }

                        // Handle pairing result
                        switch (pairingResult.Status)
                        {
                            // Both statuses count as success; the break here leaves only the
                            // switch, and the check after the switch leaves the loop.
                            case DevicePairingResultStatus.Paired:
                            case DevicePairingResultStatus.AlreadyPaired:
                                Console.WriteLine($"Pairing successful: {pairingResult.Status}");
                                ShowConnectOverlay("Connected successfully!");
                                pairingSuccess = true;
                                await Task.Delay(2000);
                                break;
                                
                            // These statuses are retried after 2 s; if it was the last attempt,
                            // the failure stays on screen for 3 s and the loop ends with
                            // pairingSuccess false.
                            case DevicePairingResultStatus.Failed:
                            case DevicePairingResultStatus.AuthenticationTimeout:
                            case DevicePairingResultStatus.AuthenticationNotAllowed:
                            case DevicePairingResultStatus.NotReadyToPair:
                            case DevicePairingResultStatus.AuthenticationFailure:
                                Console.WriteLine($"Pairing failed with status: {pairingResult.Status}");
                                if (attempt < maxRetries)
                                {
                                    ShowConnectOverlay($"Retry in progress... ({pairingResult.Status})");
                                    await Task.Delay(2000);
                                }
                                else
                                {
                                    ShowConnectOverlay($"Pairing failed: {pairingResult.Status}");
                                    await Task.Delay(3000);
                                }
                                break;
                                
                            // Any other status is shown as a failure and the loop moves on to the
                            // next attempt with no wait, except that the last attempt pauses 3 s
                            // so the message can be read.
                            default:
                                Console.WriteLine($"Unexpected pairing result: {pairingResult.Status}");
                                ShowConnectOverlay($"Pairing failed: {pairingResult.Status}");
                                if (attempt == maxRetries)
                                {
                                    await Task.Delay(3000);
                                }
                                break;
                        }
                        
                        if (pairingSuccess)
                            break;
                    }
                    catch (Exception ex)
                    {
                        // RefreshDeviceInformation and AttemptPairing catch their own exceptions,
                        // so this only handles errors raised elsewhere in the attempt.
                        Console.WriteLine($"Pairing attempt {attempt} failed with exception: {ex.Message}");
                        if (attempt < maxRetries)
                        {
                            ShowConnectOverlay("Connection error, retrying...");
                            await Task.Delay(2000);
                        }
                        else
                        {
                            ShowConnectOverlay($"Connection failed after {maxRetries} attempts");
                            await Task.Delay(3000);
                        }
                    }
                }

                // The window closes only after a successful pairing; after a failure it stays open
                // so another device can be chosen.
                if (pairingSuccess)
                {
                    Close();
                }
                else
                {
                    overlayBorder2.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                overlayBorder2.Visibility = Visibility.Collapsed;
            }
            buttonConnect.IsEnabled = true;
        }



        /// <summary>
        /// First looks the device up again by its DeviceInformation Id, and if that gives null,
        /// looks it up by BluetoothAddress; returns null if both fail or any exception is thrown,
        /// which the caller treats as a failed refresh.
        /// </summary>
        private async Task<DeviceInformation> RefreshDeviceInformation(BluetoothDeviceModel deviceModel)
        {
            try
            {
                // Try to refresh device info using the device ID
                var refreshedInfo = await DeviceInformation.CreateFromIdAsync(deviceModel.DeviceInformation.Id);
                if (refreshedInfo != null)
                {
                    Console.WriteLine($"Successfully refreshed device info for {deviceModel.Name}");
                    return refreshedInfo;
                }
                else
                {
                    Console.WriteLine($"Failed to refresh device info for {deviceModel.Name} - CreateFromIdAsync returned null");
                }

                // Fallback: try to create from Bluetooth address
                using var device = await BluetoothLEDevice.FromBluetoothAddressAsync(deviceModel.BluetoothAddress);
                // If FromBluetoothAddressAsync gives null as well, there is nothing left to try
                // and the method returns null below.
                if (device != null)
                {
                    Console.WriteLine($"Found device via Bluetooth address: {deviceModel.Name}");
                    return device.DeviceInformation;
                }

                Console.WriteLine($"Could not refresh device information for {deviceModel.Name}");
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception while refreshing device info for {deviceModel.Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns the pairing result from custom or standard pairing, or null if any step throws.
        /// </summary>
        private async Task<DevicePairingResult> AttemptPairing(DeviceInformation deviceInfo)
        {
            try
            {
                // Try custom pairing first
                var customPairing = deviceInfo.Pairing.Custom;
                // Without a custom pairing object, or when the device reports it cannot pair, the
                // custom path is skipped and PairAsync uses the default pairing flow.
                if (customPairing == null || !deviceInfo.Pairing.CanPair)
                {
                    Console.WriteLine("Custom pairing not available, trying standard pairing");
                    // Try standard pairing if custom not available
                    var standardResult = await deviceInfo.Pairing.PairAsync();
                    return standardResult;
                }

                // Set up pairing request handler
                customPairing.PairingRequested += CustomPairing_PairingRequested;
                
                Console.WriteLine("Starting custom pairing with None protection level");
                
                // Start pairing with timeout
                var pairingTask = customPairing.PairAsync(DevicePairingKinds.None);
                // The timer races the custom pairing: whichever finishes first wins in WhenAny, so
                // custom pairing is given at most 15 000 ms before the fallback starts.
                var timeoutTask = Task.Delay(15000); // 15 second timeout
                
                var completedTask = await Task.WhenAny(pairingTask.AsTask(), timeoutTask);
                
                // After a timeout the custom operation is cancelled and its handler is detached,
                // so it is not left running or subscribed while standard pairing runs.
                if (completedTask == timeoutTask)
                {
                    Console.WriteLine("Custom pairing timed out, trying standard pairing");
                    // Cancel the custom pairing, clean up and try standard pairing
                    pairingTask.Cancel();
                    try { customPairing.PairingRequested -= CustomPairing_PairingRequested; } catch { }
                    
                    var standardResult = await deviceInfo.Pairing.PairAsync();
                    return standardResult;
                }
                
                // The pairing task has already finished here, so this await returns its result at
                // once.
                var result = await pairingTask;
                
                // Clean up handler
                try { customPairing.PairingRequested -= CustomPairing_PairingRequested; } catch { }
                
                Console.WriteLine($"Custom pairing completed with status: {result.Status}");
                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception during pairing for {deviceInfo.Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Accepts with no PIN or confirmation, which matches the DevicePairingKinds.None request
        /// made in AttemptPairing.
        /// </summary>
        private void CustomPairing_PairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            Console.WriteLine("Pairing requested for device, auto-accepting");
            // Automatically accept pairing requests
            args.Accept();
        }
    }
}
