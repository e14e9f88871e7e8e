/*
 * Drives the app through the text screen against simulated fixtures and checks two things: what
 * the screen shows and what each fixture ends up holding, such as its mode, sensitivity, lux,
 * duration, name, password and connection. Start and Stop bracket each test. The tests act with
 * screen actions like tap, pick and ok, wait for screen text, then read the fixture's fields or
 * the device keys the app has saved. Each test's fixtures get address suffixes of their own. The
 * helpers here add timed waits, direct touches on native controls and decoding of the status
 * frames the Bluetooth service reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using AndroidStub;
using Xamarin.Forms;
using Xunit;
using static Dallatia.Tests.Phone;

namespace Dallatia.Tests
{
    /// <summary>The fixture jobs through the app's pages and BluetoothLEManager on the simulated fixtures, then
    /// the rules they rest on.</summary>
    public class FixtureTests : IDisposable
    {
        /// <summary>
        /// Ending a wait text with NL makes it match only a line that stops right after the text.
        /// So "[Gate]" + NL is not met by the line "[Gate] offline".
        /// </summary>
        static readonly string NL = Environment.NewLine;

        public FixtureTests() { Start(); }

        public void Dispose() { Stop(); }

        /// <summary>
        /// Builds a fixture at address 00:00:00:00:04: plus n. For example, Fixture("01", "Porch
        /// albt") is 00:00:00:00:04:01 with password 0000.
        /// </summary>
        static SimulatedFixture Fixture(string n, string name, string password = "0000") =>
            new SimulatedFixture("00:00:00:00:04:" + n, name, password);

        /// <summary>
        /// The tests compare this with fixture addresses, so they expect each saved item's
        /// DeviceKey to be the fixture's address.
        /// </summary>
        static string[] Saved() => new LightDatabase().GetNormalItems().Select(i => i.DeviceKey).ToArray();

        /// <summary>Waits for the list to show the fixture without "offline".</summary>
        static void Online(string name) => WaitFor("[" + name + "]" + NL);

        /// <summary>Waits for the text the app shows only when its own timer of that many seconds runs out.</summary>
        static string After(double seconds, string text)
        {
            // For example, After(5, text) waits up to 10 s for the text. It fails if the text is
            // shown within 4 s, so the app's own 5 s timer must have run out first.
            var watch = Stopwatch.StartNew();
            var screen = WaitFor(text, seconds + 5);
            Assert.True(watch.Elapsed.TotalSeconds > seconds - 1, text + " came before " + seconds + " s");
            return screen;
        }

        /// <summary>The native view the platform gave a view of the page on top: its renderer's control.</summary>
        static T Native<T>(string name) where T : Android.Views.View =>
            MainThread.Run(() => (T)Platform.NativeOf(((Page)Screen.Pages.Top).FindByName<View>(name))).Result;

        /// <summary>
        /// The index counts the RadioGroup's children from 0, as the screen's pick action does. The
        /// child must be a CompoundButton, or the cast throws.
        /// </summary>
        static bool Checked(string segments, int index) =>
            ((Android.Widget.CompoundButton)Native<Android.Widget.RadioGroup>(segments).GetChildAt(index)).Checked;

        /// <summary>A finger on the slider's native bar, as the screen's slide does it: down and moved to the
        /// position, or lifted.</summary>
        static void Finger(string slider, bool down, float position = 0)
        {
            // Down and moved run in one turn of the main thread here, unlike the screen's slide,
            // which posts each step. The (int) cast truncates position × Max, where the slide
            // rounds it.
            var bar = Native<Android.Widget.SeekBar>(slider);
            MainThread.Run(() =>
            {
                if (down)
                {
                    bar.TouchDown();
                    bar.TouchMove((int)(position * bar.Max));
                }
                else
                    bar.TouchUp();
                return 0;
            }).Wait();
        }

        /// <summary>
        /// The label is the text the page shows only while the finger is down. The test reads the
        /// fixture's value before, holds the finger, checks the value is unchanged, lifts, and
        /// waits for the fixture to hold the expected byte.
        /// </summary>
        static void Slide(string slider, float position, string label, Func<byte> held, byte expected)
        {
            Thread.Sleep(100); // the fixture's last answer reaches the page before the finger comes down
            var before = held();
            Finger(slider, true, position);
            WaitFor(label);
            Thread.Sleep(300); // proves nothing is sent while the finger is down
            Assert.Equal(before, held());
            Finger(slider, false);
            // The label leaving the screen shows the page saw the finger lift.
            WaitGone(label);
            Until(() => held() == expected, slider + " sent " + expected);
        }

        static byte StatusOf(byte[] frame)
        {
            // Decrypts the frame as AES-ECB with no padding and returns its byte 4 as the status.
            // With PaddingMode.None, a frame that is not a whole number of 16-byte blocks throws.
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = new byte[16];
            return aes.DecryptEcb(frame, System.Security.Cryptography.PaddingMode.None)[4];
        }

        [Fact]
        public void RefreshAddsAlbtFixturesAndTheScanCycleMarksThemOfflineAndOnline()
        {
            var porch = Fixture("01", "Porch albt");
            Fixtures.Add(Fixture("02", "Kettle"));
            Fixtures.Add(porch);
            Do("tap checkButton", "tap Agree");
            When("=== ListPage", "tap Refresh");
            WaitFor(">> progress \"Searching\" [Cancel]");
            // The Kettle fixture lacks " albt" in its name, so it must never be listed.
            WaitFor("[Porch]");
            Do("cancel");
            WaitGone("Searching");
            Assert.DoesNotContain("Kettle", Shown);
            Assert.Equal(new[] { porch.Address }, Saved());

            // With Porch out of range, the automatic scan cycle has to mark it offline without the
            // Searching dialog, and mark it online again once it is back.
            Fixtures.Remove(porch.Address);
            Do("tap Refresh");
            Fixtures.Add(Fixture("03", "Gate albt")); // seen only by the automatic scans, so never added
            var screen = WaitFor("[Porch] offline", 15);
            Assert.DoesNotContain("Searching", screen);
            Fixtures.Add(porch);
            WaitGone("offline", 15);
            Assert.DoesNotContain("Gate", Shown);
            Assert.Equal(new[] { porch.Address }, Saved());
        }

        [Fact]
        public void NewFixtureFlashesThenTakesANewPasswordAndName()
        {
            var barn = Fixture("11", "Barn albt");
            var shed = Fixture("12", "Shed albt", "1234");
            Stop(); // Android makes the activity, and so the App, again in the same process
            Screen.Launch(typeof(Droid.MainActivity));
            OpenList(barn, shed);
            Do("tap Barn");
            // "12a" is refused with an Invalid Password alert, and the prompt comes back.
            When("prompt \"Input Password\"", "ok 12a");
            When(">> alert \"Invalid Password\"", "ok");
            When("prompt \"Input Password\"", "ok"); // empty means 0000
            When("Is your fixture found?", "cancel");
            // Cancelling "Is your fixture found?" leaves one flash, then the fixture's status
            // makes the app disconnect.
            Assert.Equal(1, barn.Flashes);
            Until(() => !barn.Connected, "disconnect on the fixture's will-disconnect status");

            Do("tap Shed");
            When("prompt \"Input Password\"", "ok 1234");
            When("Is your fixture found?", "ok");
            Assert.True(shed.Flashes > 0);
            When("Input a new password", "ok 5678");
            When("Input the password again", "ok 8765");
            When(">> alert \"Password Mismatch\"", "ok");
            When("Input a new password", "ok 5678");
            When("Input the password again", "ok 5678");
            // An empty name is refused with the Name Your Fixture alert, as is the 18-byte name
            // below. The 16-byte name is taken.
            When("prompt \"Change Name\"", "ok");
            When(">> alert \"Name Your Fixture\"", "ok");
            When("prompt \"Change Name\"", "ok ÄÖÜäöüÄÖÜ"); // 9 letters, 18 UTF-8 bytes
            When(">> alert \"Name Your Fixture\"", "ok");
            When("prompt \"Change Name\"", "ok Stable Yard Lamp"); // 16 bytes
            WaitFor("=== DetailPage: Stable Yard Lamp ===");
            Assert.Equal("5678", shed.Password);
            // The fixture's name gets " albt" appended to what was typed, the suffix Refresh looks
            // for.
            Assert.Equal("Stable Yard Lamp albt", shed.Name);
        }

        [Fact]
        public void WrongPasswordOfflineFixtureAndFailedConnectAreReported()
        {
            var gate = Fixture("21", "Gate albt", "1234");
            var mill = Fixture("22", "Mill albt");
            var pond = Fixture("23", "Pond albt");
            OpenList(gate, mill, pond);
            SetUp("Gate", "1234");
            Do("back");
            WaitFor("=== ListPage");
            gate.Password = "4321"; // behind the app's back
            Fixtures.Remove(mill.Address);
            Restart();

            Online("Gate");
            Do("tap Gate");
            // The Wrong Password prompt appears only after the app's 5 s timer, and answering it
            // with the fixture's new password opens the detail page.
            After(5, "prompt \"Wrong Password\"");
            Do("ok 4321");
            WaitFor("=== DetailPage: Gate");
            Do("back");
            Online("Pond");
            // Mill was removed before the restart, so it stays offline and tapping it only alerts.
            Assert.Contains("[Mill] offline", Shown);
            Do("tap Mill");
            When(">> alert \"Device Offline\"", "ok");

            Fixtures.Remove(pond.Address);
            Do("tap Pond");
            // Pond is gone but still listed, so the tap tries to connect and fails only after 10
            // s.
            After(10, ">> alert \"Connect Failed\": Connecting to this fixture failed.");
            Do("ok");
            WaitGone("(busy)");
        }

        [Fact]
        public void DeleteModeRemovesATappedFixture()
        {
            var hall = Fixture("31", "Hall albt");
            var loft = Fixture("32", "Loft albt");
            OpenList(hall, loft);
            Do("tap Delete");
            // In delete mode each listed fixture carries "(tap to delete)", and a tap removes it
            // from the saved list as well as the screen.
            WaitFor("[Hall] (tap to delete)");
            Do("tap Hall");
            WaitGone("[Hall]");
            Assert.Equal(new[] { loft.Address }, Saved());

            Do("tap Delete");
            WaitGone("(tap to delete)");
            Do("tap Loft"); // out of delete mode a tap connects again
            When("prompt \"Input Password\"", "cancel");
            Assert.Equal(new[] { loft.Address }, Saved());
        }

        [Fact]
        public void DetailControlsSendTheFramesTheFixtureHolds()
        {
            var yard = Fixture("41", "Yard albt", "1234");
            OpenList(yard);
            SetUp("Yard", "1234");
            Assert.Contains("[On] [Off] [Test] [Auto *]", Shown); // the fixture's own mode
            // Each action is paired with the mode byte the fixture must then hold and the row of
            // mode buttons shown. The overrides picks leave none of On, Off, Test and Auto
            // starred.
            foreach (var (action, mode, shown) in new (string, byte, string)[] { ("tap On", 0xA1, "[On *] [Off] [Test] [Auto]"),
                ("tap Off", 0xA2, "[On] [Off *] [Test] [Auto]"), ("tap Test", 0xA8, "[On] [Off] [Test *] [Auto]"),
                ("tap Auto", 0xA3, "[On] [Off] [Test] [Auto *]"), ("pick overrides 1", 0xA4, "[On] [Off] [Test] [Auto]"),
                ("pick overrides 2", 0xA5, "[On] [Off] [Test] [Auto]"), ("pick overrides 3", 0xA6, "[On] [Off] [Test] [Auto]") })
            {
                Do(action);
                Until(() => yard.Mode == mode, action);
                WaitFor(shown);
            }
            // The indexes are taken out of order, so every pick changes the sensitivity: index 0
            // gives 25, 2 gives 95 and 1 gives 55.
            foreach (var (index, value) in new (int, byte)[] { (0, 25), (2, 95), (1, 55) })
            {
                Do("pick sensitivities " + index);
                Until(() => yard.Sensitivity == value, "sensitivity " + value);
            }
            // At 0.5 the lux slider shows "  50" while held, and the fixture then holds 25. At 1
            // the duration slider shows "20min", and the fixture holds 200.
            Slide("luxSlider", 0.5f, "  50" + NL, () => yard.Lux, 25);
            Slide("durationSlider", 1, "20min", () => yard.Duration, 200);
        }

        [Fact]
        public void DetailSettingsRenameAndChangeThePassword()
        {
            var lamp = Fixture("51", "Lamp albt");
            OpenList(lamp);
            SetUp("Lamp", "0000");
            Do("tap Settings");
            var menu = WaitFor("=== MenuPage: Settings Menu");
            Assert.Contains("[Set Password]", menu);
            Assert.DoesNotContain("Reset Password", menu);
            Do("tap Rename Fixture");
            When("prompt \"Change Name\"", "ok Lantern");
            WaitFor("=== DetailPage: Lantern ===");
            Assert.Equal("Lantern albt", lamp.Name);

            lamp.Mode = 0xA6; // changed at the fixture: its next status shows them on the page and its native controls
            lamp.Sensitivity = 95;
            lamp.Lux = 40;
            Do("tap Settings", "tap Set Password");
            When("Input a new password", "ok 2468");
            When("Input the password again", "ok 2468");
            // The next status carries the values set at 979. Mode 0xA6 shows as *Night*,
            // sensitivity 95 as HIGH, and lux 40 as 0.80 on the slider and 80 on its SeekBar.
            var page = WaitFor("sensitivities: LOW | MID | *HIGH*");
            Assert.Contains("*Night*", page);
            Assert.Contains("luxSlider: 0.80", page);
            Assert.Equal(80, Native<Android.Widget.SeekBar>("luxSlider").Progress);
            Assert.True(Checked("overrides", 3) && Checked("sensitivities", 2));
            Assert.False(Checked("overrides", 0) || Checked("sensitivities", 1));
            Assert.Equal("2468", lamp.Password);
            WaitGone("(busy)");

            Do("tap Settings");
            menu = WaitFor("=== MenuPage: Settings Menu");
            // Once a password other than 0000 is set, the menu offers Reset and Remove instead of
            // Set.
            Assert.Contains("[Reset Password]", menu);
            Assert.Contains("[Remove Password]", menu);
            Assert.DoesNotContain("Set Password", menu);
            Do("tap Reset Password");
            When("Input a new password", "cancel");
            Do("tap Settings", "tap Remove Password");
            Until(() => lamp.Password == "0000", "password removed");
        }

        [Fact]
        public void DetailHelpShowsFunctionsAndProductPagesAndBackDisconnects()
        {
            var pier = Fixture("52", "Pier albt", "1234");
            OpenList(pier);
            SetUp("Pier", "1234");
            Do("tap Help");
            When("=== MenuPage: Help Menu", "tap Functions");
            Assert.Contains("On, Off, Test and Auto switch the fixture's mode", WaitFor("=== TextPage: Functions"));
            Do("tap Back");
            When("=== MenuPage: Help Menu", "tap MS180BT series information", "tap More products available", "tap Back");
            // The product pages are not opened in the app. Each one leaves an "open" line in
            // Printed.
            Assert.Contains("open http://www.floodlight-vendor.example/floodlighting/MS180BT.html" + NL, Printed.ToString());
            Assert.Contains("open http://www.floodlight-vendor.example/floodlighting" + NL, Printed.ToString());

            WaitFor("=== DetailPage: Pier");
            Do("back");
            WaitFor("=== ListPage");
            Until(() => !pier.Connected, "disconnect on back");
        }

        [Fact]
        public void FixturesKeepNamesPasswordsAndNewFlagAfterRestart()
        {
            var well = Fixture("61", "Well albt", "1234");
            var dock = Fixture("62", "Dock albt");
            OpenList(well, dock);
            Do("tap Dock");
            When("prompt \"Input Password\"", "ok 0000");
            When("Is your fixture found?", "cancel");
            Until(() => !dock.Connected, "Dock disconnected");
            Do("tap Well");
            When("prompt \"Input Password\"", "ok 1234");
            When("Is your fixture found?", "ok");
            When("prompt \"Change Password\"", "cancel");
            When("prompt \"Change Name\"", "ok Wishing Well");
            WaitFor("=== DetailPage: Wishing Well");
            Do("back");
            WaitFor("=== ListPage");
            // Well is out of range when the app restarts, so its list entry can come only from
            // what the app saved.
            Fixtures.Remove(well.Address);

            Restart();
            WaitFor("[Wishing Well] offline"); // out of range: the name comes from lights.dat
            Fixtures.Add(well);
            Do("tap Refresh");
            WaitGone("offline");
            Do("cancel");
            Do("tap Dock"); // password kept, still new: no prompt, but found again
            When("Is your fixture found?", "cancel");
            Until(() => !dock.Connected, "Dock disconnected");
            Do("tap Wishing Well"); // set up before: straight to its page
            WaitFor("=== DetailPage: Wishing Well");
        }

        [Fact]
        public void OlderAndroidKeepsOnlyFixturesAdvertisingTheFff0Service()
        {
            // Setting the SDK to 18 makes the app keep only fixtures advertising the FFF0 service.
            // Pulse advertises 0x180D instead, so it must not be listed or saved, even with "albt"
            // in its name.
            Android.OS.Build.VERSION.Sdk = "18";
            Fixtures.Add(Fixture("71", "Pulse albt")).ServiceUuid16 = 0x180D;
            var flood = Fixture("72", "Flood albt");
            OpenList(flood);
            Assert.DoesNotContain("Pulse", Shown);
            Assert.Equal(new[] { flood.Address }, Saved());
        }

        [Fact]
        public void CommandsInARowAllReachTheFixtureInOrder()
        {
            var post = Fixture("81", "Post albt", "1234");
            OpenList(post);
            SetUp("Post", "1234");
            var ble = DependencyService.Get<IBluetoothLE>();
            var statuses = new List<byte>();
            var held = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // Counts only status answers from Post, which are events with no DataKey. It drops
            // answers until the first 0xA1, the answer to tap On.
            EventHandler<BluetoothLEDeviceDataEventArgs> watch = (sender, e) =>
            {
                if (e.DeviceKey != post.Address || e.DataKey != null)
                    return;
                var status = StatusOf(e.Data);
                lock (statuses)
                {
                    if (statuses.Count == 0 && status != 0xA1)
                        return; // an answer to the setup's last check
                    statuses.Add(status);
                }
                // Holding the first status answer keeps the next write in flight.
                if (!held.IsSet)
                {
                    held.Set();
                    release.Wait(5000);
                }
            };
            ble.DeviceDataReceived += watch;
            try
            {
                Do("tap On");
                Assert.True(held.Wait(5000));
                // These three taps are made while the first answer is still held, so they must
                // queue behind the write in flight.
                Do("tap Off", "tap Test", "tap Auto");
                release.Set();
                Until(() => { lock (statuses) return statuses.Count == 4; }, "four status answers");
                // All four answers must arrive in tap order, and the fixture must end in Auto's
                // mode.
                Assert.Equal(new byte[] { 0xA1, 0xA2, 0xA8, 0xA3 }, statuses);
                Assert.Equal(0xA3, post.Mode);
            }
            finally
            {
                // Releasing again here keeps a failed test from leaving the event handler blocked
                // for up to 5 s.
                release.Set();
                ble.DeviceDataReceived -= watch;
            }
        }

        [Fact]
        public void RenameAndPasswordChangeTimeOutWhenTheFixtureDoesNotAnswer()
        {
            var mast = Fixture("91", "Mast albt");
            OpenList(mast);
            SetUp("Mast", "0000");
            // A muted fixture takes the frames but never answers. The password change then times
            // out after 3 s and the rename after 10 s, each clearing the busy mark.
            mast.Mute = true;
            Do("tap Settings", "tap Set Password");
            When("Input a new password", "ok 1357");
            When("Input the password again", "ok 1357");
            WaitFor("(busy)");
            Assert.DoesNotContain("(busy)", After(3, ">> alert \"Timeout\""));
            Do("ok");

            Do("tap Settings", "tap Rename Fixture");
            When("prompt \"Change Name\"", "ok Beacon");
            WaitFor("(busy)");
            Assert.DoesNotContain("(busy)", After(10, ">> alert \"Timeout\""));
        }
    }
}
