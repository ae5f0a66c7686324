using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using talratec.rdaa.led;
using talratec.rdaa.stm;
using talratec.rdaa.utils;
using Xunit;

namespace talratec.rdaa.tests
{
    /// <summary>
    /// Driver lines and commands through the real STMDriverModule, its stand-in and ShieldsController.
    /// </summary>
    public class StmDriverTests
    {
        /// <summary>
        /// Lines use the Adapter's format, "address chipID rdvi rdviBeta shieldVersion
        /// shieldRevision"; the shields sit at addresses 1 and 2.
        /// </summary>
        private const string TwoShields = "1 chipA 330 0 30 2;2 chipB 331 0 31 3";
        // 12 no phone, 13 physical blocked: virtual; 14 both blocked: black; 15 virtual blocked, 16 plain: neither.
        private const string Update = "update 12:112:1:0 13:113:0:2 14:114:0:3 15:115:0:1 16:116:0:0";

        /// <summary>
        /// The shield uid is derived from the chip id. Test 335 expects 32 hex digits.
        /// </summary>
        private static string Uid(string chipID) => new StringToHash().shake128(chipID);

        /// <summary>
        /// The list file's shields as "address=uid=type", or null while it is being rewritten.
        /// </summary>
        private static string[] Listed(Adapter adapter)
        {
            try
            {
                string text = File.ReadAllText(adapter.ListFilePath);
                // An empty file means no shields, not a partial write.
                if (text.Length == 0) return new string[0];
                return JObject.Parse(text)["Shields"].Select(s => s["Address"] + "=" + s["UID"] + "=" + s["Type"]).ToArray();
            }
            catch (Exception) { return null; }
        }

        private static string LedLog(Adapter adapter)
        {
            string log = Path.Combine(adapter.StubDir, "led.log");
            return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
        }

        [Fact]
        public void ShieldLinesRegisterEachShieldLinkItAndPutItInTheListFile()
        {
            using Adapter adapter = new Adapter(TwoShields, multiShield: true);
            adapter.Start(2);
            string uidA = Uid("chipA"), uidB = Uid("chipB");

            Assert.Matches("^[0-9a-f]{32}$", uidA);
            Assert.NotEqual(uidA, uidB);
            foreach ((string uid, int address, string chip) in new[] { (uidA, 1, "chipA"), (uidB, 2, "chipB") })
            {
                Assert.Contains("hello " + uid + " " + address, adapter.Rddc.Received);
                Assert.Contains(adapter.Rdba.Requests, r => r.Path == "/register" && (string)JObject.Parse(r.Body)["uid"] == uid
                    && (int)JObject.Parse(r.Body)["address"] == address && (bool)JObject.Parse(r.Body)["multishield"]);
                Assert.Contains(adapter.Rdba.Requests, r => r.Path == "/versions" && (string)JObject.Parse(r.Body)["uid"] == uid
                    && (string)JObject.Parse(r.Body)["chipid"] == chip);
            }
            // The file's order is not fixed, so both sides are sorted.
            Assert.Equal(new[] { "1=" + uidA + "=iShield", "2=" + uidB + "=iShield" }, Listed(adapter).OrderBy(s => s));
        }

        [Fact]
        public void RemoveTakesTheShieldOutOfTheListFileAndTheLedPulsesWhenNoneIsLeft()
        {
            using Adapter adapter = new Adapter(TwoShields, multiShield: true);
            // A real indicator replaces the global one. The finally block puts back a
            // StubLEDIndicator, so later tests are not driven by this one.
            LEDIndicator led = new LEDIndicator(States.UPMIN);
            led.Start();
            RDAA.m_LEDIndicator = led;
            try
            {
                adapter.Start(2);
                // "led 128" is the UPMIN state this indicator starts in.
                Assert.True(Wait.Until(() => LedLog(adapter).Contains("led 128")), "no UPMIN after the shields came up");

                adapter.Event("remove 1");
                Assert.True(Wait.Until(() => Listed(adapter)?.SequenceEqual(new[] { "2=" + Uid("chipB") + "=iShield" }) == true));
                adapter.Event("remove 2");
                Assert.True(Wait.Until(() => Listed(adapter)?.Length == 0));

                Assert.True(Wait.Until(() => LedLog(adapter).Contains("led 160")), "no PULSE2 when no shield is left");
                // The wait lets any further LED write land. The next checks then catch a repeated
                // or later change.
                Thread.Sleep(300);
                string[] ledLines = LedLog(adapter).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal("led 160", ledLines.Last());
                Assert.Single(ledLines, l => l == "led 160");
                Assert.False(RDAA.m_CancelSignaled.WaitOne(0), "a removal must not end the service");
            }
            finally
            {
                RDAA.m_LEDIndicator = new StubLEDIndicator();
                led.Stop();
            }
        }

