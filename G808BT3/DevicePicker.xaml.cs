/*
 * Shows the BLE and HID devices found by a platform's scanners in a list, and lets the user select
 * one and ask to connect to it or update it. StartScanning attaches deviceEvent to both drivers'
 * discovery events, binds a fresh observable collection to devicesView, and starts the BLE scanner
 * and then the HID scanner. deviceEvent adds, refreshes or removes entries by UIRecord equality.
 * The tap, SelectionChanged and ItemSelected handlers share pastRecord, so each new selection
 * clears the previous record's flag. Stop asks both scanners to stop and waits until
 * bleScannerEnded clears the stopping flag before it empties the list.
 */
using G808BT3Sys;
using ISerialMP.Interop;
using ISerialMP;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace G808BT3;

public partial class DevicePicker : ContentView
{
    protected NativeBLE? ble;
    protected NativeHID? hid;
    /// <summary>
    /// Stop sets this to true and then polls it from a thread-pool task until bleScannerEnded sets
    /// it back to false; volatile makes that polling loop see the change.
    /// </summary>
    private volatile bool stopping = false;
    private readonly SynchronizationContext context = SynchronizationContext.Current ?? new();
    /// <summary>
    /// Holds the record most recently marked selected, so the next selection can clear its
    /// IsSelected.
    /// </summary>
    private UIRecord? pastRecord;
    protected ObservableCollection<UIRecord> devices = new();

    public event EventHandler<UIRecord>? DeviceSelectedToConnect;
    protected void OnDeviceSelectedToConnect(UIRecord record)
    {   // may be called from a driver thread, so marshall to the UI thread
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            DeviceSelectedToConnect?.Invoke(this, record);
        });
    }
    public event EventHandler<UIRecord>? DeviceSelectedToUpdate;
    protected void OnDeviceSelectedToUpdate(UIRecord record) => DeviceSelectedToUpdate?.Invoke(this, record);

    public DevicePicker()
    {
        InitializeComponent();
    }

    public void StartScanning(INative platform)
    {
        ble = platform.BLE;
        hid = platform.HID;

        // bleScannerEnded detaches these three handlers when the BLE scan ends.
        ble.NewDeviceDiscovered += deviceEvent;
        hid.NewDeviceDiscovered += deviceEvent;
        ble.BLEScanEnded += bleScannerEnded;

        if (ble?.ScannerRunning == false)
        {
            // Each start gets a new collection bound to the view, so entries from an earlier scan
            // are not shown.
            devices = new ObservableCollection<UIRecord>();
            devicesView.ItemsSource = devices;
            if (ble?.StartScanner() == true)
            {
                // HID scanning and the busy indicator start only when StartScanner on the BLE
                // driver returns true.
                hid.StartScanner();
                IsVisible = true;
                cylonEye.IsRunning = true;
            }
        }
    }
    private void DevicesView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection is IReadOnlyList<object> selection
            && selection.FirstOrDefault() is UIRecord selected)
        {
            if (pastRecord != null)
            {
                pastRecord.IsSelected = false;
            }
            selected.IsSelected = true;
            pastRecord = selected;
        }
    }
    private void DevicesView_ItemSelected(object? sender, SelectedItemChangedEventArgs e)
    {
        if (e.SelectedItem is UIRecord selected)
        {
            if (OperatingSystem.IsIOS())
            {
                // On iOS the record is removed and reinserted at the same index, for example taken
                // from index 3 and put back at 3, so the list redraws that row with its new
                // selection state.
                int location = devices.IndexOf(selected);
                devices.RemoveAt(location);
                if (pastRecord != null)
                {
                    pastRecord.IsSelected = false;
                }
                selected.IsSelected = true;
                devices.Insert(location > -1 ? location : 0, selected);
                pastRecord = selected;
            }
            else
            {
                if (pastRecord != null)
                {
                    pastRecord.IsSelected = false;
                }
                selected.IsSelected = true;
                pastRecord = selected;
            }
        }
    }
    public async Task Stop()
    {
        if (ble?.ScannerRunning == true)
        {
            IsVisible = false;
            devicesView.IsEnabled = false;
            stopping = true;
            ble?.StopScanner();
            hid?.StopScanner();
            // The wait runs on a thread-pool thread and checks every millisecond, which keeps the
            // UI thread free until bleScannerEnded clears stopping.
            await Task.Run(() =>
            {
                while (stopping)
                {
                    Thread.Sleep(1);
                }
            });
            devicesView.ItemsSource = null;
            devices.Clear();
            cylonEye.IsRunning = false;
            devicesView.IsEnabled = true;
        }
    }

    void deviceEvent(object? sender, UniversalDeviceRecord e)
    {
        // A new wrapper is built for every event, so IndexOf and Remove find the listed entry
        // through UIRecord equality rather than by reference.
        UIRecord d = new(e);
        if (e.DeviceEvent == DevicePresence.BLE_DeviceFound ||
            e.DeviceEvent == DevicePresence.HID_DeviceFound)
        {
            int location = devices.IndexOf(d);
            if (location < 0)
            {
                devices.Add(d);
            }
            else
            {
                // The existing object stays in the list and is updated in place, so pastRecord and
                // any bindings still refer to it.
                devices[location].Update(d);
            }
        }
        else
        {
            // Any event other than the two "found" values is treated as a removal, and the list
            // source is unbound around the Remove and then rebound.
            devicesView.ItemsSource = null;
            devices.Remove(d);
            devicesView.ItemsSource = devices;
        }
    }

    /// <summary>
    /// Runs when the BLE scan ends: it releases the wait in Stop and detaches the handlers, so
    /// later driver events no longer reach this view.
    /// </summary>
    void bleScannerEnded(Object? sender, EventArgs e)
    {
        stopping = false;
        if (ble != null)
        {
            ble.NewDeviceDiscovered -= deviceEvent;
            ble.BLEScanEnded -= bleScannerEnded;
        }
        if (hid != null)
        {
            hid.NewDeviceDiscovered -= deviceEvent;
        }
    }

    private void TapGestureRecognizer_Tapped(object? sender, TappedEventArgs e)
    {
        if (sender is Border border)
        {
            if (border.Parent is ViewCell cellParent)
            {
                if (cellParent.BindingContext is UIRecord record)
                {
                    // Tapping the record that is already selected changes nothing; on iOS
                    // ForceUpdateSize lets the cell resize for its new state.
                    if (pastRecord != record)
                    {
                        if (pastRecord != null)
                        {
                            pastRecord.IsSelected = false;
                        }
                        record.IsSelected = true;
                        pastRecord = record;
                        if (OperatingSystem.IsIOS())
                        {
                            cellParent.ForceUpdateSize();
                        }
                    }
                }
            }
        }
    }
    private void deviceConnectButtonClicked(object? sender, EventArgs e)
    {
        if (sender is Button button)
        {
            if (button.BindingContext is UIRecord record)
            {
                // Connect requests go through the method that marshals to the main thread, while
                // update requests are raised directly on the calling thread.
                OnDeviceSelectedToConnect(record);
            }
        }
    }
    private void Port_LogEvent(object? sender, string text)
    {
        Console.WriteLine(text);
    }

    private void deviceUpdateButtonClicked(object? sender, EventArgs e)
    {
        if (sender is Button button)
        {
            if (button.BindingContext is UIRecord record)
            {
                 OnDeviceSelectedToUpdate(record);
            }
        }
    }
}
