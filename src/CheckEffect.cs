/*
 * Adds a routing effect to any Xamarin.Forms View when the HasEffect attached property turns true,
 * and removes it when it turns false. The change callback does this work. Checked is a second
 * attached bool stored per view, which nothing in this class reads.
 */
using System.Linq;
using Dallatia;
using Xamarin.Forms;

namespace Dallatia
{
	public static class CheckEffect
	{
		public static readonly BindableProperty HasEffectProperty =
			BindableProperty.CreateAttached ("HasEffect", typeof(bool), typeof(CheckEffect),
								default(bool),propertyChanged:OnHasEffectChanged);

		public static readonly BindableProperty CheckedProperty =
			BindableProperty.CreateAttached ("Checked", typeof(bool), typeof(CheckEffect),
								default(bool));

		public static bool GetHasEffect (BindableObject view)
		{
			return (bool)view.GetValue (HasEffectProperty);
		}

		public static void SetHasEffect (BindableObject view, bool value)
		{
			view.SetValue (HasEffectProperty, value);
		}

		public static bool GetChecked (BindableObject view)
		{
			return (bool)view.GetValue (CheckedProperty);
		}

		public static void SetChecked (BindableObject view, bool value)
		{
			view.SetValue (CheckedProperty, value);
		}

		static void OnHasEffectChanged (BindableObject bindable, object oldValue, object newValue)
		{
			var view = bindable as View;
			// For non-View bindables the value is still stored, but no effect is attached.
			if (view == null) {
				return;
			}

			// The change callback runs only when the value actually changes, so each switch to
			// true adds one effect instance.
			if ((bool)newValue) {
				view.Effects.Add (new ButtonCheckEffect ());
			} else {
				// Removes only the first ButtonCheckEffect found, which matches the single
				// instance added above.
				var effect = view.Effects.FirstOrDefault (e => e is ButtonCheckEffect);
				if (effect != null) {
					view.Effects.Remove (effect);
				}
			}
		}

		public class ButtonCheckEffect :RoutingEffect
		{
			/// <summary>
			/// The platform resolves this as resolution group "galvonix" and effect
			/// "ButtonCheckEffect".
			/// </summary>
			public ButtonCheckEffect ():base ("galvonix.ButtonCheckEffect")
			{
			}
		}
	}
}