        [Fact]
        public void UpdateSendsTheVirtualAndBlackRoomsToTheDriver()
        {
            using Adapter adapter = new Adapter();
            adapter.Start();

            adapter.Rddc.Send(Adapter.HeadUID, Update);
            // Address 1, virtual rooms joined by ',' (12,13), then black rooms (14). Rooms 15 and
            // 16 appear in neither list.
            Assert.True(adapter.WaitCommand("dialplan 1 12,13 14"), string.Join("|", adapter.Commands()));

            // The dialplan is replaced; a later item with the same room wins.
            adapter.Rddc.Send(Adapter.HeadUID, "update 20:120:1:0 21:121:0:0 21:121:0:3");
            Assert.True(adapter.WaitCommand("dialplan 1 20 21"), string.Join("|", adapter.Commands()));
            // A 2.16 driver takes the dialplan without a restart.
            Assert.DoesNotContain("STMDriverModule is being restarted", adapter.ConsoleText);
        }

        [Fact]
        public void UpdateWithAnOldDriverRestartsItAndTheNewDriverGetsTheDialplan()
        {
            using Adapter adapter = new Adapter(driverVersion: "2.10");
            adapter.Start();
            Assert.True(adapter.WaitConsole("STMDriverModule: driver version 2.10"));

            adapter.Rddc.Send(Adapter.HeadUID, Update);
            Assert.True(adapter.WaitConsole("STMDriverModule is being restarted"));
            // The restart takes longer, hence the 15 s wait.
            Assert.True(adapter.WaitCommand("dialplan 1 12,13 14", 15000), string.Join("|", adapter.Commands()));
            // The restarted driver also gets the intercom setting again.
            Assert.True(adapter.WaitCommand("intercom 1 10"));
            // The new driver reported the shield again: versions once more, no second link.
            Assert.True(Wait.Until(() => adapter.Rdba.Requests.Count(r => r.Path == "/versions") == 2));

            // The stub still reports 2.10. This update again ends in a /versions report, and the
            // link from the first start is kept.
            adapter.Rddc.Send(Adapter.HeadUID, "update 20:120:1:0");
            // With no black room, the second list is "-".
            Assert.True(adapter.WaitCommand("dialplan 1 20 -", 15000), string.Join("|", adapter.Commands()));
            Assert.True(Wait.Until(() => adapter.Rdba.Requests.Count(r => r.Path == "/versions") == 3));
            Assert.Single(adapter.Rddc.Received, m => m.StartsWith("hello "));
            Assert.True(Adapter.DriverRunning());
        }

        [Fact]
        public void DriverVersionsCompareByComponent()
        {
            // By component, 2.9 < 2.16 < 2.100. As strings "2.9" sorts above "2.16", and as
            // decimals 2.100 equals 2.1.
            Assert.False(DependencyVersion.DynamicShieldAddByDriver("2.9"));
            Assert.True(DependencyVersion.DynamicShieldAddByDriver("2.16"));
            Assert.True(DependencyVersion.DynamicShieldAddByDriver("2.100"));
            Assert.False(DependencyVersion.BlackListSupportByDriver("1.9"));
        }

        [Fact]
        public void LinesForAnUnknownAddressAreLoggedAndChangeNothing()
        {
            using Adapter adapter = new Adapter();
            adapter.Start();

            // Only address 1 exists.
            adapter.Event("dial 9 12 0");
            adapter.Event("keyopen 9 0451");
            adapter.Event("message 9 stray text");
            adapter.Event("remove 9");
            // Sent last on the same FIFO, so its arrival shows the four lines before it were
            // handled.
            adapter.Event("keyopen 1 0452");

            Assert.NotNull(adapter.Rddc.WaitFor("keyopen " + Adapter.HeadUID + " 0452"));
            Assert.True(adapter.WaitConsole("OnDial: Shield address 9 does not exist"));
            Assert.True(adapter.WaitConsole("OnKeyOpen: Shield address 9 does not exist"));
            Assert.True(adapter.WaitConsole("OnMessage: Shield address 9 does not exist"));
            Assert.DoesNotContain(adapter.Rddc.Received, m => m.Contains(" setup ") || m.Contains("0451") || m.Contains("stray"));
            // "remove 9" must not touch shield 1's entry.
            Assert.Equal(new[] { "1=" + Adapter.HeadUID + "=Shield" }, Listed(adapter));
        }
    }
}
