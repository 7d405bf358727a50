/*
 * MainPage lets the user choose a gauge and then shows it. The device picker scans for BLE devices
 * matched by the "G808" and "G812" filters and for HID devices with the listed VID/PID pair.
 * Choosing a device stops the scan, runs a connection popup, and on success places the gauge's
 * view in contentHolder. When that gauge reports its connection closed, the view is removed and
 * scanning restarts. The constructor sets up filters and handlers, and scanning first starts from
 * Loaded, after the permission prompts. The same saveKey object is handed to every gauge that
 * connects.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using CommunityToolkit.Maui.Extensions;

using ISerialMP;
using ISerialMP.Interop;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

using G808BT3Sys;


namespace G808BT3
{
    public partial class MainPage : ContentPage
    {
        #region public variables
        public  static Page              Page;
        public  static SynchronizationContext Context;

        protected IGauge     gauge;
        public  INative Native  {get;     protected set;}
        #endregion

        #region private variables
        private static string     ver = "0.0.E";
        /// <summary>
        /// The keypad writes to this object's Value rather than replacing it, so each gauge given
        /// this instance at connect time holds the same object.
        /// </summary>
        private Pointer<int> saveKey = new();
        #endregion

        #region constructor whenever this is created
        public MainPage           ()
        {
            // Resolves the platform interface from the app's service container, and throws before
            // the XAML is built if none is registered.
            Native   = IPlatformApplication.Current.Services.GetService<INative>() ?? throw new ArgumentNullException("No native interface available");

            InitializeComponent ();

            // Captured from the thread running the constructor; construction throws if that thread
            // has no synchronization context.
            ISerial.UIContext                  = SynchronizationContext.Current ?? throw new NullReferenceException ("UIContext is null");
            Page               = this;
            verLabel.Text      = ver;

            // Clearing first leaves exactly the two name filters on the BLE side.
            Native.BLE.ScanFilters.Clear            ();
            Native.BLE.ScanFilters.Add              ("G808");
            Native.BLE.ScanFilters.Add              ("G812");
            Native.HID.ScanFilters.Add              (VidPidPair.STM_HID_CubeMX);
            Native.BLE.AdvertisementTimeout = 10000;

            Appearing                  += MainPage_Appearing;
            Loaded                     += MainPage_Loaded;
            devicePicker.DeviceSelectedToConnect += DevicePicker_DeviceSelected;
            devicePicker.DeviceSelectedToUpdate += DevicePicker_DeviceSelectedToUpdate;
            keyButton.Clicked          += KeyButton_Clicked;

            // "X4" gives at least four uppercase hex digits, so a key of 255 shows as "Key: 00FF".
            keyButton.Text = "Key: " + saveKey.Value.ToString("X4");

            // Registers the disconnect below to run when the app shuts down.
            CurrentDevice.OnAppDestroying = new Action (onAppDestroying);

            if (CurrentDevice.WideUI)
                devicePicker.WidthRequest = 450d;
        }
        #endregion

        protected async void onAppDestroying    ()
        {
            // With no gauge, ?. yields null and ?? turns it into false, so nothing is sent.
            if (gauge?.Port.IsOpen ?? false)
            {
                await gauge.Port.Write  ("AT+DISC\r");
                Thread.Sleep            (100);
                gauge?.Port.Close       ();
            }
        }

        private async void KeyButton_Clicked(object sender, EventArgs e)
        {
            var popup = new Keypad(this);

            var key = await popup.Open();
            // Only a result of 0 or more replaces the stored key and the button text; -1 or lower
            // leaves both unchanged.
            if (key > -1)
            {
                saveKey.Value = key;
                keyButton.Text  = "Key: " + saveKey.Value.ToString("X4");
            }
        }

        private async void DevicePicker_DeviceSelectedToUpdate(object sender, UIRecord e)
        {
            var popup = new FirmwareUpdatePopup(this, e);

            // The scan is stopped and awaited before the popup opens, and it is restarted only
            // after the popup's Open completes.
            await devicePicker.Stop();
            await popup.Open();

            devicePicker.StartScanning(Native);
        }

        private async void DevicePicker_DeviceSelected(object sender, UIRecord record)
        {
            var port = record.DeviceRecord.MakePort;
            var popup = new ConnectionPopup(this, port);
            // Subscribed before TryConnect runs, so a result raised during the attempt reaches
            // this handler. On failure, scanning restarts. On success, the result is used only
            // when Item2 is a ContentView; otherwise nothing is added and scanning stays stopped.
            popup.ConnectionCompleted += (o, result) => {
                if (result.Item1 == true)
                {
                    switch (result.Item2)
                    {
                    case ContentView gaugeView:
                        gauge = result.Item2;
                        gauge.SaveKey = saveKey;
                        gauge.ConnectionClosed += Sys_ConnectionClosed;
                        // The key button is shown only for RFHub connections.
                        if (record.PortType == ISerialMP.IType.RFHub)
                            keyButton.IsVisible = true;

                        contentHolder.Add (gaugeView);
                        break;
                    }
                }
                else
                    devicePicker.StartScanning (Native);
            };

            await devicePicker.Stop();

            await popup.TryConnect (port);
        }

        /// <summary>
        /// Acts only when the sender is an IGauge that is also a ContentView, and ignores any other
        /// sender. Unsubscribing keeps the closed gauge from calling this handler again.
        /// </summary>
        private void Sys_ConnectionClosed(object? sender, EventArgs e)
        {
            switch (sender)
            {
            case IGauge thisGauge:
                switch (thisGauge)
                {
                case ContentView gaugeView:
                    keyButton.IsVisible = false;
                    thisGauge.ConnectionClosed -= Sys_ConnectionClosed;
                    contentHolder.Remove (gaugeView);
                    devicePicker.StartScanning (Native);
                    break;
                }
                
                break;
            }
        }

        private void MainPage_Appearing           (object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The permission prompts are awaited first, so scanning starts only after they are
        /// answered.
        /// </summary>
        private async void MainPage_Loaded        (object sender, EventArgs e)
        {
            Context = SynchronizationContext.Current;
            await checkAndAskForPermissions();

            devicePicker.StartScanning(Native);
        }

        /// <summary>
        /// Checks Bluetooth, StorageRead and StorageWrite in that order and requests each one not
        /// yet granted. The outcome of a request is not checked, so scanning follows even after a
        /// denial.
        /// </summary>
        private async Task checkAndAskForPermissions()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.Bluetooth>();
            if (status != PermissionStatus.Granted)
                await Permissions.RequestAsync<Permissions.Bluetooth>();

            status = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
            if (status != PermissionStatus.Granted)
                await Permissions.RequestAsync<Permissions.StorageRead>();

            status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
            if (status != PermissionStatus.Granted)
                await Permissions.RequestAsync<Permissions.StorageWrite>();
        }
    }
}
