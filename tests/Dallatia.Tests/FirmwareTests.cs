using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AndroidStub;
using Xunit;
using static Dallatia.Tests.Phone;

namespace Dallatia.Tests
{
    /// <summary>The firmware check and update, against a firmware server each test starts on 127.0.0.1 that serves
    /// the stand-in's files from stubs/firmware.</summary>
    public class FirmwareTests : IDisposable
    {
        const string Prompt = ">> alert \"Dallatia would like to update your firmware\"";
        const string Latest = "/v1/firmware_builds/latest", ImageB = "/images/image_b_v2.bin";
        static readonly string Files = FindFiles();
        static int tests;

        /// <summary>A fixture address of this test's own: the app's Bluetooth manager outlives a test.</summary>
        readonly string address = "00:00:00:00:05:" + (++tests).ToString("x2");

        /// <summary>What a path returns instead of the stand-in's file; null answers 404.</summary>
        readonly Dictionary<string, byte[]> overrides = new Dictionary<string, byte[]>();
        /// <summary>Image requests wait while this is reset.</summary>
        readonly ManualResetEventSlim images = new ManualResetEventSlim(true);
        HttpListener server;
        string serverAddress;
        int served;

        public FirmwareTests() { Start(); }

        public void Dispose()
        {
            Stop();
            images.Set();
            server?.Close();
        }

        [Fact]
        public void ListKeepsTheLatestBuildOnlyWhenNewer()
        {
            OpenList();
            Assert.Null(AppSettings.Load().CurrentFirmwareVersion);

            Serve();
            Restart();
            Kept(2);

            var json = File.ReadAllText(Files + Latest);
            Answer(Latest, json.Replace("\"id\": 2", "\"id\": 1"));
            var before = served;
            Restart();
            Until(() => served > before, "the list page never asked for the latest build");
            Thread.Sleep(300);
            Assert.Equal(2, AppSettings.Load().CurrentFirmwareVersion.id);

            Answer(Latest, json.Replace("\"id\": 2", "\"id\": 3"));
            Restart();
            Kept(3);
        }

        [Fact]
        public void DetailPromptsOnceADayAndSettingsOfferTheUpdate()
        {
            var asked = DateTime.Now;
            Detail();
            Do("cancel");
            Until(() => AppSettings.Load().LastUpdatePromptTime >= asked, "Later never recorded the time");

            Do("back");
            Reselect();
            Thread.Sleep(2500); // the fixture's image is read again, but the prompt waits a day
            Assert.DoesNotContain(">> alert", Shown);
            Do("tap Settings");
            WaitFor("[Update Firmware]");
        }

        [Fact]
        public void UpdateSendsTheMissingImageAndTheFixtureTakesIt()
        {
            var fixture = Detail();
            images.Reset();
            Do("ok");
            When(">> progress \"Downloading\"", "cancel");
            When(">> alert \"Update\": Firmware image is not downloaded!", "ok");
            WaitFor("=== DetailPage: Porch");
            Assert.False(File.Exists(Path.Combine(Home, "ImageB2.bin")));

            images.Set();
            Do("tap Settings");
            When("[Update Firmware]", "tap Update Firmware");
            var done = WaitFor(">> alert \"Update\": Update completed!");
            Assert.Contains("Current version: 1", done);
            Assert.Contains("New version: 2", done);
            Assert.Contains("Image type: B Blocks: 16", done);
            Assert.True(File.Exists(Path.Combine(Home, "ImageA2.bin")) && File.Exists(Path.Combine(Home, "ImageB2.bin")));
            Assert.Equal(File.ReadAllBytes(Files + ImageB).Skip(4).Take(8), fixture.ImageHeader);

            Do("ok");
            Reselect();
            Thread.Sleep(2500); // the fixture's new image is read: no prompt
            Assert.DoesNotContain(">> alert", Shown);
            Do("tap Settings");
            Assert.DoesNotContain("[Update Firmware]", WaitFor("[Rename Fixture]"));
        }

