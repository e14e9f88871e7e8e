// Stand-in for Mono.Android: only the members of Android.App, Android.OS, Android.Content, Android.Util,
// Android.Views, Android.Widget and Android.Graphics that the app calls. There is no real screen here: views
// and bitmaps only keep what is set on them; the text screen (Screen.cs) shows the Forms pages instead.
using System;
using System.Collections.Generic;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public string Label { get; set; }
    }

    public class Activity : Content.Context
    {
        /// <summary>Called by the launcher as Android does when the activity is created.</summary>
        public void Create() { OnCreate(null); }

        protected virtual void OnCreate(OS.Bundle savedInstanceState) { }

        public virtual void OnBackPressed() { Finish(); }

        public virtual void Finish()
        {
            AndroidStub.Screen.Close();
        }
    }
}

namespace Android.OS
{
    public class Bundle { }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The device's API level; a test may set an older one.</summary>
            public static string Sdk { get; set; } = "28";
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        static Bluetooth.BluetoothManager bluetoothManager;

        public Res.Resources Resources { get; } = new Res.Resources();

        public object GetSystemService(string name)
        {
            // Only "bluetooth" gives a service in this stub, while Android returns a service for
            // each of its known service names.
            if (name == "bluetooth")
                return bluetoothManager ?? (bluetoothManager = new Bluetooth.BluetoothManager());
            return null;
        }

        public void StartActivity(Intent intent)
        {
            // No activity is started in this stub: the intent's action only shows as a line on the
            // text screen.
            AndroidStub.Screen.Show("start activity: " + intent.Action);
        }
    }

    public class Intent
    {
        public string Action { get; }
        public Intent(string action) { Action = action; }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics();
        /// <summary>
        /// Any id gives a 1 by 1 bitmap drawable in this stub, while Android throws
        /// Resources.NotFoundException for an id it does not know.
        /// </summary>
        public Graphics.Drawables.Drawable GetDrawable(int id) { return new Graphics.Drawables.BitmapDrawable(new Graphics.Bitmap(1, 1)); }
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        /// <summary>
        /// Density is 1 unless a test sets it, while on Android it comes from the device's screen.
        /// </summary>
        public float Density { get; set; } = 1;
    }
}

namespace Android.Views
{
    public enum MeasureSpecMode { Unspecified = 0, Exactly = 0x40000000, AtMost = unchecked((int)0x80000000) }

    public class View
    {
        public static IList<int> EmptyStateSet { get; } = new int[0];
        public static IList<int> PressedEnabledStateSet { get; } = new[] { 16842919, 16842910 };

        public View(Content.Context context) { Context = context; }
        public Content.Context Context { get; }
        public Content.Res.Resources Resources => Context.Resources;
        public ViewGroup Parent { get; internal set; }
        public bool Selected { get; set; }
        public Graphics.Drawables.Drawable Background { get; private set; }
        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }

        public void SetBackground(Graphics.Drawables.Drawable background) { Background = background; }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom;
        }

        public event EventHandler Click;

        /// <summary>A tap on the view, as the screen's actions do it.</summary>
        public virtual bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        public static class MeasureSpec
        {
            public static MeasureSpecMode GetMode(int measureSpec) { return (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000)); }
            public static int GetSize(int measureSpec) { return measureSpec & 0x3FFFFFFF; }
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Content.Context context) : base(context) { }

        public int ChildCount => children.Count;

        public void AddView(View child)
        {
            // A child that already has a parent is added again in this stub, while Android throws
            // IllegalStateException.
            children.Add(child);
            child.Parent = this;
        }

        public View GetChildAt(int index) { return index >= 0 && index < children.Count ? children[index] : null; }
    }
}

namespace Android.Widget
{
    public class TextView : Views.View
    {
        Graphics.Drawables.Drawable[] compoundDrawables = new Graphics.Drawables.Drawable[4];

        public TextView(Content.Context context) : base(context) { }
        public string Text { get; set; }
        public float TextSize { get; set; }
        public bool SingleLine { get; private set; }
        public Graphics.Drawables.Drawable[] GetCompoundDrawables() { return (Graphics.Drawables.Drawable[])compoundDrawables.Clone(); }
        public void SetSingleLine(bool singleLine) { SingleLine = singleLine; }
        /// <summary>
        /// The color is ignored in this stub, while Android sets the text color.
        /// </summary>
        public void SetTextColor(Graphics.Color color) { }

        public void SetCompoundDrawablesWithIntrinsicBounds(Graphics.Drawables.Drawable left, Graphics.Drawables.Drawable top,
            Graphics.Drawables.Drawable right, Graphics.Drawables.Drawable bottom)
        {
            compoundDrawables = new[] { left, top, right, bottom };
        }
    }

