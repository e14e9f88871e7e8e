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
            if (name == "bluetooth")
                return bluetoothManager ?? (bluetoothManager = new Bluetooth.BluetoothManager());
            return null;
        }

        public void StartActivity(Intent intent)
        {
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
        public Graphics.Drawables.Drawable GetDrawable(int id) { return new Graphics.Drawables.BitmapDrawable(new Graphics.Bitmap(1, 1)); }
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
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

        public static class MeasureSpec
        {
            public static MeasureSpecMode GetMode(int measureSpec) { return (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000)); }
            public static int GetSize(int measureSpec) { return measureSpec & 0x3FFFFFFF; }
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Content.Context context) : base(context) { }
    }
}

namespace Android.Widget
{
    public class Button : Views.View
    {
        public Button(Content.Context context) : base(context) { }
        public bool SingleLine { get; private set; }
        public Graphics.Drawables.Drawable[] GetCompoundDrawables() { return new Graphics.Drawables.Drawable[4]; }
        public void SetSingleLine(bool singleLine) { SingleLine = singleLine; }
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
        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint) { }
    }

    public class Typeface { }
}

namespace Android.Graphics.Drawables
{
    public class Drawable
    {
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
