/*
 * Turns XAML string values into ImageSource objects; null yields null, and any non-string value
 * throws InvalidOperationException.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace XLabControls
{
	public class ImageSourceConverter: TypeConverter
	{
		public override bool CanConvertFrom (Type sourceType) => sourceType == typeof(string);

		public override object ConvertFrom (CultureInfo culture, object value)
		{
			if (value == null)
				return null;

			if (value is string str) {
				// A relative path such as "icon.png" fails absolute parsing and becomes a file
				// source, as does a file-scheme URI; an http address goes to FromUri.
				if (!Uri.TryCreate (str, UriKind.Absolute, out Uri uri) || uri.Scheme == "file")
					return ImageSource.FromFile (str);
				return ImageSource.FromUri (uri);
			}

			throw new InvalidOperationException (string.Format ("Cannot convert \"{0}\" into {1}", value, typeof(ImageSource)));
		}
	}
}
