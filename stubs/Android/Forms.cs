// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init, FormsApplicationActivity, PlatformEffect and
// FileImageSourceHandler. Pages are shown on the text screen (Screen.cs) instead of Android's views, and every
// main-thread call runs on the screen's one main thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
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
            Registrar.RegisterAll(new Type[0]);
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
}

namespace Xamarin.Forms.Platform.Android
{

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
            page.SendAppearing();
        }

        public Task PushModalAsync(Page modal) { return PushModalAsync(modal, true); }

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

        public void InsertPageBefore(Page page, Page before) { throw new NotSupportedException(); }
        public Task<Page> PopAsync() { throw new NotSupportedException(); }
        public Task<Page> PopAsync(bool animated) { throw new NotSupportedException(); }
        public Task PopToRootAsync() { throw new NotSupportedException(); }
        public Task PopToRootAsync(bool animated) { throw new NotSupportedException(); }
        public Task PushAsync(Page page) { throw new NotSupportedException(); }
        public Task PushAsync(Page page, bool animated) { throw new NotSupportedException(); }
        public void RemovePage(Page page) { throw new NotSupportedException(); }
    }

    public class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() { return new ResourceDictionary(); }
    }

    public class PlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        public bool IsInvokeRequired => !MainThread.IsCurrent;
        public string RuntimePlatform => Device.Android;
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

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) { return 14; }

        public Color GetNamedColor(string name) { return Color.Default; }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) { return new SizeRequest(new Size(0, 0)); }

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) { return http.GetStreamAsync(uri, cancellationToken); }

        public Ticker CreateTicker() { throw new NotSupportedException("no animations on the text screen"); }

        public IIsolatedStorageFile GetUserStoreForApplication() { throw new NotSupportedException(); }

        public void QuitApplication() { Screen.Close(); }
    }
}
