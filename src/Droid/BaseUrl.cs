/*
 * Registers with DependencyService and returns the Android asset folder as base URL.
 */
using Dallatia.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(Dallatia.Droid.BaseUrl))]
namespace Dallatia.Droid
{
	public class BaseUrl : IBaseUrl
	{
		public string Get()
		{
			return "file:///android_asset/";
		}
	}
}
