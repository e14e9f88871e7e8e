using Android.App;
using Android.OS;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Dallatia.Droid
{
	[Activity(Label = "Dallatia", MainLauncher = true)]
	public class MainActivity : FormsApplicationActivity
	{
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			Forms.Init(this, bundle);
			UserDialogs.Init(this);
			LoadApplication(new App());
		}

		/// <summary>
		/// A page that handles the hardware back key takes it; otherwise the default applies.
		/// </summary>
		public override void OnBackPressed()
		{
			if (!App.Instance.OnHardwareBack())
			{
				base.OnBackPressed();
			}
		}
	}
}
