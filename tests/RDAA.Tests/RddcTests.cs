/*
 * Tests the RDDC link, with adapter.Rddc sending messages under the head UID. Effects are checked
 * as driver commands, RDDC replies, console lines or the cancel signal that ends the service. Two
 * tests move shared settings: the leases path, restored in finally, and the RDDC port environment
 * variable.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace talratec.rdaa.tests
{
    /// <summary>
    /// The RDDC link, over a real encrypted connection on 127.0.0.1 to the program's own classes.
    /// </summary>
    public class RddcTests
    {
        /// <summary>
        /// Every message here is addressed to the head UID.
        /// </summary>
        private const string Uid = Adapter.HeadUID;

        [Fact]
        public void ConfigureReachesTheShieldSettings()
        {
            using Adapter adapter = new Adapter();
            adapter.Start();

            adapter.Rddc.Send(Uid, "configure intercom_type:12;privileged-mode:true");

            // intercom_type in a configure message reaches the driver as an intercom command for
            // address 1.
            Assert.True(adapter.WaitCommand("intercom 1 12"));
            adapter.Rddc.Send(Uid, "activate a1 cancelsignal");
            // cancelsignal completes here, after privileged-mode:true has been configured.
            Assert.NotNull(adapter.Rddc.WaitFor("activated " + Uid + " a1 cancelsignal_complete"));
        }

        [Fact]
        public void LeasesAndStateAreAnsweredFromTheLeaseFiles()
        {
            using Adapter adapter = new Adapter();
            string leasesPath = RDAA.systemConfiguration.LeasesPath;
            // The leases path is static and shared by all tests, which is why finally puts it
            // back.
            RDAA.systemConfiguration.LeasesPath = adapter.StubDir;
            try
            {
                adapter.Start();
                adapter.Rddc.Send(Uid, "leases");
                adapter.Rddc.Send(Uid, "state");
                // Before any lease file is written, the answers are "leases 1 " with no entries
                // and "state 0;".
                Assert.NotNull(adapter.Rddc.WaitFor("leases 1 "));
                Assert.NotNull(adapter.Rddc.WaitFor("state 0;"));

                File.WriteAllLines(Path.Combine(adapter.StubDir, "rdos.leases"), new[] { "1700000000 aa:bb 10.0.0.5 cam1", "1700000001 cc:dd 10.0.0.6 cam2" });
                // dhcp.leases exists but is empty.
                File.WriteAllText(Path.Combine(adapter.StubDir, "dhcp.leases"), "");
                adapter.Rddc.Send(Uid, "leases");
                adapter.Rddc.Send(Uid, "state");
                // Each line of rdos.leases becomes one entry with its fields joined by ';', and
                // the entries are separated by spaces.
                Assert.NotNull(adapter.Rddc.WaitFor("leases 0 1700000000;aa:bb;10.0.0.5;cam1 1700000001;cc:dd;10.0.0.6;cam2"));
                Assert.NotNull(adapter.Rddc.WaitFor("state 1;"));
            }
            finally
            {
                RDAA.systemConfiguration.LeasesPath = leasesPath;
            }
        }

        [Fact]
        public void HeartbeatGoesOutEachPeriodItsAnswerKeepsTheLinkAndSilenceEndsTheService()
        {
            using Adapter adapter = new Adapter();
            adapter.Start();

            adapter.Rddc.Send(Uid, "configure heartbeat-period:1");

            // With a 1 s period, at least two heartbeats must go out.
            Assert.True(Wait.Until(() => adapter.Rddc.Received.Count(m => m.StartsWith(Uid + " heartbeat " + Uid + " 330/*/10/")) >= 2));
            // About three periods pass while heartbeats are answered, and the service must keep
            // running.
            Thread.Sleep(3000);
            Assert.False(RDAA.m_CancelSignaled.WaitOne(0), "answered heartbeats must keep the link");

            adapter.Rddc.AnswerHeartbeats = false;
            // Once answers stop, the service ends within 8 s, well past the 2.5 periods named in
            // the message.
            Assert.True(RDAA.m_CancelSignaled.WaitOne(8000), "no answer for 2.5 periods must end the service");
        }

        [Fact]
        public void RefusedConnectIsTriedAgainUntilRddcListens()
        {
            using Adapter adapter = new Adapter();
            int port = Wait.FreePort();
            // The port is set before the driver starts, so the first connect attempts find nothing
            // listening.
            System.Environment.SetEnvironmentVariable("RDDC_HOST_PORT", port.ToString());
            adapter.Driver.Start();

            // Waits up to 20 s for the first failed attempt to be logged before anything listens.
            Assert.True(adapter.WaitConsole("NETWORK: failed 127.0.0.1:" + port + " (1)", 20000));
            using FakeRddc rddc = new FakeRddc(Adapter.Key, port);
            // After the listener opens, retries must connect and send hello within 30 s.
            Assert.NotNull(rddc.WaitFor("hello " + Uid + " 1", 30000));
            // STMDriverModule logs "line <text> failed" when a line throws, so this shows the
            // shield line was handled without an exception.
            Assert.DoesNotContain("STMDriverModule: line shield", adapter.ConsoleText);
        }

        [Fact]
        public void ClosedLinkIsReportedAndEndsTheService()
        {
            using Adapter adapter = new Adapter();
            adapter.Start();

            adapter.Rddc.Close(Uid);

            Assert.True(adapter.WaitConsole("NETWORK: connection closed"));
            // After the closed link is logged, the service's cancel signal must be set within 5 s.
            Assert.True(RDAA.m_CancelSignaled.WaitOne(5000));
        }

        [Fact]
        public void UnknownHeaderOrTooFewArgumentsIsReportedAndTheLinkReadsOn()
        {
            using Adapter adapter = new Adapter();
            adapter.Start();

            adapter.Rddc.Send(Uid, "bogus 1 2");
            adapter.Rddc.Send(Uid, "release onlyone");
            adapter.Rddc.Send(Uid, "");
            adapter.Rddc.Send(Uid, "state");

            // An answer to the state message sent last shows that the link kept reading past the
            // bad and empty messages.
            Assert.NotNull(adapter.Rddc.WaitFor("state 0;"));
            Assert.True(adapter.WaitConsole("ConnectionError=unknown message or too few arguments: bogus 1 2"));
            Assert.True(adapter.WaitConsole("ConnectionError=unknown message or too few arguments: release onlyone"));
        }
    }
}