        [Fact]
        public void UpdateRefusesAMissingOrMalformedImageAndWarnsOnASameOne()
        {
            Detail();
            var cases = new (byte[] image, string alert)[]
            {
                (null, "\"Update\": Firmware image is not downloaded!"),
                (Image(16, 0x05, 64), "\"Update\": Wrong firmware image(word size)!"),
                (new byte[5], "\"Update\": Wrong firmware image(word size)!"), // too short for a header
                (Image(4, 0x05, 65), "\"Update\": Wrong firmware image(block size)!"),
                (Image(0, 0x03, 64), "\"Warning\": Downloaded firmware image is same as current image"),
            };
            var first = true;
            foreach (var (image, alert) in cases)
            {
                lock (overrides) overrides[ImageB] = image;
                foreach (var file in Directory.GetFiles(Home, "Image*.bin"))
                    File.Delete(file);
                if (first)
                    Do("ok");
                else
                {
                    Do("tap Settings");
                    When("[Update Firmware]", "tap Update Firmware");
                }
                first = false;
                When(">> alert " + alert, "cancel");
                WaitFor("=== DetailPage: Porch");
            }
        }

        [Fact]
        public void UpdateAlertsWhenTheFixtureLosesSyncOrDisconnects()
        {
            var fixture = Detail();
            fixture.LoseBlock = 5;
            Do("ok");
            WaitFor(">> alert \"Update\": Update failed, lost in sync!");
            Thread.Sleep(300); // the answers to the blocks still in flight arrive before a person's next tap
            Do("ok", "tap Back");
            WaitFor("=== DetailPage: Porch");

            fixture.Mute = true;
            Do("tap Settings");
            When("[Update Firmware]", "tap Update Firmware");
            Assert.Contains("progress 0%", WaitFor("0% sent 0 confirmed 0"));
            fixture.Disconnect();
            When(">> alert \"Disconnected\": The fixture is disconnected, cannot complete updating.", "ok");
            WaitFor("=== ListPage");
        }

        /// <summary>Starts the server on a free port and points the app at it, then sets up a fixture on image A,
        /// version 1, and waits for its detail page to offer the update.</summary>
        SimulatedFixture Detail()
        {
            Serve();
            var fixture = new SimulatedFixture(address, "Porch albt", "1234");
            OpenList(fixture);
            Kept(2);
            SetUp("Porch", "1234");
            WaitFor(Prompt);
            return fixture;
        }

        /// <summary>Selects the fixture again once the list's scan, which starts when the list appears, has seen it, as
        /// a person would: the list takes a fixture it sees advertising while connected as falsely connected and drops it.</summary>
        void Reselect()
        {
            WaitFor("=== ListPage");
            var ble = Xamarin.Forms.DependencyService.Get<IBluetoothLE>();
            Until(() => ble.IsDeviceFound(address), "the list never saw the fixture again");
            Do("tap Porch");
            WaitFor("=== DetailPage: Porch");
        }

        void Serve()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            serverAddress = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new HttpListener();
            server.Prefixes.Add(serverAddress + "/");
            server.Start();
            Environment.SetEnvironmentVariable("DALLATIA_FIRMWARE_SERVER", serverAddress);
            Task.Run(async () =>
            {
                while (true) // ends when Close makes GetContextAsync throw
                {
                    var context = await server.GetContextAsync();
                    _ = Task.Run(() => Reply(context));
                }
            });
        }

        void Reply(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            byte[] body;
            lock (overrides)
                if (!overrides.TryGetValue(path, out body) && File.Exists(Files + path))
                    body = File.ReadAllBytes(Files + path);
            if (path.EndsWith(".bin"))
                images.Wait();
            else if (body != null)
                body = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(body).Replace("http://127.0.0.1:8000", serverAddress));
            try
            {
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null)
                    context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
            catch (Exception) { } // the app stopped waiting
            Interlocked.Increment(ref served);
        }

        void Answer(string path, string text) { lock (overrides) overrides[path] = Encoding.UTF8.GetBytes(text); }

        /// <summary>The stand-in's image B with extra bytes and another version/type word and length in words.</summary>
        static byte[] Image(int extraBytes, int target, int words)
        {
            var image = File.ReadAllBytes(Files + ImageB).Concat(new byte[extraBytes]).ToArray();
            BitConverter.GetBytes((ushort)target).CopyTo(image, 4);
            BitConverter.GetBytes((ushort)words).CopyTo(image, 6);
            return image;
        }

        static void Kept(int id) =>
            Until(() => AppSettings.Load()?.CurrentFirmwareVersion?.id == id, "settings.dat never kept build " + id);

        static string FindFiles()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", "firmware");
        }
    }
}
