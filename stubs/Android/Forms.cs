// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init, FormsApplicationActivity, ExportRenderer and
// ViewRenderer, PlatformEffect and FileImageSourceHandler. Pages are shown on the text screen (Screen.cs) instead
// of Android's views; each view of a shown page gets its renderer or a stand-in native view with its effects
// attached (Platform), and every main-thread call runs on the screen's one main thread.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        static bool initialized;
        static readonly object alertSubscriber = new object();

        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            if (initialized)
                return;
            initialized = true;
            Device.PlatformServices = new AndroidStub.PlatformServices();
            DependencyService.Register<ISystemResourcesProvider, AndroidStub.SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            MessagingCenter.Subscribe<Page, AlertArguments>(alertSubscriber, Page.AlertSignalName,
                (page, alert) =>
                {
                    // As on Android, only a page of the running activity shows its alert.
                    if (AndroidStub.Screen.Pages?.Holds(page) == true)
                        AndroidStub.Screen.Open(new AndroidStub.Dialog("alert", alert.Title, alert.Message,
                            alert.Accept, alert.Cancel, (ok, text) => alert.SetResult(ok && alert.Accept != null)));
                });
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public interface IVisualElementRenderer : IRegisterable
    {
        /// <summary>The renderer's own view, which holds its native control.</summary>
        global::Android.Views.View View { get; }

        void SetElement(VisualElement element);
    }

    /// <summary>A view's renderer: a ViewGroup holding the native control, told of the view's property changes.</summary>
    public abstract class ViewRenderer<TView, TNativeView> : global::Android.Views.ViewGroup, IVisualElementRenderer
        where TView : View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(Context context) : base(context) { }

        public TView Element { get; private set; }
        public TNativeView Control { get; private set; }
        public global::Android.Views.View View => this;

        public void SetElement(VisualElement element)
        {
            var oldElement = Element;
            Element = (TView)element;
            // In this stub the old element stays subscribed to OnElementPropertyChanged when a new
            // one is set, while the Xamarin.Forms renderer unsubscribes the old element first.
            Element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TView>(oldElement, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e) { }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
            AddView(control);
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color color)
        {
            return new global::Android.Graphics.Color((byte)(255 * color.R), (byte)(255 * color.G), (byte)(255 * color.B), (byte)(255 * color.A));
        }
    }

    public class FormsApplicationActivity : Activity
    {
        protected void LoadApplication(Application application)
        {
            AndroidStub.Screen.Pages = new AndroidStub.PageStack(application);
        }

        /// <summary>As Forms does on Android: the page on top gets the back press first, so a modal page is
        /// popped; when it does not take it, the activity finishes.</summary>
        public override void OnBackPressed()
        {
            var top = AndroidStub.Screen.Pages?.Top;
            if (top != null && top.SendBackButtonPressed())
                return;
            base.OnBackPressed();
        }
    }

    public abstract class PlatformEffect : PlatformEffect<global::Android.Views.ViewGroup, global::Android.Views.View>
    {
    }

    public class FileImageSourceHandler
    {
        /// <summary>There are no drawables here: every file loads as a blank placeholder bitmap.</summary>
        public Task<global::Android.Graphics.Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default)
        {
            return Task.FromResult(imagesource is FileImageSource ? new global::Android.Graphics.Bitmap(1, 1) : null);
        }
    }
}

namespace AndroidStub
{
    using Xamarin.Forms;

    /// <summary>The activity's root page and its modal pages, with Appearing and Disappearing sent as the
    /// Android platform sends them.</summary>
    public class PageStack : INavigation
    {
        readonly Page root;
        readonly List<Page> modals = new List<Page>();

        public PageStack(Application application)
        {
            application.NavigationProxy.Inner = this;
            root = application.MainPage;
            Show(root);
        }

        public Page Top { get { lock (modals) return modals.Count > 0 ? modals[modals.Count - 1] : root; } }

        public bool Holds(Page page) { lock (modals) return page == root || modals.Contains(page); }

        public IReadOnlyList<Page> ModalStack { get { lock (modals) return modals.ToArray(); } }

        public IReadOnlyList<Page> NavigationStack => new Page[0];

        static void Show(Page page)
        {
            page.IsPlatformEnabled = true;
            Platform.Show(page);
            page.SendAppearing();
        }

        public Task PushModalAsync(Page modal) { return PushModalAsync(modal, true); }

        /// <summary>
        /// The animated argument is ignored in this stub, while Forms on Android animates the modal
        /// push when it is true.
        /// </summary>
        public Task PushModalAsync(Page modal, bool animated)
        {
            return MainThread.Run(() =>
            {
                Top.SendDisappearing();
                lock (modals) modals.Add(modal);
                Show(modal);
                return (Page)null;
            });
        }

        public Task<Page> PopModalAsync() { return PopModalAsync(true); }

