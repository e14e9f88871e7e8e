/*
 * Lists the placements of an image: left, top, right, bottom or centered.
 */
using System.Collections.Concurrent;
using Xamarin.Forms;
using Acr.UserDialogs;
using Newtonsoft.Json;

namespace XLabControls
{
	public enum ImageOrientation{
		ImageToLeft, ImageOnTop, ImageToRight, ImageOnBottom, ImageCentered
	}
}
