/*
 * Drives the app through the text screen from a first start, covering the licence consent and its
 * links, then the help menu and reset. The constructor gives each test a new home folder and a
 * fresh launch, and Dispose closes the app. This matters because Phone keeps its state in static
 * members that all tests share.
 */
using System.IO;
using System.Linq;
using Xunit;
using static Dallatia.Tests.Phone;

namespace Dallatia.Tests
{
    public class StartTests : System.IDisposable
    {
        public StartTests() { Start(); }

        public void Dispose() { Stop(); }

        [Fact]
        public void FirstStartAsksForConsentAndKeepsIt()
        {
            var licence = WaitFor("=== LegalPage");
            Assert.Contains("End User License Agreement This app is licensed", licence);

            // Agreeing without ticking the box only raises an alert and saves nothing.
            Do("tap Agree");
            When(">> alert \"Agreement Check\"", "ok");
            WaitGone(">> alert");
            Assert.False(AppSettings.Load().LicenseAgreed);

            // Cancel hides the agreement panel. Tapping the background brings it back, and Back
            // hides it again.
            Do("tap Cancel");
            WaitGone("[Agree]");
            Do("tap BackgroundImage");
            WaitFor("[Agree]");
            Do("tap Back");
            WaitGone("[Agree]");
            // The links do not change the page; each one writes an open line with its address to
            // Printed.
            Do("tap BackgroundImage", "tap agreementLink", "tap Homepage");
            Assert.Contains("open http://www.lighting-vendor.example/resources/Software-EULA.pdf", Printed.ToString());
            Assert.Contains("open http://www.lighting-vendor.example/lighting", Printed.ToString());

            Do("tap checkButton");
            WaitFor("checked.png");
            Do("tap Agree");
            WaitFor("=== ListPage: Fixtures");
            Assert.True(AppSettings.Load().LicenseAgreed);

            // Once consent is saved, it holds across a restart. The list comes up first, and back
            // from it closes the app.
            Restart();
            WaitFor("=== ListPage: Fixtures");
            Do("back");
            Assert.True(AndroidStub.Screen.Closed);
        }

        [Fact]
        public void HelpMenuShowsAboutAndResetClearsAllLights()
        {
            OpenList(new AndroidStub.SimulatedFixture("00:00:00:00:03:01", "Porch albt", "1234"));
            Do("tap Help"); // on the first start the list sits over the licence page
            Assert.Contains("Version 1.5", WaitFor("=== MenuPage: Help Menu"));
            Do("tap About");
            Assert.Contains("Sets up, controls and updates", WaitFor("=== TextPage: About"));
            Do("tap Back");
            WaitFor("=== MenuPage: Help Menu");

            // Reset needs two steps: the page's Reset button, then a confirm alert. Cancel returns
            // to the page, while ok empties the stored lights and returns to the list.
            Do("tap Reset");
            Assert.Contains("Reset removes every fixture", WaitFor("=== TextPage: Reset"));
            Do("tap Reset");
            When(">> alert \"Confirm Reset\"", "cancel");
            WaitFor("=== TextPage: Reset");
            Do("tap Reset");
            When(">> alert \"Confirm Reset\"", "ok");
            WaitFor("=== ListPage");
            WaitGone("[Porch]");
            Assert.Empty(new LightDatabase().GetNormalItems());
        }
    }
}
