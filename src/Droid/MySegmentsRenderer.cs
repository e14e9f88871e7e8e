/*
 * Renders MySegments on Android as a native RadioGroup that is built once, when the renderer first
 * gets an element. After that only SelectedIndex is kept in step: taps set it through each
 * button's captured index, and changes from the app arrive through OnElementPropertyChanged.
 * Button images arrive asynchronously after the buttons are laid out.
 */
using System.ComponentModel;
using System.Linq;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using RadioButton = Android.Widget.RadioButton;

[assembly: ExportRenderer(typeof(Dallatia.MySegments), typeof(Dallatia.Droid.MySegmentsRenderer))]

namespace Dallatia.Droid
{
    /// <summary>
    /// MySegments as a row of radio buttons, SegmentCount of them, with the Segments texts and the
    /// SegmentImages above them where given. A segment the user taps sets SelectedIndex; the checked
    /// segment follows SelectedIndex when the app sets it.
    /// </summary>
    public class MySegmentsRenderer : ViewRenderer<MySegments, RadioGroup>
    {
        public MySegmentsRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<MySegments> e)
        {
            base.OnElementChanged(e);

            // The group is built only the first time; a later element change keeps the existing
            // buttons.
            if (e.NewElement == null || Control != null)
            {
                return;
            }
            var group = new RadioGroup(Context);
            group.Orientation = Orientation.Horizontal;
            // Segments may hold any objects, shown through ToString. A button past the end of
            // Segments or SegmentImages gets empty text or no image, and entries past SegmentCount
            // are not shown.
            var texts = Element.Segments?.Cast<object>().ToArray() ?? new object[0];
            var images = Element.SegmentImages?.Cast<string>().ToArray() ?? new string[0];
            for (int i = 0; i < Element.SegmentCount; i++)
            {
                // Copies i because the for variable is shared by every iteration; capturing it
                // directly would make each tap set SegmentCount.
                int index = i;
                var segment = new RadioButton(Context);
                segment.Text = i < texts.Length ? texts[i].ToString() : "";
                segment.SetTextColor(Element.TextColor.ToAndroid());
                if (Element.TextSize > 0)
                {
                    segment.TextSize = Element.TextSize;
                }
                if (i < images.Length)
                {
                    updateImage(segment, images[i]);
                }
                segment.Click += (sender, args) => Element.SelectedIndex = index;
                group.AddView(segment);
            }
            SetNativeControl(group);
            updateChecked();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == MySegments.SelectedIndexProperty.PropertyName)
            {
                updateChecked();
            }
        }

        private void updateChecked()
        {
            // GetChildAt returns null for an index outside the buttons, such as -1, so nothing is
            // checked then. Checking a button unchecks the others in its group.
            var segment = Control.GetChildAt(Element.SelectedIndex) as RadioButton;
            if (segment != null)
            {
                segment.Checked = true;
            }
        }

        private async void updateImage(RadioButton segment, string image)
        {
            var bitmap = await new CustomControlUtility(Context).bitmapFromFile(image);
            // The bitmap goes into the top slot of the compound drawables, above the text.
            segment.SetCompoundDrawablesWithIntrinsicBounds(null, new BitmapDrawable(bitmap), null, null);
        }
    }
}
