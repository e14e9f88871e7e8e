/*
 * Defines attached bindable properties that turn on a platform background-image effect for any
 * view. Setting HasEffect to true adds a BackgroundImageEffect to the view's Effects, and setting
 * it to false removes one. BackgroundImage, HighlightedImage and ContentOffset only carry values
 * on the view. The platform effect identified in BackgroundImageEffect reads them back through the
 * static getters. MenuPage sets both images on each button before it enables the effect.
 */
using System.Linq;
using Xamarin.Forms;
using Dallatia;

namespace Dallatia
{
	public static class BgImageEffect
	{
		/// <summary>
		/// Defaults to false. Changes go through OnHasEffectChanged, which does the actual adding
		/// or removing of the effect.
		/// </summary>
		public static readonly BindableProperty HasEffectProperty =
			BindableProperty.CreateAttached ("HasEffect", typeof(bool), typeof(BgImageEffect), false, 
				BindingMode.OneWay, null, OnHasEffectChanged);

		public static readonly BindableProperty BackgroundImageProperty =
			BindableProperty.CreateAttached ("BackgroundImage", typeof(FileImageSource), typeof(BgImageEffect), null);

		public static readonly BindableProperty HighlightedImageProperty =
			BindableProperty.CreateAttached ("HighlightedImage", typeof(FileImageSource), typeof(BgImageEffect), null);

		/// <summary>
		/// Defaults to Point.Zero when not set.
		/// </summary>
		public static readonly BindableProperty ContentOffsetProperty =
			BindableProperty.CreateAttached("ContentOffset", typeof(Point), typeof(BgImageEffect), Point.Zero);

		public static bool GetHasEffect(BindableObject view)
		{
			return (bool)view.GetValue(HasEffectProperty);
		}

		public static void SetHasEffect(BindableObject view, bool value)
		{
			view.SetValue(HasEffectProperty, value);
		}

		public static FileImageSource GetBackgroundImage(BindableObject view)
		{
			return (FileImageSource)view.GetValue(BackgroundImageProperty);
		}

		public static void SetBackgroundImage(BindableObject view, FileImageSource value)
		{
			view.SetValue(BackgroundImageProperty, value);
		}

		public static FileImageSource GetHighlightedImage(BindableObject view)
		{
			return (FileImageSource)view.GetValue(HighlightedImageProperty);
		}

		public static void SetHighlightedImage(BindableObject view, FileImageSource value)
		{
			view.SetValue(HighlightedImageProperty, value);
		}

		public static Point GetContentOffset(BindableObject view)
		{
			return (Point)view.GetValue(ContentOffsetProperty);
		}

		public static void SetContentOffset(BindableObject view, Point value)
		{
			view.SetValue(ContentOffsetProperty, value);
		}

		/// <summary>
		/// Bindables that are not Views are ignored. True adds a new effect instance. False removes
		/// only the first BackgroundImageEffect found, and does nothing if none is attached.
		/// </summary>
		private static void OnHasEffectChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var view = bindable as View;
			if (view == null)
				return;

			if ((bool)newValue)
				view.Effects.Add(new BackgroundImageEffect());
			else
			{
				var toRemove = view.Effects.FirstOrDefault(e => e is BackgroundImageEffect);
				if (toRemove != null)
					view.Effects.Remove(toRemove);
			}
		}

		public class BackgroundImageEffect : RoutingEffect
		{
			/// <summary>
			/// RoutingEffect resolves the platform implementation by this group-qualified id, so
			/// the string must equal the id under which the platform effect is exported.
			/// </summary>
			public BackgroundImageEffect() : base("galvonix.BackgroundImageEffect")
			{
			}
		}
	}
}
