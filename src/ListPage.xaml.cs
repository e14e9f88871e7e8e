/*
 * Drives the fixture list. It keeps a BLE scan running in rounds, marks known fixtures available
 * or not, and adds newly seen ones during a manual refresh. A selected fixture is walked through
 * connecting and a password check; a new fixture also sets a password and a name before its detail
 * page opens. A single curState value gates which handler reacts to BLE and Light events, and
 * three one-shot timers bound the scan round, the connection attempt and the password check. Each
 * step's result comes back through OnDeviceReady or OnLightInfoUpdated rather than a return value.
 */
using System;
using System.Threading;
using System.Reflection;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dallatia
{
	public partial class ListPage : ContentPage
	{
		IBluetoothLE ble;
        Light curLight;
        /// <summary>
        /// Which multi-step operation is in progress; handlers check it and ignore events that
        /// arrive outside their step.
        /// </summary>
        enum FunctionState {
            Idle,
            Refreshing,
            ConnectingDevice,
            CheckingPassword,
            ChangingPassword,
            ChangingName,
            DeletingDevice
        }
        FunctionState curState;
		/// <summary>
		/// Armed by OnSearchingStarted; its callback OnSearchingTimeout ends the round and starts
		/// the next scan, so scanning restarts in rounds of searchTime.
		/// </summary>
		System.Threading.Timer searchDeviceTimer;
		System.Threading.Timer connectDeviceTimer;
		System.Threading.Timer checkPasswordTimer;
        ChangeLightPasswordHelper changePasswordHelper;
        ChangeLightNameHelper changeNameHelper;
		/// <summary>
		/// searchTime (10 s) bounds both a scan round and a connection attempt;
		/// checkPasswordTimeout (5 s) bounds the wait for the fixture's password reply.
		/// </summary>
		const int searchTime = 10000;
		const int checkPasswordTimeout = 5000;
        bool _busy = false;
		/// <summary>
		/// Raises PropertyChanged on every set; the page is its own BindingContext.
		/// </summary>
		public bool Busy
        {
            get { return _busy; }
            set {
                _busy = value;
                OnPropertyChanged("Busy");
            }
        }
        Acr.UserDialogs.ProgressDialog refreshDlg;
        bool justCreated;
        /// <summary>
        /// Lets OnDeviceDisconnected close a pending password prompt.
        /// </summary>
        System.Threading.CancellationTokenSource PromptCanceller;
        MenuInfo helpMenu;
        TextInfo aboutText;
        TextInfo resetText;

        public ListPage()
        {
			InitializeComponent();

			ble = DependencyService.Get<IBluetoothLE>();
			BindingContext = this;

            // The two helpers chain first-time setup: a finished or skipped password change leads
            // to the name prompt, and a finished or skipped rename opens the detail page.
            changePasswordHelper = new ChangeLightPasswordHelper(this, "Skip");
            changePasswordHelper.Set += (object sender, string e) =>
            {
                // The ChangingPassword state lets OnLightInfoUpdated take the fixture's next info
                // update as the confirmation.
                curState = FunctionState.ChangingPassword;
                Busy = true;
                curLight.ChangePassword(e);
            };
            changePasswordHelper.Cancel += (object sender, EventArgs e) =>
            {
                changeNameHelper.ChangeName();
            };
            changePasswordHelper.Expire += (object sender, EventArgs e) =>
            {
                curState = FunctionState.Idle;
            };

            changeNameHelper = new ChangeLightNameHelper(this, "Skip");
            changeNameHelper.Set += (object sender, string e) =>
            {
                curState = FunctionState.ChangingName;
                Busy = true;
                curLight.ChangeName(e);
            };
            changeNameHelper.Cancel += (object sender, EventArgs e) =>
            {
                showCurLightDetails();
            };
            changeNameHelper.Expire += (object sender, EventArgs e) =>
            {
                Busy = false;
                curState = FunctionState.Idle;
            };

			// A rename confirmed in OnLightInfoUpdated is broadcast as NameChanged; receiving it
			// flags the list to reload.
			Xamarin.Forms.MessagingCenter.Subscribe<Light>(this,"NameChanged", (Light sender) =>
            {
				lightsList.NeedsReload = true;
			});

            Console.WriteLine ("new ListPage created.");
            // Makes the firmware check run on the first appearance only, not on every return to
            // this page.
            justCreated = true;
        }

        /// <summary>
        /// BLE handlers are attached on each appearance and removed in OnDisappearing, so they are
        /// live only while the page is shown.
        /// </summary>
        protected override void OnAppearing()
        {
            ble.SearchingStarted += OnSearchingStarted;
            ble.DeviceFound += OnDeviceFound;
            ble.DeviceReady += OnDeviceReady;
            ble.DeviceDataReceived += OnDeviceDataReceived;
            ble.DeviceDisconnected += OnDeviceDisconnected;

            if (justCreated)
            {
                (Application.Current as App).CheckFirmwareUpdate();
                justCreated = false;
            }

            ble.SearchForDevices();
		}

        protected override void OnDisappearing()
        {
            ble.SearchingStarted -= OnSearchingStarted;
            ble.DeviceFound -= OnDeviceFound;
            ble.DeviceReady -= OnDeviceReady;
            ble.DeviceDataReceived -= OnDeviceDataReceived;
            ble.DeviceDisconnected -= OnDeviceDisconnected;

            // Change(Timeout.Infinite, 0) disarms the timer so the scan cycle does not restart
            // while the page is hidden.
            if (searchDeviceTimer != null)
                searchDeviceTimer.Change(Timeout.Infinite, 0);

            ble.StopSearching();
		}

		/// <summary>
		/// A tap during a refresh ends the refresh, which sets Idle, so the Idle branch then
		/// connects to the fixture. In delete mode the tap removes the fixture and leaves delete
		/// mode once the list is empty. Other states ignore the tap.
		/// </summary>
		void onFixtureSelected(object sender, XLabControls.EventArgs<object> e)
		{
            if (e.Value != null)
            {
                Light light = (Light)e.Value;
                if (curState == FunctionState.Refreshing)
                {
                    stopRefreshing();
                    ble.StopSearching();
                }

                if (curState == FunctionState.Idle)
                {
			        // The subscription follows curLight, so only the selected fixture's
			        // InfoUpdated reaches OnLightInfoUpdated.
			        if (curLight != light)
                    {
                        if (curLight != null) {
						    curLight.InfoUpdated -= OnLightInfoUpdated;
                        }
                        curLight = light;
                        curLight.InfoUpdated += OnLightInfoUpdated;
					}

                    if (curLight.Available)
                    {
                        // An already-connected fixture skips connecting; setting ConnectingDevice
                        // first lets the direct OnDeviceReady call pass its state check.
                        if (ble.IsDeviceConnected(curLight.DeviceKey))
                        {
                            curState = FunctionState.ConnectingDevice;
                            OnDeviceReady(this, new BluetoothLEDeviceEventArgs(curLight.DeviceKey));
                        }
                        else if (ble.ConnectDevice(curLight.DeviceKey))
                        {
                            curState = FunctionState.ConnectingDevice;
                            Busy = true;
                            // Reused one-shot timer; unless OnDeviceReady disarms it within
                            // searchTime, the callback alerts, disconnects and returns to Idle
                            // from a thread-pool thread.
                            if (connectDeviceTimer == null)
                            {
                                connectDeviceTimer = new System.Threading.Timer(new TimerCallback(delegate (object stateInfo)
                                {
                                    Device.BeginInvokeOnMainThread(delegate ()
                                    {
                                        DisplayAlert("Connect Failed", "Connecting to this fixture failed.", "OK");
                                    });
                                    ble.DisconnectDevice(curLight.DeviceKey);

                                    curState = FunctionState.Idle;
                                    Busy = false;
                                }), null, searchTime, 0);
                            }
                            else
                            {
                                connectDeviceTimer.Change(searchTime, 0);
                            }
                        }
                        else
                        {
                            DisplayAlert("Connect Failed", "Cannot start connection to this fixture.", "OK");
                        }
                    }
                    else
                    {
                        DisplayAlert("Device Offline", "This fixture cannot be connected right now.", "OK");
                    }
                } else if (curState == FunctionState.DeletingDevice)
                {
                    App.DeleteLight(light);
                    if (App.MyLights.Count == 0)
                    {
                        lightsList.Editing = false;
                        curState = FunctionState.Idle;
                    }
                }
            }
        }

        /// <summary>
        /// An empty entry means Light.DefaultPassword. A valid password is stored and saved before
        /// the check runs, an invalid one re-asks with the same title, and a cancelled prompt
        /// disconnects the fixture.
        /// </summary>
        void setPasswordForCurLight(string title = "Input Password")
        {
            // show input dialog
            Device.BeginInvokeOnMainThread(async () => {
                var config = new Acr.UserDialogs.PromptConfig();
                config.Title = title;
                config.InputType = Acr.UserDialogs.InputType.NumericPassword;
                config.Placeholder = "0000";
                Acr.UserDialogs.PromptResult result = null;
                // A new token source for each prompt; cancelling it makes PromptAsync throw,
                // leaving result null.
                PromptCanceller = new CancellationTokenSource();
                try {
                    result = await Acr.UserDialogs.UserDialogs.Instance.PromptAsync(config, PromptCanceller.Token);
                } catch (Exception e) {
                    Console.WriteLine("dialog cancelled, error: " + e.Message);
                }

                if (result != null && result.Ok)
                {
                    var p = result.Text;
                    if (String.IsNullOrEmpty(p))
                    {
                        p = Light.DefaultPassword;
                    }
                    if (LightMessage.isValidPassword(p))
                    {
                        curLight.Password = p;
                        App.SaveLight(curLight);
                        checkCurLightPassword();
                    }
                    else
                    {
                        await DisplayAlert("Invalid Password", "The password should be 4 digits.", "OK");
                        setPasswordForCurLight(title);
                    }
                }
                else
                {
                    ble.DisconnectDevice(curLight.DeviceKey);
                }
            });
        }

        /// <summary>
        /// Sends the stored password and waits for the reply. A matching InfoUpdated in
        /// CheckingPassword disarms the timer; otherwise, after checkPasswordTimeout, the password
        /// counts as wrong and is asked again under the title Wrong Password.
        /// </summary>
        void checkCurLightPassword()
        {
            curState = FunctionState.CheckingPassword;
            curLight.CheckPassword(curLight.IsNewLight);
            Busy = true;
			if ( checkPasswordTimer == null) {
				checkPasswordTimer = new Timer(new TimerCallback (delegate (object stateInfo)
							{
								App.Log ("check password timeout.");

								curState = FunctionState.Idle;
								Busy = false;
								setPasswordForCurLight ("Wrong Password");
							}), null, checkPasswordTimeout, 0);
			} else {
				checkPasswordTimer.Change (checkPasswordTimeout, 0);
			}
        }

		/// <summary>
		/// Leaves delete mode first. From Idle it restarts the scan in Refreshing state, so
		/// OnDeviceFound adds new fixtures. The scan timer is disarmed here and re-armed by
		/// OnSearchingStarted. If the scan cannot start, the state returns to Idle.
		/// </summary>
		void refresh(object sender, EventArgs e)
        {
            if (curState == FunctionState.DeletingDevice)
            {
                lightsList.Editing = false;
                curState = FunctionState.Idle;
            }

            if (curState == FunctionState.Idle)
            {
                curState = FunctionState.Refreshing;
                ble.StopSearching();
                if (searchDeviceTimer != null)
                    searchDeviceTimer.Change(Timeout.Infinite, 0);
                if (!ble.SearchForDevices())
                {
                    curState = FunctionState.Idle;
                }
            }
        }

        /// <summary>
        /// Assumes refreshDlg exists, which holds once OnSearchingStarted has run in Refreshing
        /// state.
        /// </summary>
        void stopRefreshing() {
            curState = FunctionState.Idle;
            refreshDlg.Hide();
        }

		/// <summary>
		/// Runs for every scan start, including automatic rounds; only a user refresh shows the
		/// progress dialog, but every start re-arms the scan timer.
		/// </summary>
		public void OnSearchingStarted(object sender, EventArgs e)
        {
            if (curState == FunctionState.Refreshing)
            {
                if (refreshDlg == null)
                {
                    var config = new Acr.UserDialogs.ProgressDialogConfig();
                    config.IsDeterministic = false;
                    config.AutoShow = false;
                    config.SetCancel("Cancel", () =>
                    {
                        stopRefreshing();
                        ble.StopSearching();
                    });
                    // Built once against the current Android activity, then shown and hidden on
                    // later refreshes.
                    refreshDlg = new Acr.UserDialogs.ProgressDialog(config, (Android.App.Activity)Xamarin.Forms.Forms.Context);
                    refreshDlg.Title = "Searching";
                }
                refreshDlg.Show();
            }

			if (searchDeviceTimer == null) {
				searchDeviceTimer = new System.Threading.Timer (OnSearchingTimeout, null, searchTime, 0);
			} else {
				searchDeviceTimer.Change (searchTime, 0);
			}
        }

		/// <summary>
		/// Timer callback on a thread-pool thread: ends a refresh, stops the scan, prunes fixtures
		/// and starts the next round.
		/// </summary>
		public void OnSearchingTimeout(object stateInfo) {
            if (curState == FunctionState.Refreshing)
            {
                stopRefreshing();
            }

            ble.StopSearching ();

            bool changed = false;
            foreach (Light light in App.MyLights) {
                if (light.Available)
                {
                    // Example: a fixture seen this round or still connected stays available; one
                    // that is neither flips to unavailable and triggers a list reload.
                    if (!ble.IsDeviceFound(light.DeviceKey) && !ble.IsDeviceConnected(light.DeviceKey))
                    {
                        light.Available = false;
                        changed = true;
                    }
                }
            }
            
            if (changed)
            {
                lightsList.NeedsReload = true;
            }

            ble.SearchForDevices ();
		}

		/// <summary>
		/// Only devices whose advertised name ends in albt are considered. A known key is marked
		/// available, and its name is updated and saved if it changed. A key with no matching
		/// fixture is added only during a user refresh.
		/// </summary>
		public void OnDeviceFound(object sender, BluetoothLEScanEventArgs e)
		{
            // While a rename is pending, the fixture's advertisements are skipped, so UpdateName
            // does not apply the advertised name.
            if (curState == FunctionState.ChangingName && e.DeviceKey == curLight.DeviceKey) {
                return;
            }

            var deviceName = e.DeviceName;
            if (deviceName != null && deviceName.EndsWith("albt", StringComparison.Ordinal))
            {
                //  check if the device already exists
                foreach (Light light in App.MyLights)
                {
                    if (light.DeviceKey == e.DeviceKey)
                    {
                        Console.WriteLine("device already exists.");
                        var changed = false;
                        if (!light.Available)
                        {
                            light.Available = true;
                            changed = true;
                        }
                        if (light.UpdateName(deviceName)) {
                            App.SaveLight(light);
                            changed = true;
                        }
                        if (changed)
                        {
                            lightsList.NeedsReload = true;
                        }
                        // A device that is advertising is taken as not really connected, so a
                        // connection the BLE layer still reports for it is dropped.
                        if (ble.IsDeviceConnected(light.DeviceKey))
                        {
                            Console.WriteLine("false connected state of device " + light.DeviceKey + ", will disconnect it.");
                            ble.DisconnectDevice(light.DeviceKey);
                        }

                        return;
                    }
                }

                if (curState == FunctionState.Refreshing)
                {
                    // add new device
					Light newLight = App.AddLight(e.DeviceKey, deviceName);
                    // A null from AddLight is only logged.
                    if (newLight != null) {
                        App.SaveLight(newLight);
                        Console.WriteLine ("created light: " + newLight.Name + " key: " + newLight.DeviceKey);
                    } else {
                        Console.WriteLine("light maybe deleted - device name: " + deviceName + " key: " + e.DeviceKey);
                    }
				}
            }
        }

		/// <summary>
		/// Ignored unless the event is for curLight in ConnectingDevice state. It cancels the
		/// connect timeout, then asks for a password after SendHello when none is stored, or checks
		/// the stored one.
		/// </summary>
		public void OnDeviceReady(object sender, BluetoothLEDeviceEventArgs e)
		{
            Console.WriteLine("device ready: " + e.DeviceKey);
            if (curLight != null && curLight.DeviceKey == e.DeviceKey && curState == FunctionState.ConnectingDevice)
            {
                curState = FunctionState.Idle;
                if(connectDeviceTimer != null)
                    connectDeviceTimer.Change(Timeout.Infinite, 0);

                if (curLight.Password == null) {
                    Busy = false;

                    curLight.SendHello();
                    setPasswordForCurLight();
                }
                else
                {
                    checkCurLightPassword();
                }
            }
        }

        /// <summary>
        /// Replies tagged Name go to OnReceiveName and everything else to OnReceiveData; data from
        /// other devices is dropped.
        /// </summary>
        public void OnDeviceDataReceived(object sender, BluetoothLEDeviceDataEventArgs e)
        {
            if (curLight != null && e.DeviceKey == curLight.DeviceKey)
            {
                if (e.DataKey == "Name")
                {
                    curLight.OnReceiveName(e.Data);
                }
                else
                {
                    curLight.OnReceiveData(e.Data);
                }
            }
        }

		/// <summary>
		/// curState decides what an update means. In Idle, only WillDisconnect acts. In
		/// CheckingPassword, any update counts as a passed check and leads to setup for a new
		/// fixture or the detail page otherwise. In ChangingPassword, it completes the change and
		/// moves on to naming. In ChangingName, only a Name update completes the rename.
		/// </summary>
		public void OnLightInfoUpdated(object sender, LightInfo infoKey)
		{
            if (curLight == sender)
            {
				if (curState == FunctionState.Refreshing || curState == FunctionState.ConnectingDevice) 
                {
                    // do nothing
                }
                else if (curState == FunctionState.Idle)
                {
                    if (infoKey == LightInfo.WillDisconnect)
                    {
                        ble.DisconnectDevice(curLight.DeviceKey);
                    }
                }
                else if (curState == FunctionState.CheckingPassword)
                {
					// Stops the timeout from reporting a wrong password after the check has
					// passed.
					checkPasswordTimer.Change(Timeout.Infinite, 0);
                    curState = FunctionState.Idle;
                    Busy = false;

                    if (curLight.IsNewLight)
                    {
                        findCurLight();
                    }
                    else
                    {
                        showCurLightDetails();
                    }
                }
                else if (curState == FunctionState.ChangingPassword)
                {
                    changePasswordHelper.Done();
                    App.SaveLight(curLight);

                    curState = FunctionState.Idle;
                    Busy = false;
                    changeNameHelper.ChangeName();
                }
                else if (curState == FunctionState.ChangingName)
                {
                    if (infoKey == LightInfo.Name)
                    {
                        changeNameHelper.Done();
                        Xamarin.Forms.MessagingCenter.Send<Light>(curLight, "NameChanged");
                        App.SaveLight(curLight);

                        curState = FunctionState.Idle;
                        Busy = false;

                        showCurLightDetails();
                    }
                }
            }
        }

        /// <summary>
        /// Cancelling the token makes the pending password prompt end with no result, so
        /// setPasswordForCurLight disconnects the fixture.
        /// </summary>
        public void OnDeviceDisconnected(object sender, BluetoothLEDeviceEventArgs e)
        {
            if (curLight != null && e.DeviceKey == curLight.DeviceKey)
            {
                if (PromptCanceller != null)
                {
                    PromptCanceller.Cancel();
                }
            }
        }

        /// <summary>
        /// Unsubscribes before handing curLight to DetailPage; curLight is cleared on the main
        /// thread after the push starts, so the next selection begins fresh.
        /// </summary>
        void showCurLightDetails()
        {
            curLight.InfoUpdated -= OnLightInfoUpdated;

            Device.BeginInvokeOnMainThread(() =>
            {
                Navigation.PushModalAsync(new DetailPage(curLight));
                curLight = null;
            });
        }

        /// <summary>
        /// Yes clears IsNewLight, calls CheckPassword(false), saves and starts the password change;
        /// Cancel calls SetDisconnect on the fixture.
        /// </summary>
        void findCurLight()
        {
            Device.BeginInvokeOnMainThread(async () => {
                bool answer = await DisplayAlert("Find Fixture", "Is your fixture found?", "Yes", "Cancel");
                if (answer) {
                    curLight.IsNewLight = false;
                    curLight.CheckPassword(false);
                    App.SaveLight(curLight);

                    changePasswordHelper.ChangePassword();
                } else {
                    curLight.SetDisconnect();
                }
            });
        }

        /// <summary>
        /// Toggles delete mode; entering it needs Idle and at least one fixture.
        /// </summary>
        void delete(object sender, EventArgs e)
        {
            if (curState == FunctionState.Idle && App.MyLights.Count>0)
            {
                lightsList.Editing = true;
                curState = FunctionState.DeletingDevice;
            }
            else if (curState == FunctionState.DeletingDevice)
            {
                lightsList.Editing = false;
                curState = FunctionState.Idle;
            }
        }
        /// <summary>
        /// Wired as the action of the Reset text page; acts only in Idle.
        /// </summary>
        async void reset(object sender, EventArgs e)
        {
            if (curState == FunctionState.Idle)
            {
                bool answer = await DisplayAlert("Confirm Reset", "This will clear all app data and reset all settings, continue?", "Yes", "Cancel");
                if (answer)
                {
                    App.Reset();
                    // The modal pages above this list are closed so the app returns to it after reset.
                    while (Navigation.ModalStack.Count > 0 && Navigation.ModalStack[Navigation.ModalStack.Count - 1] != this)
                    {
                        await Navigation.PopModalAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Index 0 is About and 1 is Reset, matching the order of helpMenu.Items; each TextInfo is
        /// built on first use and reused.
        /// </summary>
        void OnHelpMenu(object sender, int index)
        {
            if (index == 0)
            {
                if (aboutText == null)
                    aboutText = new TextInfo("About", "about.html");
                Navigation.PushModalAsync(new TextPage(aboutText));
            }
            else if (index == 1)
            {
                if (resetText == null)
                {
                    resetText = new TextInfo("Reset", "reset.html");
                    resetText.ActionEnabled = true;
                    resetText.ActionTitle = "Reset";
                    // Attached only when resetText is first built, so repeat openings do not add
                    // the handler again.
                    resetText.Action += reset;
                }
                Navigation.PushModalAsync(new TextPage(resetText));
            }
        }

        void help(object sender, EventArgs e)
        {
            // Built once, so MenuItemClicked is wired to OnHelpMenu a single time.
            if (helpMenu == null) {
                helpMenu = new MenuInfo();
                helpMenu.Title = "Help Menu";
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                String versionString = String.Format("Version {0}.{1}", version.Major, 5);
                helpMenu.Items = new MenuItem[]{new MenuItem("About", versionString), new MenuItem("Reset", null)};
                helpMenu.MenuItemClicked += OnHelpMenu;
            }
            Navigation.PushModalAsync(new MenuPage(helpMenu));
        }

        void homepage(object sender, EventArgs e)
        {
            App.ShowHomepage();
        }
    }
}
