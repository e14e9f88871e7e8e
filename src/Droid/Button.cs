/*
 * Provides Xamarin.Forms button effects under the "galvonix" group. BackgroundImageEffect builds a
 * pressed and normal state background from the BgImageEffect images, and it centers the button's
 * compound drawable with padding shifted by a content offset. Both parts are applied on attach and
 * reapplied when their properties change. BackgroundEffectButton supplies the state sets that the
 * drawable is keyed on.
 */
using System;
using System.ComponentModel;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ResolutionGroupName("galvonix")]
[assembly: ExportEffect(typeof(Dallatia.Droid.BackgroundImageEffect), "BackgroundImageEffect")]
[assembly: ExportEffect(typeof(Dallatia.Droid.ButtonCheckEffect), "ButtonCheckEffect")]

namespace Dallatia.Droid
{
    /// <summary>
    /// Button with Android's powerful background state selector.
    /// 
    /// Some of the shared code is taken from ButtonRenderer
    /// </summary>
    public class BackgroundEffectButton : global::Android.Widget.Button
    {
        public BackgroundEffectButton(Context context) : base(context)
        {
        }

        /// <summary>
        /// Copies the empty state set into the int array that StateListDrawable.AddState takes; an
        /// empty set matches any state.
        /// </summary>
        public static int[] GetNormalState()
        {
            int[] normalStateSet = new int[global::Android.Views.View.EmptyStateSet.Count];
            global::Android.Views.View.EmptyStateSet.CopyTo(normalStateSet, 0);
            return normalStateSet;
        }

        /// <summary>
        /// Copies the pressed-and-enabled state set.
        /// </summary>
        public static int[] GetPressedState()
        {
            int[] pressedStateSet = new int[global::Android.Views.View.PressedEnabledStateSet.Count];
            global::Android.Views.View.PressedEnabledStateSet.CopyTo(pressedStateSet, 0);
            return pressedStateSet;
        }
    }

    public class BackgroundImageEffect : PlatformEffect
    {
        /// <summary>
        /// One loader is reused for both the normal and the highlighted image.
        /// </summary>
        readonly FileImageSourceHandler imageLoader = new Xamarin.Forms.Platform.Android.FileImageSourceHandler();

        protected override void OnAttached()
        {
            // Only exceptions raised before updateBackground's first await, and those from
            // updateOffset, reach this catch.
            try
            {
                updateBackground();
                updateOffset();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cannot set property on attached control. Error: {0}", ex.Message);
            }
        }

        protected override void OnDetached()
        {
            Console.WriteLine("background image effect control detached.");
        }

        protected override void OnElementPropertyChanged(PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(args);
            
            // Either image property rebuilds the whole drawable; an offset change only recomputes
            // padding.
            if (args.PropertyName == BgImageEffect.BackgroundImageProperty.PropertyName 
                || args.PropertyName == BgImageEffect.HighlightedImageProperty.PropertyName)
            {
                updateBackground();
            }
            else if (args.PropertyName == BgImageEffect.ContentOffsetProperty.PropertyName)
            {
                updateOffset();
            }
        }

        private async void updateBackground()
        {
            var bg = new StateListDrawable();
            var normalImage = BgImageEffect.GetBackgroundImage(Element);
            // Without a normal image the background is left unchanged, even if a highlighted image
            // is set.
            if (normalImage == null)
            {
                return;
            }
            var normalBitmap = await imageLoader.LoadImageAsync(normalImage, Control.Context);
            var pressedImage = BgImageEffect.GetHighlightedImage(Element);
            if(pressedImage != null)
            {
                var pressedBitmap = await imageLoader.LoadImageAsync(pressedImage, Control.Context);
                bg.AddState(BackgroundEffectButton.GetPressedState(), new BitmapDrawable(pressedBitmap));
            }
            // The first matching state wins and the empty normal state matches every state, so it goes last.
            bg.AddState(BackgroundEffectButton.GetNormalState(), new BitmapDrawable(normalBitmap));
            try
            {
                Control.SetBackground(bg);
            }
            catch (ArgumentException e)
            {
                Console.WriteLine("exception when set background: " + e.Message);
            }
        }

        /// <summary>
        /// Uses the size of the last non-null compound drawable, in the order left, top, right,
        /// bottom. Padding centers it within the requested size converted to pixels and then shifts
        /// it by the offset. For example, WidthRequest 100 at density 2 with a 120 px drawable
        /// gives left (200 - 120) / 2 = 40; an offset X of 5 adds 10, so left padding is 50 and
        /// right padding is 30.
        /// </summary>
        private void updateOffset()
        {
            var offset = BgImageEffect.GetContentOffset(Element);
            try
            {
                var button = (global::Android.Widget.Button)Control;

                int w = 0;
                int h = 0;

                var drawables = button.GetCompoundDrawables();
                for(int i=0 ; i<drawables.Length ; ++i){
                    var drawable = drawables[i];
                    if(drawable != null){
                        w = drawable.IntrinsicWidth;
                        h = drawable.IntrinsicHeight;
                        Console.WriteLine("button drawable at index [" + i + "] width: " + w + ", height: " + h);
                    }
                }

                // With no drawable, padding resets to zero and text is kept on one line.
                if (w == 0 || h == 0)
                {
                    button.SetSingleLine(true);
                    button.SetPadding(0, 0, 0, 0);
                    return;
                }

                Button xfbutton = (Button)Element;

                double requestedWidth = xfbutton.WidthRequest;
                double requestedHeight = xfbutton.HeightRequest;

                // Centering needs an explicit WidthRequest and HeightRequest; Xamarin.Forms leaves
                // both at -1 when unset.
                if(requestedWidth <= 0 || requestedHeight <= 0)
                {
                    //skip set due to cannot determin width and heigt of view
                    return;
                }

                float density = button.Resources.DisplayMetrics.Density;

                double left = requestedWidth * density - w;
                double top = requestedHeight * density - h;

                left /= 2.0;
                top /= 2.0;

                double dXOffset = offset.X * density;
                double dYOffset = offset.Y * density;

                // The int casts truncate toward zero, so odd remainders lose up to one pixel per
                // side.
                button.SetPadding((int)(left + dXOffset), (int)(top + dYOffset), (int)(left - dXOffset), (int)(top - dYOffset));
                Console.WriteLine("padding left:" + button.PaddingLeft + " top:" + button.PaddingTop + " right:" + button.PaddingRight + " bottom:" + button.PaddingBottom);
            }
            catch (ArgumentException e)
            {
                Console.WriteLine("exception when set offset: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Shows CheckEffect.Checked as the native button's Selected state, when attached and whenever Checked
    /// changes.
    /// </summary>
    public class ButtonCheckEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            updateChecked();
        }

        protected override void OnDetached()
        {
            Console.WriteLine("button check effect control detached.");
        }

        protected override void OnElementPropertyChanged(PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(args);

            if (args.PropertyName == CheckEffect.CheckedProperty.PropertyName)
            {
                updateChecked();
            }
        }

        private void updateChecked()
        {
            Control.Selected = CheckEffect.GetChecked(Element);
        }
    }
}
