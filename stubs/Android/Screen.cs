// Stand-in for the phone's screen and Android's main thread: a text screen. After each change it prints the
// page on top and the open dialogs; it reads the user's actions, one a line: tap NAME, slide NAME VALUE,
// pick NAME INDEX, back, ok [TEXT], cancel, wait SECONDS, quit.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace AndroidStub
{
    /// <summary>Android's main thread: one thread that runs every posted call in order, with a
    /// SynchronizationContext so that awaits in the app come back to it.</summary>
    public static class MainThread
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread thread;
        static Timer refresher;

        public static bool IsCurrent => Thread.CurrentThread == thread;

        public static void Start()
        {
            if (thread != null)
                return;
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
            // Android redraws by itself. Here the screen is rendered every 200 ms and after each
            // posted call, and Refresh prints it only when the text differs from the last print.
            refresher = new Timer(_ => Post(Screen.Refresh), null, 200, 200);
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new Context());
            foreach (var action in queue.GetConsumingEnumerable())
            {
                // A posted call that throws is shown on the screen and written to the log, and the
                // loop goes on with the next call. On Android, an uncaught exception on the main
                // thread ends the app instead.
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Screen.Show("exception: " + e.GetBaseException().Message);
                    Console.WriteLine(e);
                }
                Screen.Refresh();
            }
        }

        public static void Post(Action action) { queue.Add(action); }

        /// <summary>Runs the call on the main thread, at once when already there.</summary>
        public static Task<T> Run<T>(Func<T> call)
        {
            if (IsCurrent)
                return Task.FromResult(call());
            var done = new TaskCompletionSource<T>();
            Post(() =>
            {
                try { done.SetResult(call()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task;
        }

        class Context : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { MainThread.Post(() => d(state)); }
            public override void Send(SendOrPostCallback d, object state) { Run(() => { d(state); return 0; }).Wait(); }
            public override SynchronizationContext CreateCopy() { return this; }
        }
    }

    public class Dialog
    {
        readonly Action<bool, string> answer;

        public Dialog(string kind, string title, string message, string accept, string cancel, Action<bool, string> answer)
        {
            Kind = kind; Title = title; Message = message; Accept = accept; Cancel = cancel;
            this.answer = answer;
        }

        public string Kind { get; }
        public string Title { get; set; }
        public string Message { get; }
        public string Accept { get; }
        public string Cancel { get; }

        public void Answer(bool ok, string text)
        {
            Screen.Dismiss(this);
            answer(ok, text);
        }

        public override string ToString()
        {
            return string.Format(">> {0} \"{1}\"{2}{3}{4}", Kind, Title, Message == null ? "" : ": " + Message,
                Accept == null ? "" : " [" + Accept + "]", Cancel == null ? "" : " [" + Cancel + "]");
        }
    }

    public static class Screen
    {
        static readonly List<Dialog> dialogs = new List<Dialog>();
        static TextWriter output = Console.Out;
        static string shown;

        public static PageStack Pages { get; set; }
        public static bool Closed { get; private set; }

        /// <summary>Starts the main thread and creates the activity there, as Android does for a launcher
        /// activity. The app's own log goes to logcat.txt in HOME; the screen keeps standard output.</summary>
        public static void Launch(Type activityType, TextWriter screenOutput = null)
        {
            output = screenOutput ?? output;
            // The app's personal folder, where it keeps its files, is HOME.
            var home = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", home);
            // On Android, Console output goes to logcat. Here it is appended to a file in HOME,
            // while the screen keeps the writer it held before this call.
            Console.SetOut(new StreamWriter(Path.Combine(home, "logcat.txt"), true) { AutoFlush = true });
            lock (dialogs) dialogs.Clear();
            Pages = null;
            shown = null;
            Closed = false;
            MainThread.Start();
            MainThread.Run(() =>
            {
                ((Android.App.Activity)Activator.CreateInstance(activityType)).Create();
                return 0;
            }).Wait();
        }

        /// <summary>Reads actions until quit, the end of input or the app closing.</summary>
        public static void Run(TextReader input)
        {
            string line;
            while (!Closed && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "quit")
                    break;
                if (line.StartsWith("wait "))
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(line.Substring(5), CultureInfo.InvariantCulture)));
                else if (line.Length > 0)
                    Do(line);
            }
            MainThread.Run(() => { Close(); return 0; }).Wait();
        }

        public static void Show(string line)
        {
            lock (output) output.WriteLine(line);
        }

        public static void Close()
        {
            if (Closed)
                return;
            Closed = true;
            Pages?.Close();
            Show("app closed");
        }

        public static void Open(Dialog dialog) { lock (dialogs) dialogs.Add(dialog); }

        public static void Dismiss(Dialog dialog) { lock (dialogs) dialogs.Remove(dialog); }

        public static bool IsOpen(Dialog dialog) { lock (dialogs) return dialogs.Contains(dialog); }

        /// <summary>Prints the screen when it differs from what was printed last.</summary>
        public static void Refresh()
        {
            if (Closed)
                return;
            var text = Render();
            if (text != shown)
            {
                shown = text;
                Show(text);
            }
        }

        /// <summary>Runs one action on the main thread and waits for it.</summary>
        public static void Do(string action)
        {
            MainThread.Run(() => { Perform(action); return 0; }).Wait();
        }

        static void Perform(string action)
        {
            var words = action.Split(' ', 2);
            var arg = words.Length > 1 ? words[1].Trim() : null;
            Dialog top;
            lock (dialogs) top = dialogs.LastOrDefault();
            // A dialog is modal, as on Android: the page under it takes no action until it is answered.
            if (top != null && words[0] != "ok" && words[0] != "cancel")
                words[0] = "dialog";
            switch (words[0])
            {
                case "tap":
                    Tap(arg);
                    break;
                case "slide":
                case "pick":
                    // Through the view's native control, as a finger would.
                    var split = arg.LastIndexOf(' ');
                    var native = Find(arg.Substring(0, split)).Select(Platform.NativeOf).FirstOrDefault();
                    var value = arg.Substring(split + 1);
                    if (words[0] == "slide" && native is Android.Widget.SeekBar bar)
                    {
                        // Down, moved, up: each on its own turn of the main thread, so the screen shows the slide.
                        bar.TouchDown();
                        MainThread.Post(() => bar.TouchMove((int)Math.Round(float.Parse(value, CultureInfo.InvariantCulture) * bar.Max)));
                        MainThread.Post(bar.TouchUp);
                    }
                    else if (words[0] == "pick" && (native as Android.Widget.RadioGroup)?.GetChildAt(int.Parse(value)) is Android.Views.View segment)
                        segment.PerformClick();
                    else
                        Show("nothing to " + words[0] + " named " + arg.Substring(0, split));
                    break;
                case "back":
                    ((Android.App.Activity)Forms.Context).OnBackPressed();
                    break;
                case "ok":
                    if (top == null || top.Kind == "progress")
                        Show("no dialog to answer with ok");
                    else
                        top.Answer(true, arg);
                    break;
                case "cancel":
                    if (top == null)
                        Show("no dialog to cancel");
                    else
                        top.Answer(false, null);
                    break;
                case "dialog":
                    Show("answer the dialog first: " + top);
                    break;
                default:
                    Show("unknown action: " + action);
                    break;
            }
        }

        static void Tap(string name)
        {
            foreach (var view in Find(name))
            {
                if (view is Button button)
                {
                    if (button.IsEnabled)
                        button.SendClicked();
                    return;
                }
                var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (tap != null)
                {
                    tap.SendTapped(view);
                    return;
                }
            }
            Show("nothing to tap named " + name);
        }

        /// <summary>The visible views of the page on top whose x:Name or text is the name.</summary>
        static IEnumerable<View> Find(string name)
        {
            return Visible((Pages?.Top as ContentPage)?.Content).Where(v => v.StyleId == name
                || (v as Button)?.Text == name || (v as Label)?.Text == name);
        }

        static IEnumerable<View> Visible(View view)
        {
            if (view == null || !view.IsVisible)
                yield break;
            yield return view;
            if (view is Layout layout)
                foreach (var child in layout.Children.OfType<View>().ToList())
                    foreach (var v in Visible(child))
                        yield return v;
        }

        public static string Render()
        {
            var page = Pages?.Top;
            if (page == null)
                return "";
            var text = new StringBuilder();
            text.AppendLine(string.Format("=== {0}: {1} ===", page.GetType().Name, page.Title));
            Render((page as ContentPage)?.Content, text);
            lock (dialogs)
                foreach (var dialog in dialogs)
                    text.AppendLine(dialog.ToString());
            return text.ToString();
        }

        static void Render(View view, StringBuilder text)
        {
            if (view == null || !view.IsVisible)
                return;
            if (view is StackLayout stack && stack.Orientation == StackOrientation.Horizontal || !(view is Layout))
            {
                var line = Inline(view);
                if (line.Length > 0)
                    text.Append("  ").AppendLine(line);
                return;
            }
            foreach (var child in ((Layout)view).Children.OfType<View>().ToList())
                Render(child, text);
        }

        static string Inline(View view)
        {
            if (view == null || !view.IsVisible)
                return "";
            if (view is Layout layout)
                return string.Join(" ", layout.Children.OfType<View>().ToList().Select(Inline).Where(s => s.Length > 0));
            switch (view)
            {
                case Label label:
                    return label.Text ?? "";
                case Button button:
                    var image = (button.ImageSource as FileImageSource)?.File;
                    return "[" + button.Text + (image == null ? "" : " " + image) + (Platform.NativeOf(button)?.Selected == true ? " *" : "")
                        + (button.IsEnabled ? "" : " (disabled)") + "]";
                case ActivityIndicator busy:
                    return busy.IsRunning ? "(busy)" : "";
                case ProgressBar progress:
                    return string.Format(CultureInfo.InvariantCulture, "progress {0:0}%", progress.Progress * 100);
                case WebView web:
                    var html = (web.Source as HtmlWebViewSource)?.Html ?? "";
                    return Regex.Replace(Regex.Replace(html, "<[^>]*>", " "), @"\s+", " ").Trim();
            }
            var type = view.GetType();
            if (type.Name == "MySlider")
                return string.Format(CultureInfo.InvariantCulture, "{0}: {1:0.00}", view.StyleId, type.GetProperty("Position").GetValue(view));
            if (type.Name == "MySegments")
            {
                var selected = (int)type.GetProperty("SelectedIndex").GetValue(view);
                var segments = ((IEnumerable)type.GetProperty("Segments").GetValue(view)).Cast<object>()
                    .Select((s, i) => i == selected ? "*" + s + "*" : s.ToString());
                return view.StyleId + ": " + string.Join(" | ", segments);
            }
            return view.GestureRecognizers.Count > 0 ? "<" + view.StyleId + ">" : "";
        }
    }
}
