/*
 * Declares a typeface cache contract and Android bitmap and measuring helpers for custom controls.
 * The bitmap loaders need the Context constructor; the measure and stretch helpers are static.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using System.Threading.Tasks;
using Color = Xamarin.Forms.Color;
using Rect = Android.Graphics.Rect;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;

namespace XLabControls
{
	public interface ITypefaceCache
	{
		void StoreTypeface(string key, Android.Graphics.Typeface typeface);
		void RemoveTypeface(string key);
		Android.Graphics.Typeface RetrieveTypeface(string key);
	}
}

namespace Dallatia.Droid
{
	public class CustomControlUtility{
		private Context _context;

		/// <summary>
		/// Leaves _context null, so bitmapFromFile and bitmapFromResource need the Context
		/// constructor instead.
		/// </summary>
		public CustomControlUtility()
		{
		}

		public CustomControlUtility(Context context)
		{
			_context = context;
		}
		
		public async Task<Bitmap> bitmapFromFile(string filename)
		{
			ImageSource resourceSource = ImageSource.FromFile(filename);
			FileImageSourceHandler loader = new FileImageSourceHandler();
			return await loader.LoadImageAsync(resourceSource, _context);
		}

		public Bitmap bitmapFromResource(int resId)
		{
			// The cast works only for resources that resolve to a BitmapDrawable.
			return ((BitmapDrawable)_context.Resources.GetDrawable(resId)).Bitmap;
		}

		/// <summary>
		/// Exactly uses the spec size, AtMost caps the default at the spec size, and Unspecified
		/// returns the default. For example, default 300 under AtMost 200 gives 200.
		/// </summary>
		public static int measure(int measureSpec, int defaultValue)
		{
			int result = 0;
			MeasureSpecMode specMode = global::Android.Views.View.MeasureSpec.GetMode(measureSpec);
			int specSize = global::Android.Views.View.MeasureSpec.GetSize(measureSpec);
			if (specMode == MeasureSpecMode.Exactly)
			{
				result = specSize;
			}
			else
			{
				result = defaultValue;
				if (specMode == MeasureSpecMode.AtMost)
				{
					result = Math.Min(result, specSize);
				}
			}
			return result;
		}
		/// <summary>
		/// Unlike measure, AtMost takes the full spec size rather than the default.
		/// </summary>
		public static int measureAtMost(int measureSpec, int defaultValue)
		{
			int result = 0;
			MeasureSpecMode specMode = global::Android.Views.View.MeasureSpec.GetMode(measureSpec);
			int specSize = global::Android.Views.View.MeasureSpec.GetSize(measureSpec);
			if (specMode == MeasureSpecMode.Exactly || specMode == MeasureSpecMode.AtMost)
			{
				result = specSize;
			}
			else
			{
				result = defaultValue;
			}
			return result;
		}
		/// <summary>
		/// Stretches horizontally in three slices: both caps keep their natural width and only the
		/// middle is scaled. For example, source width 40, cap 10 and newWidth 100 map the middle
		/// 10..30 onto 10..90; newWidth must be at least twice capSize.
		/// </summary>
		public static Bitmap StretchBitmapWithCap(Bitmap src, int newWidth, int capSize){
			int srcH = src.Height;
			Bitmap dst = Bitmap.CreateBitmap(newWidth, srcH, Bitmap.Config.Argb8888);
			Canvas canvas = new Canvas(dst);
			Paint paint = new Paint(PaintFlags.Dither);
			canvas.DrawBitmap(src, new Rect(0, 0, capSize, srcH), new Rect(0, 0, capSize, srcH), paint);
			canvas.DrawBitmap(src, new Rect(capSize, 0, src.Width - capSize, srcH), new Rect(capSize, 0, newWidth - capSize, srcH), paint);
			canvas.DrawBitmap(src, new Rect(src.Width - capSize, 0, src.Width, srcH), new Rect(newWidth - capSize, 0, newWidth, srcH), paint);
			return dst;
		}
	}
}
