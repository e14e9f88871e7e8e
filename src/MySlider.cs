/*
 * A View subclass that holds slider state as bindable properties: a float Position, the Thumb
 * image name and a Tracking flag. The Position and Tracking setters also raise matching events.
 */
using System;
using Xamarin.Forms;

namespace Dallatia
{
	public class MySlider : View
	{
		public MySlider ()
		{
		}
		/// <summary>
		/// TwoWay by default, so a bound source gets position changes made on the view.
		/// </summary>
		public static readonly BindableProperty PositionProperty = BindableProperty.Create(
			propertyName: "Position",
			returnType: typeof(float),
			declaringType: typeof(MySlider),
			defaultValue: 0.0f,
			defaultBindingMode: BindingMode.TwoWay);

		public float Position {
			get { return (float)GetValue (PositionProperty); }
			set { 
				// The event fires only through this setter, and fires even when the value is
				// unchanged. Calling SetValue or updating a binding directly bypasses it.
				SetValue (PositionProperty, value);
				if (ValueChanged != null) {
					ValueChanged (this, value);
				}
			}
		}

		/// <summary>
		/// The default is an image file name, "lux.png".
		/// </summary>
		public static readonly BindableProperty ThumbProperty = BindableProperty.Create(
			propertyName: "Thumb",
			returnType: typeof(string),
			declaringType: typeof(MySlider),
			defaultValue: "lux.png",
			defaultBindingMode: BindingMode.OneWay);

		public string Thumb {
			get { return (string)GetValue (ThumbProperty); }
			set { SetValue (ThumbProperty, value); }
		}


		public static readonly BindableProperty TrackingProperty = BindableProperty.Create(
			propertyName: "Tracking",
			returnType: typeof(bool),
			declaringType: typeof(MySlider),
			defaultValue: false,
			defaultBindingMode: BindingMode.OneWay);

		/**
		 * 告知是否用户在与slider进行交互。
		 **/
		public bool Tracking {
			get { return (bool)GetValue (TrackingProperty); }
			set { 
				// As with Position, TrackingChanged is raised only through this setter.
				SetValue (TrackingProperty, value);
				if (TrackingChanged != null) {
					TrackingChanged (this, value);
				}
			}
		}

		public event EventHandler<float> ValueChanged;
		public event EventHandler<bool> TrackingChanged;
	}
}
