/*
 * Tests whole calls from end to end. RDDC messages go in through adapter.Rddc and driver lines
 * through adapter.Event, and each test checks the driver commands, RDDC replies, console lines or
 * sound log that follow. StartWithDialplan gives each test a started adapter whose dialplan for
 * address 1 has already reached the driver. Dial sets up a call and returns its setup message,
 * whose fourth field is the call ID that later steps release or connect.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using talratec.rdaa.utils;
using Xunit;

namespace talratec.rdaa.tests
{
    /// <summary>
    /// Calls through ShieldsController, the pool, the real driver module with its stand-in and a
    /// real link on 127.0.0.1.
    /// </summary>
    public class CallTests
    {
        /// <summary>
        /// Every RDDC message here is sent under, and expected back with, this head UID.
        /// </summary>
        private const string Uid = Adapter.HeadUID;

        /// <summary>
        /// Room 12 has a handset, 13 has none, 14 is blocked for virtual calls.
        /// </summary>
        private static Adapter StartWithDialplan()
        {
            Adapter adapter = new Adapter();
            adapter.Start();
            adapter.Rddc.Send(Uid, "update 12:112:0:0 13:113:1:0 14:114:0:1");
            // Only room 13 comes back as a virtual room for address 1, and the third field is "-".
            // SendDialplan writes "-" when the driver version lacks blacklist support or when no
            // blacklisted rooms come back.
            Assert.True(adapter.WaitCommand("dialplan 1 13 -"));
            return adapter;
        }

        private static string Dial(Adapter adapter, string room)
        {
            // The count is taken first so that the wait below fires on this dial's setup and not
            // on one left from an earlier call in the same test.
            int before = adapter.Rddc.Received.Count(m => m.Contains(" setup "));
            // Goes through HandleLine's dial case, which here calls OnDial(1, room, "0").
            adapter.Event("dial 1 " + room + " 0");
            Assert.True(Wait.Until(() => adapter.Rddc.Received.Count(m => m.Contains(" setup ")) > before));
            return adapter.Rddc.Received.Last(m => m.Contains(" setup "));
        }

        [Fact]
        public void DialSendsSetupWithTheShiftedRoomAndUnknownForUnknownOrBlockedRooms()
        {
            using Adapter adapter = StartWithDialplan();

            string known = Dial(adapter, "12");
            // The setup message reads "<uid> setup <uid> <callID> ...", so index 3 of the split is
            // the call ID.
            string callID = known.Split(' ')[3];
            Assert.Matches("^" + Uid + " setup " + Uid + " [0-9a-f]{32}z 112 12 0$", known);

            // Room 14 is set up as "unknown" even though it is in the update.
            Assert.EndsWith(" unknown 14 0", Dial(adapter, "14"));
            // The call ID is still the one from the room 12 call, so this checks that the earlier
            // call is released with code 99 once the next dial comes in.
            Assert.NotNull(adapter.Rddc.WaitFor("release " + Uid + " " + callID + " 99"));
            // Room 77 is not in the dialplan at all and also comes back as "unknown".
            Assert.EndsWith(" unknown 77 0", Dial(adapter, "77"));
        }

        [Fact]
        public void ConnectPicksUpAndRelaysAudioBothWaysEncrypted()
        {
            using Adapter adapter = StartWithDialplan();
            string callID = Dial(adapter, "12").Split(' ')[3];
            using Socket dispatcher = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            dispatcher.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            // Makes the Receive below fail after 5 s instead of blocking the test forever when no
            // audio arrives.
            dispatcher.ReceiveTimeout = 5000;
            int dispatcherPort = ((IPEndPoint)dispatcher.LocalEndPoint).Port;
            using RijndaelManaged session = RDAA.CreateRijndaelManaged("session-7", "session-7");

            // The session key in the message is the same text used to build the session cipher
            // above, so both sides encrypt alike.
            adapter.Rddc.Send(Uid, string.Format("connect {0} 127.0.0.1 {1} session-7 ptt;", callID, dispatcherPort));

            Assert.True(adapter.WaitCommand("pickup 1"));
            string soundLog = Path.Combine(adapter.StubDir, "sound.log");
            Assert.True(Wait.Until(() => File.Exists(soundLog) && File.ReadAllText(soundLog).Contains("as_tx3 start")));
            Assert.True(Wait.Until(() => File.ReadAllText(soundLog).Contains("as_rx3 start")));

            // Dispatcher to intercom: decrypted, with an ADTS header, to the local reader's port.
            byte[] voice = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            // The packet is encrypted under the session key, as a dispatcher sends it.
            byte[] sealedVoice = session.CreateEncryptor().TransformFinalBlock(voice, 0, voice.Length);
            dispatcher.SendTo(sealedVoice, new IPEndPoint(IPAddress.Loopback, 10002));
            // The logged length is 17: the 10 voice bytes plus a 7-byte ADTS header, whose first
            // two bytes are fff1.
            Assert.True(Wait.Until(() => File.ReadAllText(soundLog).Contains("as_rx3 20104 17 fff1")));

            // Intercom to dispatcher: the ADTS header taken off, then encrypted.
            using Socket local = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // These are seven ADTS header bytes followed by a payload of 21, 22, 23.
            byte[] adts = { 0xFF, 0xF1, 0x50, 0x80, 0x02, 0x3F, 0xFC, 21, 22, 23 };
            local.SendTo(adts, new IPEndPoint(IPAddress.Loopback, 20105));
            byte[] buffer = new byte[2048];
            int length = dispatcher.Receive(buffer);
            byte[] opened = session.CreateDecryptor().TransformFinalBlock(buffer, 0, length);
            // Only the three payload bytes come out after decryption, which shows the header was
            // removed before encrypting.
            Assert.Equal(new byte[] { 21, 22, 23 }, opened);
        }

        [Fact]
        public void ReleaseDropsTheDriverAndIntercomSideEndsAreReported()
        {
            using Adapter adapter = StartWithDialplan();

            string callID = Dial(adapter, "12").Split(' ')[3];
            // A release from RDDC has to reach the driver as a drop for address 1.
            adapter.Rddc.Send(Uid, "release " + callID + " 0");
            Assert.True(adapter.WaitCommand("drop 1"));

            callID = Dial(adapter, "12").Split(' ')[3];
            // A drop from the intercom side ends the call, and it is reported to RDDC with code
            // 99.
            adapter.Event("drop 1");
            Assert.NotNull(adapter.Rddc.WaitFor("release " + Uid + " " + callID + " 99"));

            callID = Dial(adapter, "12").Split(' ')[3];
            // A pickup during a room 12 call ends it with code 100.
            adapter.Event("pickup 1");
            Assert.NotNull(adapter.Rddc.WaitFor("release " + Uid + " " + callID + " 100"));

            callID = Dial(adapter, "13").Split(' ')[3];
            adapter.Event("pickup 1");
            // For room 13 the pickup is only logged as ignored, and the check below confirms that
            // no code 100 release goes out for that call.
            Assert.True(adapter.WaitConsole("PICKUP ignored (IgnorePickupAndOpenFromPhysicalPhone is set)"));
            Assert.DoesNotContain(adapter.Rddc.Received, m => m.Contains(callID + " 100"));
        }

        [Fact]
        public void ActivateCommandsReachTheDriverAndAreAnswered()
        {
            using Adapter adapter = StartWithDialplan();

            adapter.Rddc.Send(Uid, "activate a1 opendoor");
            adapter.Rddc.Send(Uid, "activate a2 openrel2");
            adapter.Rddc.Send(Uid, "activate a3 alarm");
            adapter.Rddc.Send(Uid, "activate a4 cancelsignal");
            adapter.Rddc.Send(Uid, "activate a5 openrel");

            Assert.NotNull(adapter.Rddc.WaitFor("activated " + Uid + " a1 opendoor_complete"));
            Assert.NotNull(adapter.Rddc.WaitFor("activated " + Uid + " a2 openrel2_complete"));
            Assert.NotNull(adapter.Rddc.WaitFor("activated " + Uid + " a3 alarm_complete"));
            // cancelsignal fails here. In ConfigureReachesTheShieldSettings the same command
            // completes after privileged-mode:true has been configured.
            Assert.NotNull(adapter.Rddc.WaitFor("activated " + Uid + " a4 cancelsignal_failed"));
            Assert.True(adapter.WaitCommand("open 1"));
            Assert.True(adapter.WaitCommand("openrel 1 2"));
            Assert.True(adapter.WaitCommand("alarm 1"));
            Assert.True(adapter.WaitConsole("NETWORK: ERROR PARSING COMMAND: openrel"));
            // A failed cancelsignal must not set the service's cancel signal.
            Assert.False(RDAA.m_CancelSignaled.WaitOne(0));
            Assert.DoesNotContain(adapter.Rddc.Received, m => m.Contains(" a5 "));
        }

        [Fact]
        public void ActivateIsNotHeldUpWhileAnotherShieldRegisters()
        {
            using Adapter adapter = new Adapter("1 chipA 330 0 30 2", multiShield: true);
            adapter.Start();
            // Each shield's UID is the 32-character lowercase hex SHAKE128 of its chip ID.
            string uidA = new StringToHash().shake128("chipA"), uidB = new StringToHash().shake128("chipB");

            // Makes every RDBA request fail, so chipB's registration keeps retrying while the
            // activate for chipA runs.
            adapter.Rdba.FailNext = int.MaxValue;
            adapter.Event("shield 2 chipB 331 0 31 3");
            try
            {
                Assert.True(Wait.Until(() => adapter.Rdba.Requests.Any(r => r.Path == "/register" && r.Body.Contains(uidB))));
                adapter.Rddc.Send(uidA, "activate a1 opendoor");
                // The 5 s limit is what shows that chipA's command does not wait for chipB's
                // registration.
                Assert.NotNull(adapter.Rddc.WaitFor("activated " + uidA + " a1 opendoor_complete", 5000));
            }
            finally
            {
                // This is reset in finally so that chipB can register and the test's later wait
                // does not hang on failing requests.
                adapter.Rdba.FailNext = 0;
            }
            Assert.NotNull(adapter.Rddc.WaitFor("hello " + uidB + " 2"));
        }

        [Fact]
        public void MessagesGoBothWaysAndKeyOpenReachesRddc()
        {
            using Adapter adapter = StartWithDialplan();

            adapter.Rddc.Send(Uid, "message m1 door is open");
            // The message ID m1 is not passed on, and only the text reaches the driver.
            Assert.True(adapter.WaitCommand("message 1 door is open"));

            // RestAfter(line, 2) stops at index 9, the space after "1", and returns Substring(10),
            // which is "thank you".
            adapter.Event("message 1 thank you");
            Assert.Matches("^" + Uid + " message " + Uid + " [0-9a-f]{32} thank you$", adapter.Rddc.WaitFor(" thank you"));

            adapter.Event("keyopen 1 0451");
            Assert.NotNull(adapter.Rddc.WaitFor("keyopen " + Uid + " 0451"));
            adapter.Event("open 1");
            adapter.Event("opendetected 1");
            Assert.True(adapter.WaitConsole("INTERCOM: OPEN detected (intercom phone button)"));
            // The driver's open and opendetected lines each produce their own console message.
            Assert.True(adapter.WaitConsole("INTERCOM: OPEN detected (local detector)"));
        }
    }
}
