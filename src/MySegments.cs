/*
 * Holds the bindable settings of a segmented selector: segment labels and images, a segment count
 * that defaults to 2, the selected index, and text color and size. The class has no drawing code
 * and only stores these values for whatever reads them. Listeners hear of selection changes
 * through SelectionChanged only when the SelectedIndex property setter runs, so code that must
 * change the index quietly calls SetSelectedIndex instead.
 */
using System;
using System.Collections;
using Xamarin.Forms;

namespace Dallatia
{
	public class MySegments : View
	{
		public static readonly BindableProperty SegmentsProperty =
			BindableProperty.Create (
				"Segments",
				typeof(IEnumerable),
				typeof(MySegments));

		public static readonly BindableProperty SegmentImagesProperty =
			BindableProperty.Create (
				"SegmentImages",
				typeof(IEnumerable),
				typeof(MySegments));

		public static readonly BindableProperty SegmentCountProperty =
			BindableProperty.Create (
				"SegmentCount",
				typeof(int),
				typeof(MySegments),
				2);

		/// <summary>
		/// Two-way by default, so a bound source receives the index the control sets; bindings
		/// write through SetValue directly and therefore raise no SelectionChanged.
		/// </summary>
		public static readonly BindableProperty SelectedIndexProperty =
			BindableProperty.Create (
				"SelectedIndex",
				typeof(int),
				typeof(MySegments),
				0,
				BindingMode.TwoWay);

		public static readonly BindableProperty TextColorProperty =
			BindableProperty.Create (
				"TextColor",
				typeof(Color),
				typeof(MySegments),
				Color.Black);

		public static readonly BindableProperty TextSizeProperty =
			BindableProperty.Create (
				"TextSize",
				typeof(int),
				typeof(MySegments),
				0);

		public event EventHandler<int> SelectionChanged;

		public IEnumerable Segments {
			get { return (IEnumerable)GetValue (SegmentsProperty); }
			set { SetValue (SegmentsProperty, value); }
		}

		public IEnumerable SegmentImages {
			get { return (IEnumerable)GetValue (SegmentImagesProperty); }
			set { SetValue (SegmentImagesProperty, value); }
		}

		public int SegmentCount {
			get { return (int)GetValue (SegmentCountProperty); }
			set { SetValue (SegmentCountProperty, value); }
		}

		public int SelectedIndex {
			get { return (int)GetValue (SelectedIndexProperty); }
			// Raises SelectionChanged with the new index on every set, even when the value is
			// unchanged, because the only condition is that a handler is attached.
			set {
				SetValue (SelectedIndexProperty, value);
				if (SelectionChanged != null) {
					SelectionChanged (this, value);
				}
			}
		}

		/// <summary>
		/// Writes the same bindable value as the SelectedIndex setter but raises no
		/// SelectionChanged.
		/// </summary>
		public void SetSelectedIndex (int value)
		{
			SetValue (SelectedIndexProperty, value);
		}

		public Color TextColor {
			get { return (Color)GetValue (TextColorProperty); }
			set { SetValue (TextColorProperty, value); }
		}

		public int TextSize {
			get { return (int)GetValue (TextSizeProperty); }
			set { SetValue (TextSizeProperty, value); }
		}
	}
}
