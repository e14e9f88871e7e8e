using System;
using System.ComponentModel;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Dallatia.MySlider), typeof(Dallatia.Droid.MySliderRenderer))]

namespace Dallatia.Droid
{
    /// <summary>
    /// MySlider as a SeekBar with the view's Thumb image. Tracking is true while the finger is down and
    /// Position (0 to 1) follows the user's moves; the bar follows Position when the app sets it.
    /// </summary>
    public class MySliderRenderer : ViewRenderer<MySlider, SeekBar>
    {
        // Steps of the bar from Position 0 to 1.
        private const int BarMax = 100;

        public MySliderRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<MySlider> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement == null || Control != null)
            {
                return;
            }
            var bar = new SeekBar(Context);
            bar.Max = BarMax;
            bar.StartTrackingTouch += (sender, args) => Element.Tracking = true;
            // The bar following Position reports its progress too; only the user's moves go back to Position.
            bar.ProgressChanged += (sender, args) =>
            {
                if (args.FromUser)
                {
                    Element.Position = (float)args.Progress / BarMax;
                }
            };
            bar.StopTrackingTouch += (sender, args) => Element.Tracking = false;
            SetNativeControl(bar);
            updateProgress();
            updateThumb();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == MySlider.PositionProperty.PropertyName)
            {
                updateProgress();
            }
        }

        private void updateProgress()
        {
            Control.Progress = (int)Math.Round(Element.Position * BarMax);
        }

        private async void updateThumb()
        {
            var thumb = await new CustomControlUtility(Context).bitmapFromFile(Element.Thumb);
            Control.SetThumb(new BitmapDrawable(thumb));
        }
    }
}
