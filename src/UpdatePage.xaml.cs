/*
 * Runs an over-the-air firmware update of one light over Bluetooth LE. CheckUpdate picks the image
 * slot not in use on the device, downloads it if needed, validates it and sends its header. After
 * that, OnDeviceDataReceived drives the transfer: each 2-byte count the device reports is answered
 * with the next batch of 16-byte blocks. OnDeviceDisconnected ends the page, treating a disconnect
 * after every block was sent as success. The bindable properties feed the XAML bindings, and the
 * event handlers are attached and removed in OnAppearing and OnDisappearing.
 */
using CoolTools;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Dallatia
{
    public partial class UpdatePage : ContentPage
    {
        /// <summary>
        /// These backing stores let XAML bind to the page itself, since the constructor sets
        /// BindingContext to this.
        /// </summary>
        public static BindableProperty UpdateValidProperty = BindableProperty.Create(propertyName: "UpdateValid", returnType: typeof(bool), declaringType: typeof(UpdatePage), defaultValue: false, defaultBindingMode: BindingMode.OneWay);
        public static BindableProperty UpdateInProgressProperty = BindableProperty.Create(propertyName: "UpdateInProgress", returnType: typeof(bool), declaringType: typeof(UpdatePage), defaultValue: false, defaultBindingMode: BindingMode.OneWay);
        public static BindableProperty ImageTypeProperty = BindableProperty.Create(propertyName: "ImageType", returnType: typeof(string), declaringType: typeof(UpdatePage), defaultValue: "Unkown", defaultBindingMode: BindingMode.OneWay);
        public static BindableProperty TotalBlocksProperty = BindableProperty.Create(propertyName: "TotalBlocks", returnType: typeof(int), declaringType: typeof(UpdatePage), defaultValue: 0, defaultBindingMode: BindingMode.OneWay);
        public static BindableProperty SentBlocksProperty = BindableProperty.Create(propertyName: "SentBlocks", returnType: typeof(int), declaringType: typeof(UpdatePage), defaultValue: 0, defaultBindingMode: BindingMode.OneWay);
        public static BindableProperty ConfirmedBlocksProperty = BindableProperty.Create(propertyName: "ConfirmedBlocks", returnType: typeof(int), declaringType: typeof(UpdatePage), defaultValue: 0, defaultBindingMode: BindingMode.OneWay);
        
        /// <summary>
        /// Truncates rather than rounds, so 0.999 shows as 99.
        /// </summary>
        public int ProgressPercent
        {
            get
            {
                return (int)(Progress * 100);
            }
        }
        /// <summary>
        /// Measures blocks sent, not blocks confirmed; 64 of 256 gives 0.25.
        /// </summary>
        public double Progress
        {
            get
            {
                if (TotalBlocks == 0) return 0;
                return (double)SentBlocks / TotalBlocks; 
            }
        }
        public bool UpdateValid { 
            get
            {
                return (bool)GetValue(UpdateValidProperty);
            }
            private set
            {
                SetValue(UpdateValidProperty, value);
            }
        }
        public bool UpdateInProgress {
            get
            {
                return (bool)GetValue(UpdateInProgressProperty);
            }
            private set
            {
                SetValue(UpdateInProgressProperty, value);
            }
        }
        public string ImageType
        {
            get
            {
                return (string)GetValue(ImageTypeProperty);
            }
            private set
            {
                SetValue(ImageTypeProperty, value);
            }
        }
        public string CurrentVersion { get; private set; }
        public int TotalBlocks
        {
            get
            {
                return (int)GetValue(TotalBlocksProperty);
            }
            private set
            {
                SetValue(TotalBlocksProperty, value);
            }
        }
        public int SentBlocks
        {
            get
            {
                return (int)GetValue(SentBlocksProperty);
            }
            private set
            {
                SetValue(SentBlocksProperty, value);
                // Progress and ProgressPercent are computed rather than stored, so they are raised
                // here to refresh their bindings whenever SentBlocks changes.
                OnPropertyChanged(nameof(Progress));
                OnPropertyChanged(nameof(ProgressPercent));
            }
        }
        public int ConfirmedBlocks
        {
            get
            {
                return (int)GetValue(ConfirmedBlocksProperty);
            }
            private set
            {
                SetValue(ConfirmedBlocksProperty, value);
            }
        }

        /// <summary>
        /// Formats whole seconds as minutes and two-digit seconds, so 125 shows as 2:05.
        /// </summary>
        public string ElapsedTime
        {
            get
            {
                return string.Format("{0:D}:{1:D2}", elapsedTime / 60, elapsedTime % 60);
            }
        }

        /// <summary>
        /// The device's current header is captured once from the light, and CurrentVersion is set
        /// before BindingContext so the binding reads it.
        /// </summary>
        public UpdatePage(Light light)
        {
            InitializeComponent();
            mLight = light;
            deviceImageInfo = light.ImageInfo;
            CurrentVersion = deviceImageInfo.Version.ToString();
            BindingContext = this;
            // The Bluetooth service is a global instance that outlives this page, which is why the
            // handlers must be detached in OnDisappearing.
            ble = DependencyService.Get<IBluetoothLE>(DependencyFetchTarget.GlobalInstance);
        }

        /// <summary>
        /// Every path that ends without confirmation closes the page, so any failed check or a
        /// declined warning both end with PopModalAsync.
        /// </summary>
        public async void CheckUpdate()
        {
            bool confirmed = false;
            App app = (App)Application.Current;
            var latestVersion = app.Settings.CurrentFirmwareVersion;
            if (latestVersion == null)
            {
                await DisplayAlert("Update", "No available firmware!", "OK");
            }
            else 
            {
                // The image for the slot the device is not running is chosen, so a device on A
                // receives B and the reverse.
                var filePath = deviceImageInfo.Type == OADImageType.A ? latestVersion.GetImageBPath() : latestVersion.GetImageAPath();
                if (!File.Exists(filePath))
                {
                    // Cancel in the dialog cancels the token passed to the download, so the dialog
                    // is only dismissed by cancel or by the download finishing.
                    var config = new Acr.UserDialogs.ProgressDialogConfig
                    {
                        MaskType = Acr.UserDialogs.MaskType.None,
                        CancelText = "Cancel",
                        OnCancel = () =>
                        {
                            if (downloadCancellation != null)
                            {
                                downloadCancellation.Cancel();
                            }
                        }
                    };
                    var progressDlg = new Acr.UserDialogs.ProgressDialog(config, (Android.App.Activity)Forms.Context);
                    progressDlg.Title = "Downloading";
                    progressDlg.Show();
                    downloadCancellation = new CancellationTokenSource();
                    await app.DownloadFirmware(latestVersion, downloadCancellation.Token);
                    if (progressDlg.IsShowing) progressDlg.Hide();
                }
                // A download that failed or was cancelled leaves no file, so it reaches loadImage
                // as 0 bytes.
                var bytesLoaded = await loadImage(filePath);
                // A valid image must match its header and split evenly into blocks: a header
                // Length of 1024 words needs exactly 4096 bytes, and 4096 is a multiple of 16,
                // giving 256 blocks.
                if (bytesLoaded == 0)
                {
                    await DisplayAlert("Update", "Firmware image is not downloaded!", "OK");
                }
                else if (bytesLoaded != fileImageInfo.Length * OADWordSize)
                {
                    await DisplayAlert("Update", "Wrong firmware image(word size)!", "OK");
                }
                else if (bytesLoaded % OADBlockSize != 0)
                {
                    await DisplayAlert("Update", "Wrong firmware image(block size)!", "OK");
                }
                else
                {
                    NewVersion.Text = fileImageInfo.Version.ToString();
                    ImageType = fileImageInfo.Type.ToString();
                    TotalBlocks = bytesLoaded / OADBlockSize;
                    UpdateValid = true;
                    // An older or equal version is only sent after the user accepts a warning,
                    // while a newer one proceeds at once.
                    if (fileImageInfo.Version <= deviceImageInfo.Version)
                    {
                        confirmed = await DisplayAlert("Warning", "Downloaded firmware image is " + (fileImageInfo.Version < deviceImageInfo.Version ? "older than" : "same as") + " current image, still update?", "Update", "Cancel");
                    }
                    else
                    {
                        confirmed = true;
                    }
                }
            }

            if (confirmed)
            {
                SentBlocks = 0;
                ConfirmedBlocks = 0;
                UpdateInProgress = true;
                // Only the header is sent here, and block transfer waits for the device to answer
                // on OADImageBlock with a count of 0.
                ble.SendDataToDevice(mLight.DeviceKey, fileImageInfo.GetBuffer(), "OADImageIdentify");
            }
            else
            {
                await Navigation.PopModalAsync();
            }
        }
        /// <summary>
        /// The timer fires at once and then each second, so the count starts at 1 on the first
        /// tick; a single timer is created and later restarted with Change.
        /// </summary>
        private void StartElapseTimer()
        {
            elapsedTime = 0;
            OnPropertyChanged(nameof(ElapsedTime));
            if (elapseTimer == null)
            {
                elapseTimer = new System.Threading.Timer(
                    (object state) =>
                        {
                            elapsedTime++;
                            OnPropertyChanged(nameof(ElapsedTime));
                        }, null, 0, 1000);
            }
            else
            {
                elapseTimer.Change(0, 1000);
            }
        }

        /// <summary>
        /// Sends batchBlockCount consecutive blocks from index, and SendBlock skips indexes past
        /// the end, so the last batch may be short.
        /// </summary>
        private void SendBlocks(int index)
        {
            for (int i = 0; i < batchBlockCount; i++)
            {
                SendBlock(index + i);
            }
        }
        private void SendBlock(int index)
        {
            if (index < TotalBlocks)
            {
                // Each packet is a 2-byte block index followed by 16 image bytes, 18 bytes in
                // total, cut from fileBuffer at index * 16.
                byte[] buf = new byte[OADBlockSize + 2];
                CoolUtility.WriteIntLE(index, buf, 0, 2);
                Array.Copy(fileBuffer, index * OADBlockSize, buf, 2, OADBlockSize);
                ble.SendDataToDevice(mLight.DeviceKey, buf, "OADImageBlock");
                SentBlocks = index + 1;
            }
        }
        /// <summary>
        /// A device that is already disconnected is handled as a disconnect, which shows the alert
        /// and closes the page.
        /// </summary>
        protected override void OnAppearing()
        {
            if (ble.IsDeviceConnected(mLight.DeviceKey))
            {
                ble.DeviceDataReceived += OnDeviceDataReceived;
                ble.DeviceDisconnected += OnDeviceDisconnected;
                CheckUpdate();
            }
            else
            {
                OnDeviceDisconnected(this, new BluetoothLEDeviceEventArgs(mLight.DeviceKey));
            }
        }
        protected override void OnDisappearing()
        {
            ble.DeviceDataReceived -= OnDeviceDataReceived;
            ble.DeviceDisconnected -= OnDeviceDisconnected;
            elapseTimer?.Change(System.Threading.Timeout.Infinite, 0);
        }

        /// <summary>
        /// The device reports how many blocks it has accepted as a 2-byte count, and only replies
        /// from this light on OADImageBlock are acted on, and only while an update is running.
        /// </summary>
        public void OnDeviceDataReceived(object sender, BluetoothLEDeviceDataEventArgs e)
        {
            if (e.DeviceKey == mLight.DeviceKey && e.DataKey == "OADImageBlock" && e.Data.Length == 2 && UpdateInProgress)
            {
                int newConfirmedBlocks = CoolUtility.ToIntLE(e.Data, 0, 2);
                // A repeated count means no progress: a repeated 0 is the first reply, which
                // starts the transfer, while a repeated count above zero stops the update.
                if (newConfirmedBlocks == ConfirmedBlocks)
                {
                    if (ConfirmedBlocks == 0)
                    {
                        StartElapseTimer();
                        SendBlocks(0);
                    }
                    else
                    {
                        // lost in sync
                        UpdateInProgress = false;
                        elapseTimer.Change(System.Threading.Timeout.Infinite, 0);
                        Device.BeginInvokeOnMainThread(() => DisplayAlert("Update", "Update failed, lost in sync!", "OK"));
                    }
                }
                else
                {
                    ConfirmedBlocks = newConfirmedBlocks;
                    // Blocks go out in batches of 4, so the next batch follows only when the count
                    // reaches a multiple of 4, e.g. a count of 8 sends blocks 8 to 11.
                    if (newConfirmedBlocks % batchBlockCount == 0)
                    {
                        SendBlocks(newConfirmedBlocks);
                    }
                }
            }
        }
        /// <summary>
        /// There is no explicit completion message from the device, so a disconnect while updating
        /// with every block sent is counted as success.
        /// </summary>
        public void OnDeviceDisconnected(object sender, BluetoothLEDeviceEventArgs e)
        {
            if (e.DeviceKey == mLight.DeviceKey)
            {
                if (UpdateInProgress && SentBlocks == TotalBlocks)
                {
                    UpdateInProgress = false;
                    elapseTimer.Change(System.Threading.Timeout.Infinite, 0);
                    ble.DisconnectDevice(mLight.DeviceKey);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Update", "Update completed!", "OK");
                        await Navigation.PopModalAsync();
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Disconnected", "The fixture is disconnected, cannot complete updating.", "OK");
                        await Navigation.PopModalAsync();
                    }); 
                }
            }
        }

        /// <summary>
        /// Returns the bytes read, or 0 when the file is missing or cannot be opened; fileBuffer
        /// and fileImageInfo are replaced or updated on every successful open.
        /// </summary>
        private async Task <int> loadImage(string filePath)
        {
            var result = 0;
            if (File.Exists(filePath))
            {
                Stream stream = null;
                try
                {
                    stream = new FileStream(filePath, FileMode.Open);
                }
                catch(Exception ex)
                {
                    Console.WriteLine("Load image failed: " + ex.Message);
                }
                if (stream != null)
                {
                    using (stream)
                    {
                        // The whole file is read into memory in one call, which casts its length
                        // to int.
                        var length = (int)stream.Length;
                        fileBuffer = new byte[length];
                        result = await stream.ReadAsync(fileBuffer, 0, length);
                        Console.WriteLine("image file {0} loaded with {1} bytes.", filePath, result);

                        if (fileImageInfo == null) fileImageInfo = new OADImageInfo();
                        // The header follows the first word; an image too short for it is refused by its size.
                        if (result >= OADWordSize + OADImageInfo.BufferLength) fileImageInfo.Update(fileBuffer, OADWordSize);
                    }
                }
                else
                {
                    Console.WriteLine("image file {0} not found!", filePath);
                }
            }
            return result;
        }

        /// <summary>
        /// Closes this modal page without waiting for the navigation to finish.
        /// </summary>
        private void back(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        private void homepage(object sender, EventArgs e)
        {
            App.ShowHomepage();
        }


        IBluetoothLE ble;
        Light mLight;
        
        OADImageInfo deviceImageInfo;
        OADImageInfo fileImageInfo;
        byte[] fileBuffer;
        const int OADBlockSize = 16;
        const int OADWordSize = 4;

        System.Threading.Timer elapseTimer;
        int elapsedTime;

        const int batchBlockCount = 4; // number of blocks sent after each confirmed batch
        CancellationTokenSource downloadCancellation;
    }
}
