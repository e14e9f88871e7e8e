using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using AndroidStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dallatia.Tests
{
    /// <summary>
    /// The phone the tests run the app on: a fresh personal folder (HOME) for each test, the app started through
    /// its MainLauncher activity on the Android stand-in, and the text screen's actions.
    /// </summary>
    public static class Phone
    {
        public static string Home { get; private set; }

        /// <summary>What the screen printed besides the pages: opened addresses, messages.</summary>
        public static StringWriter Printed { get; private set; }

        public static void NewHome()
        {
            Home = Directory.CreateTempSubdirectory("dallatia").FullName;
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Home);
        }

        /// <summary>A first start on a new phone, with no fixtures in range and no firmware server.</summary>
        public static void Start()
        {
            Stop();
            NewHome();
            Fixtures.Clear();
            Environment.SetEnvironmentVariable("DALLATIA_FIXTURES", null);
            Environment.SetEnvironmentVariable("DALLATIA_FIRMWARE_SERVER", "http://127.0.0.1:9");
            Android.OS.Build.VERSION.Sdk = "28";
            Launch();
        }

        /// <summary>The app started again in a new process: same personal folder and fixtures.</summary>
        public static void Restart()
        {
            Stop();
            Launch();
        }

        static void Launch()
        {
            typeof(App).GetField("database", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            App.MyLights = null;
            App.Instance = null;
            typeof(Light).GetField("SendData", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Printed = new StringWriter();
            Screen.Launch(typeof(Droid.MainActivity), TextWriter.Synchronized(Printed));
        }

        public static void Stop()
        {
            if (Screen.Pages != null)
                MainThread.Run(() => { Screen.Close(); return 0; }).Wait();
        }

        public static string Shown => MainThread.Run(Screen.Render).Result;

        public static void Do(params string[] actions)
        {
            foreach (var action in actions)
                Screen.Do(action);
        }

        /// <summary>Waits until the screen shows the text, then does the actions.</summary>
        public static void When(string text, params string[] actions)
        {
            WaitFor(text);
            Do(actions);
        }

        /// <summary>Waits until the condition holds; fails with what was awaited and the screen.</summary>
        public static void Until(Func<bool> condition, string what, double seconds = 5)
        {
            for (var watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(20))
                if (watch.Elapsed.TotalSeconds > seconds)
                    Assert.Fail("waited in vain: " + what + "\n" + Shown);
        }

        public static string WaitFor(string text, double seconds = 5)
        {
            string screen = null;
            Until(() => (screen = Shown).Contains(text), "the screen to show \"" + text + "\"", seconds);
            return screen;
        }

        public static void WaitGone(string text, double seconds = 5)
        {
            Until(() => !Shown.Contains(text), "the screen to drop \"" + text + "\"", seconds);
        }

        /// <summary>Agrees to the licence and finds the fixtures in range with Refresh.</summary>
        public static void OpenList(params SimulatedFixture[] fixtures)
        {
            foreach (var fixture in fixtures)
                Fixtures.Add(fixture);
            Do("tap checkButton", "tap Agree");
            When("=== ListPage", "tap Refresh");
            foreach (var fixture in fixtures)
                WaitFor("[" + fixture.Name.Replace("albt", "").Trim() + "]");
            When(">> progress \"Searching\"", "cancel");
        }

        /// <summary>Sets up a new fixture from the list with its password, skipping the new password and
        /// name, and waits for its detail page.</summary>
        public static void SetUp(string name, string password)
        {
            Do("tap " + name);
            When("prompt \"Input Password\"", "ok " + password);
            When("Is your fixture found?", "ok");
            When("prompt \"Change Password\"", "cancel");
            When("prompt \"Change Name\"", "cancel");
            WaitFor("=== DetailPage: " + name);
        }
    }
}
