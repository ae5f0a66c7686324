/*
 * Tests startup and shutdown: RDAA.Main running until the cancel signal, shield detection when the
 * detector does not end, and Exit releasing a live call and stopping the driver. It also covers a
 * HeadRDA that registers, reports versions and keeps its own heartbeat link. Environment variables
 * are changed here and reset where the test restores them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using talratec.rdaa.network;
using talratec.rdaa.configuration;
using talratec.rdaa.poolrda;
using talratec.rdaa.rddc;
using talratec.rdaa.shield;
using Xunit;

namespace talratec.rdaa.tests
{
    public class StartTests
    {
        [Fact]
        public void MainWritesTheHeadEntryStartsTheDriverAndEndsOnCancel()
        {
            using Adapter adapter = new Adapter("1 chip1 330 0 30 2");
            // Clears this variable so that Main runs without the detector addresses it would
            // otherwise read.
            Environment.SetEnvironmentVariable("RDA_STUB_DETECTOR_ADDRESSES", null);
            string uid = RDAA.systemConfiguration.AdapterID;

            Thread main = new Thread(() => RDAA.Main(new string[0]));
            main.Start();

            Assert.NotNull(adapter.Rddc.WaitFor("hello " + uid + " 1", 30000));
            // Main writes the hardware list, with the head entry and the shield at address 1.
            JObject list = JObject.Parse(File.ReadAllText("/var/rdos/hardware/rda_hardware.json"));
            Assert.Equal("Classic", (string)list["Head"]["Type"]);
            Assert.Equal(uid, (string)list["Head"]["UID"]);
            Assert.Equal("1", (string)list["Shields"][0]["Address"]);
            Assert.True(Wait.Until(() => File.ReadAllText(Path.Combine(adapter.StubDir, "led.log")).Contains("led 160")));

            // Setting the signal must make Main return within 20 s.
            RDAA.m_CancelSignaled.Set();
            Assert.True(main.Join(20000), "Main did not end on the cancel signal");
        }

        [Fact]
        public void DetectorThatDoesNotEndReportsNoShield30()
        {
            // This delay is reset in finally so that later detector runs are not affected.
            Environment.SetEnvironmentVariable("RDA_STUB_DETECTOR_DELAY", "130");
            try
            {
                ShieldDetector detector = new ShieldDetector(new CapturingLogger());
                detector.ProcessStart();

                // A detector that is still running gives no for both checks.
                Assert.False(detector.IsShield30());
                Assert.False(detector.IsMultiShield());
            }
            finally
            {
                Environment.SetEnvironmentVariable("RDA_STUB_DETECTOR_DELAY", null);
            }
        }

        [Fact]
        public void ExitReleasesTheCallInProgressAndStopsTheDriver()
        {
            using Adapter adapter = new Adapter("3 chip3 330 0 30 2");
            adapter.Start();
            adapter.Rddc.Send(Adapter.HeadUID, "update 12:112:0:0");
            // Room 12 is not virtual and no rooms are blacklisted, so both lists are empty and
            // JoinRooms writes "-" for each.
            Assert.True(adapter.WaitCommand("dialplan 3 - -"));
            adapter.Event("dial 3 12 0");
            string setup = adapter.Rddc.WaitFor("setup " + Adapter.HeadUID);
            string callID = setup.Split(' ')[3];

            // Exit must first release the open call with code 99 and then stop the driver process.
            adapter.Controller.Exit();

            Assert.NotNull(adapter.Rddc.WaitFor("release " + Adapter.HeadUID + " " + callID + " 99"));
            Assert.True(Wait.Until(() => !Adapter.DriverRunning()), "the driver still runs");
        }

        [Fact]
        public void HeadRegistersReportsItsVersionsAndBeatsOnItsOwnLink()
        {
            using Adapter adapter = new Adapter();
            RDBAService rdba = new RDBAService(new EnvAuthConfiguration(), adapter.Logger);
            HeadRDA head = new HeadRDA("head-uid", adapter.Logger);

            // Registration and the version push both go to RDBA under the head's UID, as the
            // asserts that follow check.
            head.Registration(rdba, new RDDCConnectionFactory());
            head.PushDataRDBA(rdba);
            head.Start();

            Assert.Contains(adapter.Rdba.Requests, r => r.Path == "/register" && r.Body.Contains("head-uid"));
            Assert.Contains(adapter.Rdba.Requests, r => r.Path == "/versions" && r.Body.Contains("head-uid"));
            // The head says hello with -1 where shields give their address.
            Assert.NotNull(adapter.Rddc.WaitFor("hello head-uid -1"));
            adapter.Rddc.Send("head-uid", "configure heartbeat-period:1");
            Assert.NotNull(adapter.Rddc.WaitFor("head-uid heartbeat head-uid */*/*/"));
            Thread.Sleep(3000);
            // Answered heartbeats must keep the head's link open for about three 1 s periods.
            Assert.False(RDAA.m_CancelSignaled.WaitOne(0), "answered heartbeats must keep the head's link");
        }
    }
}
