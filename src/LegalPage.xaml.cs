/*
 * Shows a license agreement read from an embedded HTML resource and opens ListPage only once the
 * user has agreed. The ShowLegalContent flag is the state the handlers share: tapping the
 * background either raises it or, if agreement was stored earlier, opens the list. The check
 * handler toggles a private flag and swaps the checkbox and button images. The agree handler
 * records the agreement in app settings, clears the flag and pushes the list only while that flag
 * is set.
 */
using System;
using System.IO;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dallatia
{
	public partial class LegalPage : ContentPage
	{
		/// <summary>
		/// Defaults to true, so the legal content starts visible, and two-way mode lets a bound
		/// view write the value back.
		/// </summary>
		public static BindableProperty ShowLegalContentProperty =
			BindableProperty.Create(propertyName: "ShowLegalContent", 
									returnType: typeof(bool), 
									declaringType: typeof(LegalPage), 
									defaultValue: true, 
									defaultBindingMode: BindingMode.TwoWay);

		public bool ShowLegalContent
		{
			get { return (bool)GetValue(ShowLegalContentProperty); }
			// The setter is private, so only this page's handlers change the value.
			private set { SetValue (ShowLegalContentProperty, value); }
		}
		/// <summary>
		/// Starts false, so agree refuses until check has been tapped once, and each tap flips it.
		/// </summary>
		bool IsChecked;
		FileImageSource uncheckedImage = ImageSource.FromFile ("unchecked.png") as FileImageSource;
		FileImageSource checkedImage = ImageSource.FromFile ("checked.png") as FileImageSource;
		FileImageSource greenButton = ImageSource.FromFile("green_round_button.png") as FileImageSource;
		FileImageSource grayButton = ImageSource.FromFile("gray_round_button.png") as FileImageSource;

		public LegalPage ()
		{
			InitializeComponent ();
			// Makes bindings resolve against the page's own properties, such as ShowLegalContent.
			BindingContext = this;
			TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer ();
			tapGestureRecognizer.Tapped+= (s, e) => {
				// A user who agreed before skips the agreement and goes straight to the list.
				if((App.Current as App).Settings.LicenseAgreed) {
					showListPage();
				} else {
					ShowLegalContent = true;
				}
			};
			BackgroundImage.GestureRecognizers.Add(tapGestureRecognizer);

			TapGestureRecognizer eulaTapGestureRecognizer = new TapGestureRecognizer();
			eulaTapGestureRecognizer.Tapped+= (s, e) => {
				Device.OpenUri(new Uri("http://www.lighting-vendor.example/resources/Software-EULA.pdf"));
			};
			agreementPrompt.GestureRecognizers.Add(eulaTapGestureRecognizer);
			agreementLink.GestureRecognizers.Add(eulaTapGestureRecognizer);
			Assembly assembly = typeof(LegalPage).GetTypeInfo().Assembly;
			// If no resource has this name, the stream is null and the web view gets an empty
			// document.
			string resourceName = "Dallatia.Droid." + "eula.html";
			Stream stream = assembly.GetManifestResourceStream(resourceName);
			string content = "";
			if (stream != null)
			{
				using (var reader = new System.IO.StreamReader(stream))
				{
					content = reader.ReadToEnd();
				}
			}

			docView.Source = new HtmlWebViewSource () {
				Html = content,
				BaseUrl = DependencyService.Get<IBaseUrl> ().Get ()
			};
		}

        private void back(object sender, EventArgs e)
        {
            ShowLegalContent = false;
        }

        private void homepage(object sender, EventArgs e)
        {
            App.ShowHomepage();
        }

		private void check(object sender, EventArgs e)
        {
			IsChecked = !IsChecked;
			checkButton.Image = IsChecked ? checkedImage : uncheckedImage;
			// The agree button is green only while the box is checked, which matches the condition
			// agree tests.
			agreeButton.SetValue (BgImageEffect.BackgroundImageProperty, IsChecked ? greenButton : grayButton);
        }

		private void cancel(object sender, EventArgs e)
        {
            ShowLegalContent = false;
        }

		private void agree(object sender, EventArgs e)
        {
			if(IsChecked) {
				(App.Current as App).Settings.LicenseAgreed = true;
				ShowLegalContent = false;
				showListPage();
			} else {
				DisplayAlert("Agreement Check", "Please check in above form that you have read the agreement.", "OK");
			}
        }

		private void showListPage(){
			// The push is not awaited, and each call pushes a new ListPage.
			Navigation.PushModalAsync(new ListPage());
		}
	}
}
