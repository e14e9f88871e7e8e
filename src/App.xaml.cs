/*
 * Starts the app and serves as its shared state. The constructor points the Bluetooth service at
 * the light device class and forwards every Light.SendData event to it. It then fills the static
 * MyLights list from the database once and loads settings, which decide whether the list page or
 * the legal page opens first. The static helpers keep MyLights and the database in step. The
 * instance methods fetch firmware metadata and images through a FirmwareService that is created on
 * first use and then reused.
 */
using System;
using System.Collections.ObjectModel;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Dallatia
{
    public class App : Application
    {
        /// <summary>
        /// Static, so it is shared by every App instance and created only by the first constructor.
        /// The static light helpers below assume a constructor has already run.
        /// </summary>
        static LightDatabase database;

        private FirmwareService firmwareService;

        public AppSettings Settings { get; private set; }
        
        /// <summary>
        /// Built once from the database and then reused. AddLight puts a light only in this list; a
        /// light is written to the database through SaveLight.
        /// </summary>
        public static ObservableCollection<Light> MyLights { get; set; }

        /// <summary>
        /// Assigned as the last step of the constructor, so it is still null while the first App is
        /// built, which is what the SendData guard tests.
        /// </summary>
        public static App Instance;

        public static Xamarin.Forms.Color ThemeColor = Xamarin.Forms.Color.FromHex("003365");

        public App()
        {
            // 设置蓝牙设备类型
            DependencyService.Get<IBluetoothLE>().DeviceClass = Light.BLESimpleDevice;

            // 发送数据接口: the event is static, so only the first App of the process subscribes to it.
            if (Instance == null)
            {
                Light.SendData += (object sender, SendDataEventArgs e) =>
                {
                    DependencyService.Get<IBluetoothLE>().SendDataToDevice(e.Target, e.Data, e.DataKey, true);
                };
            }

            if (database == null)
            {
                database = new LightDatabase();
            }
            
            // Only the first construction reads the database. Each row becomes a Light keyed by
            // its DeviceKey, with the new flag, name and password copied over.
            if (MyLights == null)
            {
                MyLights = new ObservableCollection<Light>();
                
                foreach (var item in database.GetNormalItems())
                {
                    var light = new Light(item.DeviceKey);
                    light.IsNewLight = item.IsNew;
                    light.Name = item.Name;
                    light.Password = item.Password;
                    
                    MyLights.Add(light);
                }
            }

            // The as-cast in Load gives null when the stored object is not AppSettings, which
            // sends control to the else branch.
            Settings = AppSettings.Load();

			if (Settings != null && Settings.LicenseAgreed)
            {
                MainPage = new ListPage();
            }
            else
            {
				// A fresh AppSettings is saved at once so that the settings file exists before the
				// legal page runs. LicenseAgreed is still false, so the next start also opens the
				// legal page until agreement is stored.
				if (Settings == null)
				{
					Settings = new AppSettings();
                    Settings.Save();
				}
				
                MainPage = new LegalPage();
            }

            Instance = this;
        }
        
		public static void SaveLight(Light light)
		{
			database.SaveItem(GetLightItem(light));
		}

        /// <summary>
        /// The duplicate check is against the database, not MyLights. The method returns null when
        /// the key is already stored and otherwise returns the new light, which is already added to
        /// MyLights.
        /// </summary>
        public static Light AddLight(string deviceKey, string deviceName)
        {
			if (database.GetItem(deviceKey) == null)
			{
				var light = new Light(deviceKey, deviceName);

				MyLights.Add(light);
				
				return light;
			}

			return null;
        }

		/// <summary>
		/// Removes the object from MyLights by reference, then deletes a LightItem rebuilt from the
		/// light's current fields.
		/// </summary>
		public static void DeleteLight(Light light)
		{
			MyLights.Remove(light);
			LightItem item = GetLightItem(light);
			database.DeleteItem(item);
		}

		public static void Reset()
		{
			database.Clear();
			MyLights.Clear();
		}
		
		/// <summary>
		/// Copies the four persisted fields into a new LightItem, mapping IsNewLight to IsNew.
		/// </summary>
		private static LightItem GetLightItem(Light light)
		{
			return new LightItem()
			{
                DeviceKey = light.DeviceKey,
                IsNew = light.IsNewLight,
                Name = light.Name,
                Password = light.Password
			};
		}
        
        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }
        
        public event EventHandler HardwareBack;

        /// <summary>
        /// Returns true only when at least one handler is subscribed, so the caller can tell
        /// whether the back press was consumed.
        /// </summary>
        public bool OnHardwareBack()
        {
            if (HardwareBack != null)
            {
                HardwareBack(this, EventArgs.Empty);
                return true;
            }
            
            return false;
        }

        static public void Log(string str)
        {
            var t = DateTime.Now;
            // Example: "scan" logged at 14:03:07.125 prints "[14:03:07.125]scan".
            str = "[" + t.ToString("HH:mm:ss.fff") + "]" + str;
            Console.WriteLine(str);
        }
        
		public static void ShowHomepage()
		{
			Xamarin.Forms.Device.OpenUri(new Uri("http://www.lighting-vendor.example/lighting"));
		}

			/// <summary>
			/// Keeps the stored version only if the fetched one is newer by id. Assigning the
			/// property also saves the settings file.
			/// </summary>
			public async System.Threading.Tasks.Task CheckFirmwareUpdate()
			{
                if (firmwareService == null)
                {
                    firmwareService = new FirmwareService();
                }

                var version = await firmwareService.GetLatestVersion();
                
                if (version != null)
                {
                    // Example: stored id 3 and fetched id 5 replaces it; a fetched id of 3 or
                    // lower leaves it unchanged. A null fetch is ignored.
                    if (Settings.CurrentFirmwareVersion == null || Settings.CurrentFirmwareVersion.id < version.id)
                    {
                        Settings.CurrentFirmwareVersion = version;
                    }
                }
            }
            
			/// <summary>
			/// Downloads image A and then image B to their local paths. B is skipped if
			/// cancellation was requested while A was downloading.
			/// </summary>
			public async System.Threading.Tasks.Task DownloadFirmware(FirmwareVersion version, System.Threading.CancellationToken cancellationToken)
			{
                if (firmwareService == null)
                {
                    firmwareService = new FirmwareService();
                }

                await firmwareService.DownloadFile(version.image_a.url, version.GetImageAPath(), cancellationToken);

                if (!cancellationToken.IsCancellationRequested)
                {
                    await firmwareService.DownloadFile(version.image_b.url, version.GetImageBPath(), cancellationToken);
                }
            }
        }
}