        /// <summary>
        /// The animated argument is ignored here, unlike Forms on Android, which animates the pop
        /// when it is true.
        /// </summary>
        public Task<Page> PopModalAsync(bool animated)
        {
            return MainThread.Run(() =>
            {
                Page modal;
                lock (modals)
                {
                    if (modals.Count == 0)
                        return null;
                    modal = modals[modals.Count - 1];
                    modals.RemoveAt(modals.Count - 1);
                }
                modal.SendDisappearing();
                Top.SendAppearing();
                return modal;
            });
        }

        public void Close() { Top.SendDisappearing(); }

        /// <summary>
        /// These throw NotSupportedException, while Forms' Android platform throws
        /// InvalidOperationException for page navigation outside a NavigationPage.
        /// </summary>
        public void InsertPageBefore(Page page, Page before) { throw new NotSupportedException(); }
        public Task<Page> PopAsync() { throw new NotSupportedException(); }
        public Task<Page> PopAsync(bool animated) { throw new NotSupportedException(); }
        public Task PopToRootAsync() { throw new NotSupportedException(); }
        public Task PopToRootAsync(bool animated) { throw new NotSupportedException(); }
        public Task PushAsync(Page page) { throw new NotSupportedException(); }
        public Task PushAsync(Page page, bool animated) { throw new NotSupportedException(); }
        public void RemovePage(Page page) { throw new NotSupportedException(); }
    }

    /// <summary>What Forms' Android platform does for each view of a shown page: it gives the view its exported
    /// renderer, or else a stand-in native view, and attaches the view's effects to that native view through
    /// Element.EffectControlProvider; views added to the page later get theirs when they appear.</summary>
    public static class Platform
    {
        static readonly ConditionalWeakTable<Element, Android.Views.View> natives = new ConditionalWeakTable<Element, Android.Views.View>();

        /// <summary>The native view the user sees and touches: the renderer's control, or the stand-in view.</summary>
        public static Android.Views.View NativeOf(Element view) { return natives.TryGetValue(view, out var native) ? native : null; }

        internal static void Show(Page page)
        {
            if (natives.TryGetValue(page, out _))
                return;
            natives.Add(page, null);
            page.DescendantAdded += (sender, e) => Attach(e.Element);
            foreach (var element in page.Descendants())
                Attach(element);
        }

        static void Attach(Element element)
        {
            if (!(element is View view) || natives.TryGetValue(view, out _))
                return;
            var context = Forms.Context;
            var handler = Registrar.Registered.GetHandlerType(view.GetType());
            Android.Views.ViewGroup container = null;
            Android.Views.View native;
            if (handler != null)
            {
                var renderer = (Xamarin.Forms.Platform.Android.IVisualElementRenderer)Activator.CreateInstance(handler, context);
                renderer.SetElement(view);
                container = (Android.Views.ViewGroup)renderer.View;
                native = container.GetChildAt(0);
            }
            else
                native = view is Button ? new Android.Widget.Button(context) : new Android.Views.View(context);
            natives.Add(view, native);
            view.EffectControlProvider = new EffectControlProvider(container, native);
        }

        class EffectControlProvider : IEffectControlProvider
        {
            readonly Android.Views.ViewGroup container;
            readonly Android.Views.View control;

            public EffectControlProvider(Android.Views.ViewGroup container, Android.Views.View control)
            {
                this.container = container;
                this.control = control;
            }

            public void RegisterEffect(Effect effect)
            {
                if (effect is PlatformEffect<Android.Views.ViewGroup, Android.Views.View> platformEffect)
                {
                    platformEffect.SetContainer(container);
                    platformEffect.SetControl(control);
                }
            }
        }
    }

    public class SystemResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// The dictionary is always empty in this stub, while Forms on Android fills it with the
        /// device's system styles.
        /// </summary>
        public IResourceDictionary GetSystemResources() { return new ResourceDictionary(); }
    }

    public class PlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        public bool IsInvokeRequired => !MainThread.IsCurrent;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// The theme is fixed to Light here, while on Android it follows the device's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) { MainThread.Post(action); }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => MainThread.Post(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }

        public void OpenUriAction(Uri uri) { Screen.Show("open " + uri); }

        public Assembly[] GetAssemblies() { return AppDomain.CurrentDomain.GetAssemblies(); }

        public string GetHash(string input) { return GetMD5Hash(input); }

        public string GetMD5Hash(string input) { return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant(); }

        /// <summary>
        /// Every named size is 14 in this stub, whereas Forms on Android gives each NamedSize its
        /// own font size.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) { return 14; }

        public Color GetNamedColor(string name) { return Color.Default; }

        /// <summary>
        /// Every view measures 0 by 0 in this stub, while Forms on Android measures the renderer's
        /// native view against the constraints.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) { return new SizeRequest(new Size(0, 0)); }

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) { return http.GetStreamAsync(uri, cancellationToken); }

        public Ticker CreateTicker() { throw new NotSupportedException("no animations on the text screen"); }

        /// <summary>
        /// This throws in this stub, while Forms on Android returns the application's isolated
        /// storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() { throw new NotSupportedException(); }

        public void QuitApplication() { Screen.Close(); }
    }
}