    public class Button : TextView
    {
        public Button(Content.Context context) : base(context) { }
    }

    public class CompoundButton : Button
    {
        bool isChecked;

        public CompoundButton(Content.Context context) : base(context) { }

        /// <summary>Checking a button in a RadioGroup unchecks the group's other buttons.</summary>
        public bool Checked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                if (value)
                    (Parent as RadioGroup)?.Uncheck(this);
            }
        }
    }

    public class RadioButton : CompoundButton
    {
        public RadioButton(Content.Context context) : base(context) { }

        /// <summary>A tap checks the button, never unchecks it, then tells the click listeners.</summary>
        public override bool PerformClick()
        {
            Checked = true;
            return base.PerformClick();
        }
    }

    public enum Orientation { Horizontal, Vertical }

    public class LinearLayout : Views.ViewGroup
    {
        public LinearLayout(Content.Context context) : base(context) { }
        public Orientation Orientation { get; set; }
    }

    public class RadioGroup : LinearLayout
    {
        public RadioGroup(Content.Context context) : base(context) { }

        internal void Uncheck(CompoundButton checkedButton)
        {
            for (int i = 0; i < ChildCount; i++)
                if (GetChildAt(i) is CompoundButton button && button != checkedButton)
                    button.Checked = false;
        }
    }

    public class SeekBar : Views.View
    {
        int progress;

        public SeekBar(Content.Context context) : base(context) { }

        public int Max { get; set; } = 100;
        public int Progress { get { return progress; } set { SetProgress(value, false); } }
        public Graphics.Drawables.Drawable Thumb { get; private set; }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<StartTrackingTouchEventArgs> StartTrackingTouch;
        public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;

        public void SetThumb(Graphics.Drawables.Drawable thumb) { Thumb = thumb; }

        /// <summary>The user's finger on the bar, as the screen's slide moves it: down, moved to a progress, up.</summary>
        public void TouchDown() { StartTrackingTouch?.Invoke(this, new StartTrackingTouchEventArgs()); }
        public void TouchMove(int value) { SetProgress(value, true); }
        public void TouchUp() { StopTrackingTouch?.Invoke(this, new StopTrackingTouchEventArgs()); }

        /// <summary>As on Android, only a change of progress is reported, from the user or not.</summary>
        void SetProgress(int value, bool fromUser)
        {
            value = Math.Clamp(value, 0, Max);
            if (value == progress)
                return;
            progress = value;
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(value, fromUser));
        }

        public class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(int progress, bool fromUser) { Progress = progress; FromUser = fromUser; }
            public int Progress { get; }
            public bool FromUser { get; }
        }

        public class StartTrackingTouchEventArgs : EventArgs { }

        public class StopTrackingTouchEventArgs : EventArgs { }
    }
}

namespace Android.Graphics
{
    public class Bitmap
    {
        public enum Config { Argb8888 }
        public Bitmap(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
        public static Bitmap CreateBitmap(int width, int height, Config config) { return new Bitmap(width, height); }
    }

    public struct Color
    {
        /// <summary>
        /// The channels are dropped in this stub, while Android's Color keeps them.
        /// </summary>
        public Color(byte r, byte g, byte b, byte a) { }
    }

    public class Rect
    {
        public Rect(int left, int top, int right, int bottom) { }
    }

    [Flags]
    public enum PaintFlags { Dither = 4 }

    public class Paint
    {
        public Paint(PaintFlags flags) { }
    }

    public class Canvas
    {
        public Canvas(Bitmap bitmap) { }
        /// <summary>
        /// Nothing is drawn in this stub, while Android copies the source rectangle of the bitmap
        /// into the destination.
        /// </summary>
        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint) { }
    }

    public class Typeface { }
}

namespace Android.Graphics.Drawables
{
    public class Drawable
    {
        /// <summary>
        /// Both sizes are 0 in this stub, while Android's base Drawable reports -1 for no intrinsic
        /// size.
        /// </summary>
        public virtual int IntrinsicWidth => 0;
        public virtual int IntrinsicHeight => 0;
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Bitmap bitmap) { Bitmap = bitmap; }
        public Bitmap Bitmap { get; }
        public override int IntrinsicWidth => Bitmap?.Width ?? 0;
        public override int IntrinsicHeight => Bitmap?.Height ?? 0;
    }

    public class StateListDrawable : Drawable
    {
        readonly List<KeyValuePair<int[], Drawable>> states = new List<KeyValuePair<int[], Drawable>>();
        public void AddState(int[] stateSet, Drawable drawable) { states.Add(new KeyValuePair<int[], Drawable>(stateSet, drawable)); }
    }
}
