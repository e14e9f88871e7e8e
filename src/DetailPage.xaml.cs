/*
 * Shows one connected light fixture and sends the user's changes to it over Bluetooth LE. It also
 * handles the light's firmware-update check, renaming and password changes. Handlers are attached
 * to the BLE service and the Light in OnAppearing and detached in OnDisappearing. On the first
 * appearance, GetLightInfo queries the device, and the replies come back through
 * OnDeviceDataReceived. A name or password change sets curState and Busy; the next InfoUpdated
 * event from the light, or the helper's Expire event, returns the page to Idle. A disconnect of
 * this device, including one started by the back button, closes the modal page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Dallatia
{
	public partial class DetailPage : ContentPage
	{
		private bool _busy;
		/// <summary>
		/// Stores the flag at once but changes the indicator inside BeginInvokeOnMainThread, so the
		/// setter can be called from any thread.
		/// </summary>
		public bool Busy
		{
			get
			{
				return _busy;
			}
			set
			{
				_busy = value;
				Device.BeginInvokeOnMainThread(() =>
				{
					busyIndicator.IsVisible = value;
					busyIndicator.IsRunning = value;
				});
			}
		}

		private IBluetoothLE ble;
		private Light mLight;

		private ChangeLightNameHelper changeNameHelper;
		private ChangeLightPasswordHelper changePasswordHelper;

		private enum FunctionState
		{
			Idle,
			ChangingPassword,
			ChangingName,
		}
		/// <summary>
		/// Tracks which change is waiting for the light's reply, so OnLightInfoUpdated knows which
		/// helper to complete.
		/// </summary>
		private FunctionState curState;

		/// <summary>
		/// Makes the device query run only on the first OnAppearing, not each time a modal page
		/// pushed from here is closed.
		/// </summary>
		private bool justCreated;
		/// <summary>
		/// Set by CheckForUpdate and read by settings() to decide whether the Update Firmware item
		/// is shown.
		/// </summary>
		private bool updateAvailable;

		private MenuInfo  helpMenu;
		private TextInfo  functionsText;

		private static List<string> _overrides;
		/// <summary>
		/// Built on first access. A picker's selected index reaches changeOverride and is cast to
		/// LightOverride.
		/// </summary>
		public static List<string> Overrides
		{
			get
			{
				if(_overrides == null) {
					_overrides = new List<string>();
					_overrides.Add("Cancel");
					_overrides.Add("3 Hours");
					_overrides.Add("6 Hours");
					_overrides.Add("Night");
				}
				return _overrides;
			}
		}

		private static List<string> _floodModes;
		public static List<string> FloodModes
		{
			get
			{
				if(_floodModes == null) {
					_floodModes = new List<string>();
					_floodModes.Add("cancel.png");
					_floodModes.Add("_3hours.png");
					_floodModes.Add("_6hours.png");
					_floodModes.Add("all_night.png");
				}
				return _floodModes;
			}
		}

		private static List<string> _sensitivities;
		public static List<string> Sensitivities
		{
			get
			{
				if(_sensitivities == null) {
					_sensitivities = new List<string>();
					_sensitivities.Add("LOW");
					_sensitivities.Add("MID");
					_sensitivities.Add("HIGH");
				}
				return _sensitivities;
			}
		}

		private const string SETTINGS_UPDATE_FIRMWARE = "Update Firmware";
		private MenuItem settingsUpdateFirmware = new MenuItem(SETTINGS_UPDATE_FIRMWARE, null);
		private const string SETTINGS_RENAME_FIXTURE  = "Rename Fixture";
		private MenuItem settingsRenameFixture  = new MenuItem(SETTINGS_RENAME_FIXTURE,  null);
		private const string SETTINGS_SET_PASSWORD    = "Set Password";
		private MenuItem settingsSetPassword    = new MenuItem(SETTINGS_SET_PASSWORD,    null);
		private const string SETTINGS_RESET_PASSWORD  = "Reset Password";
		private MenuItem settingsResetPassword  = new MenuItem(SETTINGS_RESET_PASSWORD,  null);
		private const string SETTINGS_REMOVE_PASSWORD = "Remove Password";
		private MenuItem settingsRemovePassword = new MenuItem(SETTINGS_REMOVE_PASSWORD, null);
		private MenuInfo settingsMenu;
		/// <summary>
		/// Rebuilt on every settings() call; OnSettingsMenu looks up the clicked index in this
		/// array.
		/// </summary>
		private MenuItem[] settingsMenuItems;

		public DetailPage(Light light)
		{
			InitializeComponent();
			mLight = light;
			BindingContext = light;

			ble = DependencyService.Get<IBluetoothLE>();
			Console.WriteLine("new detail page created.");
			justCreated = true;
		}

		protected override void OnAppearing ()
		{
			// If the device is no longer connected, the page closes without subscribing. The
			// unsubscriptions in OnDisappearing then have no effect.
			if(!ble.IsDeviceConnected(mLight.DeviceKey)) {
				Navigation.PopModalAsync();
				return;
			}
			Console.WriteLine("appearing");
			ble.DeviceDataReceived += OnDeviceDataReceived;
			ble.DeviceDisconnected += OnDeviceDisconnected;
			ble.DeviceReady += OnDeviceReady;

			mLight.InfoUpdated += OnLightInfoUpdated;

			if(justCreated) {
				justCreated = false;
				// Called without await, so OnAppearing returns before the query sequence finishes.
				GetLightInfo();
			}

			App.Instance.HardwareBack += back;
		}

		/// <summary>
		/// Sends the device queries with 300 ms pauses between BLE operations. It reads the
		/// software revision only if it is not yet known, turns on notifications for both image
		/// characteristics, and then writes 0 and then 1 to the identify characteristic. Replies
		/// arrive later through OnDeviceDataReceived, not here.
		/// </summary>
		private async Task GetLightInfo(){
			if(mLight.FirmwareVersion == null) {
				// read firmware version
				ble.ReadDeviceData(mLight.DeviceKey, BluetoothLESimpleDevice.strDeviceInfoServiceUUID, BluetoothLESimpleDevice.strSoftwareRevisionCharacteristicUUID);
				await Task.Delay(300);
			}

			// start receive data
			ble.StartReceiveData(mLight.DeviceKey, "OADImageIdentify");
			await Task.Delay(300);
			ble.StartReceiveData(mLight.DeviceKey, "OADImageBlock");
			await Task.Delay(300);

			// write '0'
			ble.SendDataToDevice(mLight.DeviceKey, new byte[1], "OADImageIdentify", true);
			await Task.Delay(300);
			// write '1'
			ble.SendDataToDevice(mLight.DeviceKey, new byte[]{1}, "OADImageIdentify", true);

		}

		protected override void OnDisappearing ()
		{
			ble.DeviceDataReceived -= OnDeviceDataReceived;
			ble.DeviceDisconnected -= OnDeviceDisconnected;
			ble.DeviceReady -= OnDeviceReady;

			mLight.InfoUpdated -= OnLightInfoUpdated;

			App.Instance.HardwareBack -= back;
		}

		public void OnDeviceDataReceived(object sender, BluetoothLEDeviceDataEventArgs e)
		{
			// Events for other devices are ignored. Data keys the page does not recognise are
			// passed to the light as general state data.
			if(e.DeviceKey == mLight.DeviceKey){
				if(e.DataKey == "OADImageIdentify"){
					// Only an 8-byte identify reply is parsed into ImageInfo and used to check for
					// an update; other lengths are dropped.
					if(e.Data.Length == 8){
						mLight.ImageInfo.Update(e.Data, 0);
						CheckForUpdate();
					}
				}else if(e.DataKey == "SoftwareRevision"){
					mLight.FirmwareVersion = System.Text.Encoding.UTF8.GetString(e.Data);
				}else if(e.DataKey == "Name"){
					mLight.OnReceiveName(e.Data);
				}else{
					mLight.OnReceiveData(e.Data);
				}
			}
		}

		private void CheckForUpdate()
		{
			var version = ((App)Application.Current).Settings.CurrentFirmwareVersion;
			// An update counts as available when the stored current release is newer than the
			// image version the device reports.
			if(version != null && version.software_revision > mLight.ImageInfo.Version){
				var prevTime = ((App)Application.Current).Settings.LastUpdatePromptTime;
				// The prompt is shown at most once a day. For example, a last prompt 30 hours ago
				// gives 1.25 days, so the prompt is shown; one 10 hours ago is skipped. Only
				// choosing Later resets the time.
				if((DateTime.Now - prevTime).TotalDays >= 1){
					Device.BeginInvokeOnMainThread(async () =>
					{
						if(await DisplayAlert("Dallatia would like to update your firmware", "Update now?", "Update", "Later")){
							await Navigation.PushModalAsync(new UpdatePage(mLight));
						}else{
							((App)Application.Current).Settings.LastUpdatePromptTime = DateTime.Now;
						}
					});
				}
				// Set even when the prompt is skipped, so the settings menu still offers the
				// update.
				updateAvailable = true;
			}else{
				updateAvailable = false;
			}
		}

		public void OnDeviceDisconnected(object sender, BluetoothLEDeviceEventArgs e)
		{
			if(e.DeviceKey == mLight.DeviceKey){
				// Also disconnects on this side before closing the page.
				ble.DisconnectDevice(mLight.DeviceKey);
				Navigation.PopModalAsync();
			}
		}

		public void OnDeviceReady(object sender, BluetoothLEDeviceEventArgs e)
		{
		}

		private void fixtureOn(object sender, EventArgs e)
		{
			// Each mode button sets one mode flag on the light and then writes the whole info
			// block to the device.
			mLight.IsOn = true;
			mLight.WriteInfo();
		}

		private void fixtureOff(object sender, EventArgs e)
		{
			mLight.IsOff = true;
			mLight.WriteInfo();
		}

		private void fixtureTest(object sender, EventArgs e)
		{
			mLight.IsTest = true;
			mLight.WriteInfo();
		}

		private void fixtureAuto(object sender, EventArgs e)
		{
			mLight.IsAuto = true;
			mLight.WriteInfo();
		}

		private void changeLux(object sender, float value){
			Console.WriteLine("lux: {0}", value);
			mLight.Lux = value;
			luxLabel.Text = string.Format("{0}", mLight.LuxString);
			// The slider value is also used as the label's X bound, so the label moves with the
			// slider.
			AbsoluteLayout.SetLayoutBounds(luxLabel, new Rectangle(value, 16, 50, 18));
		}

		private void changeDuration(object sender, float value){
			mLight.DurationRatio = value;
			Console.WriteLine("duration: {0}, light duration: {1}", value, mLight.Duration);
			durationLabel.Text = string.Format("{0}", mLight.DurationString);
			AbsoluteLayout.SetLayoutBounds(durationLabel, new Rectangle(value, 16, 50, 18));
		}

		private void luxTrackingChanged(object sender, bool isTracking)
		{
			// Writes only when a drag ends, so one slide sends one write rather than one per step.
			if(!isTracking){
				// writeInfo when slide has ended
				mLight.WriteInfo();
			}
			luxLabel.IsVisible = isTracking;
		}

		private void durationTrackingChanged(object sender, bool isTracking)
		{
			if(!isTracking){
				// writeInfo when slide has ended
				mLight.WriteInfo();
			}
			durationLabel.IsVisible = isTracking;
		}

		private void changeOverride(object sender, int index){
			Console.WriteLine("override: {0}", index);
			mLight.Override = (LightOverride)index;
			mLight.WriteInfo();
		}

		private void changeSensitivity(object sender, int index){
			Console.WriteLine("sensitivity: {0}", index);
			mLight.Sensitivity = index;
			mLight.WriteInfo();
		}

		/// <summary>
		/// The helper and its handlers are created once and reused. Set marks the page busy and
		/// sends the name; Expire ends the wait if no reply arrives.
		/// </summary>
		private void changeName(){
			if(changeNameHelper == null) {
				changeNameHelper = new ChangeLightNameHelper(this, "Cancel");
				changeNameHelper.Set += (_sender, newName) =>
				{
					curState = FunctionState.ChangingName;
					Busy = true;
					mLight.ChangeName(newName);
				};
				changeNameHelper.Expire += (_sender, _e) =>
				{
					Busy = false;
					curState = FunctionState.Idle;
				};
			}

			changeNameHelper.ChangeName();
		}

		private void changePassword(string password = null){
			if(changePasswordHelper == null) {
				changePasswordHelper = new ChangeLightPasswordHelper(this, "Cancel");
				changePasswordHelper.Set += (_sender, newPassword) =>
				{
					startChangePassword(newPassword);
				};
				changePasswordHelper.Expire += (_sender, _e) =>
				{
					Busy = false;
					curState = FunctionState.Idle;
				};
			}

			// With no password given, the helper asks the user for one. When a password is given,
			// as for removal, it is sent at once and startTimer is called on the helper directly.
			if(password == null) {
				changePasswordHelper.ChangePassword(null);
			}else{
				startChangePassword(password);
				changePasswordHelper.startTimer();
			}
		}

		private void startChangePassword(string password)
		{
			curState = FunctionState.ChangingPassword;
			Busy = true;
			mLight.ChangePassword(password);
		}

		/// <summary>
		/// Any InfoUpdated from this light while a change is pending is taken as that change's
		/// confirmation. The light is then saved, and a name change is also announced through
		/// MessagingCenter.
		/// </summary>
		public void OnLightInfoUpdated(object sender, LightInfo infoKey)
		{
			if(sender == mLight){
				if(curState == FunctionState.ChangingName) {
					changeNameHelper.Done();
					MessagingCenter.Send<Light>(mLight, "NameChanged");
					App.SaveLight(mLight);
					Busy = false;
					curState = FunctionState.Idle;
				}else if(curState == FunctionState.ChangingPassword){
					changePasswordHelper.Done();
					App.SaveLight(mLight);
					curState = FunctionState.Idle;
					Busy = false;
				}
			}
		}

		private void back(object sender, EventArgs e)
		{
			// When connected, it only disconnects; OnDeviceDisconnected closes the page once the
			// disconnect event for this key arrives. When not connected, it closes the page
			// directly.
			if(ble.IsDeviceConnected(mLight.DeviceKey)) {
				ble.DisconnectDevice(mLight.DeviceKey);
			}else{
				Navigation.PopModalAsync();
			}
		}

		private void help(object sender, EventArgs e)
		{
			if(helpMenu == null) {
				helpMenu = new MenuInfo();
				helpMenu.Title = "Help Menu";
				helpMenu.Items = new MenuItem[] {
					new MenuItem("Functions", null),
					new MenuItem("MS180BT series information", null),
					new MenuItem("More products available", null),
				};
				helpMenu.MenuItemClicked += OnHelpMenu;
			}
			Navigation.PushModalAsync(new MenuPage(helpMenu));
		}

		private void OnHelpMenu(object sender, int index){
			// The indices follow the order of the items built in help(). The Functions text object
			// is cached after the first use.
			switch(index){
				case 0:  // Functions
					if(functionsText == null) {
						functionsText = new TextInfo("Functions", "functions.html");
					}
					Navigation.PushModalAsync(new TextPage(functionsText));
					break;
				case 1:  // Infomation
					Device.OpenUri(new Uri("http://www.floodlight-vendor.example/floodlighting/MS180BT.html"));
					break;
				case 2:  // More products available
					Device.OpenUri(new Uri("http://www.floodlight-vendor.example/floodlighting"));
					break;
			}
		}

		private void settings(object sender, EventArgs e)
		{
			if(settingsMenu == null) {
				settingsMenu = new MenuInfo();
				settingsMenu.Title = "Settings Menu";
				settingsMenu.MenuItemClicked += OnSettingsMenu;
			}
			// A light still using the default password gets Set Password; any other password gets
			// Reset and Remove.
			bool firstChangePassword = mLight.Password.Equals(Light.DefaultPassword);
			// The item count is worked out before filling the array. Example: with an update and
			// the default password, 1 + 2 + 0 = 3 items (Update, Rename, Set). With no update and
			// a custom password, 0 + 2 + 1 = 3 items (Rename, Reset, Remove).
			int len = (updateAvailable ? 1 : 0) + 2 + (firstChangePassword ? 0 : 1);
			settingsMenuItems = new MenuItem[len];
			int i = 0;
			if(updateAvailable){
				settingsMenuItems[i++] = settingsUpdateFirmware;
			}
			settingsMenuItems[i++] = settingsRenameFixture;
			if(firstChangePassword) {
				settingsMenuItems[i++] = settingsSetPassword;
			}else{
				settingsMenuItems[i++] = settingsResetPassword;
				settingsMenuItems[i++] = settingsRemovePassword;
			}
			settingsMenu.Items = settingsMenuItems;
			Navigation.PushModalAsync(new MenuPage(settingsMenu));
		}

		private async void OnSettingsMenu(object sender, int index){
			// The menu page is closed first, so the page pushed next or the helper's dialog opens
			// over this page.
			await Navigation.PopModalAsync();
			// Switches on the caption, not the index, because the items at each position change
			// with the update and password state.
			switch(settingsMenuItems[index].Caption){
				case SETTINGS_UPDATE_FIRMWARE:  // Update Firmware
					await Navigation.PushModalAsync(new UpdatePage(mLight));
					break;
				case SETTINGS_RENAME_FIXTURE:  // Rename Light Fixture
					changeName();
					break;
				case SETTINGS_SET_PASSWORD:  // Set Password
				case SETTINGS_RESET_PASSWORD:  // Reset Light Fixture Password
					changePassword();
					break;
				case SETTINGS_REMOVE_PASSWORD:  // Remove Light Fixture Password
					// Removing the password means setting it back to the default password.
					changePassword(Light.DefaultPassword);
					break;
			}
		}
	}
}
