using System.Linq;
using System.Text.RegularExpressions;
using talratec.rdaa.audio.ffmpeg;
using Xunit;

namespace talratec.rdaa.tests
{
    /// <summary>
    /// `videosources` from RDDC makes the shield's RDVAConnector fetch the list from RDBA
    /// and keep one RTSP relay per listed source. Passes with or without ffmpeg installed.
    /// </summary>
    public class VideoTests
    {
        private const string Uid = Adapter.HeadUID;
        private const string Destination = "DestinationAddress=" + Uid + ":***@rdva.test:554";
        private const string WithCredentials = "SourceAddress=cam:***@10.0.0.5/stream1 " + Destination + " DestinationID=cam-1";
        private const string Plain = "SourceAddress=10.0.0.6:8554/live " + Destination + " DestinationID=cam-2";

        private const string CameraWithCredentials =
            "{\"uid\":\"cam-1\",\"uri\":\"rtsp://10.0.0.5/stream1\",\"user\":\"cam\",\"password\":\"campass99\",\"rdva\":{\"uri\":\"rdva.test\"}}";
        private const string PlainCamera =
            "{\"uid\":\"cam-2\",\"uri\":\"rtsp://10.0.0.6:8554/live\",\"rdva\":{\"uri\":\"rdva.test\"}}";

        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void RelaysFollowTheRdbaListWithCredentialsMasked()
        {
            using Adapter adapter = new Adapter();
            adapter.Rdba.VideoSources = "[" + CameraWithCredentials + "," + PlainCamera + "]";
            adapter.Start();

            adapter.Rddc.Send(Uid, "videosources");
            Assert.True(adapter.WaitConsole(WithCredentials + " has been added"), "no relay added for cam-1");
            Assert.True(adapter.WaitConsole(Plain + " has been added"), "no relay added for cam-2");
            Assert.Contains(adapter.Rdba.Requests, r => r.Method == "GET" && r.Path == "/videosources/" + Uid);

            // A pass that is still running ignores a new request, so ask again until the list is applied.
            adapter.Rdba.VideoSources = "[" + PlainCamera + "]";
            Assert.True(Wait.Until(() =>
            {
                adapter.Rddc.Send(Uid, "videosources");
                return adapter.WaitConsole(WithCredentials + " stop : RDVA connector removed", 2000);
            }, 20000), "the relay of the removed source was not stopped");

            Assert.True(adapter.WaitConsole(Plain + " has not been added, already exists"));
            string console = adapter.ConsoleText;
            Assert.Equal(1, Count(console, Plain + " has been added"));
            Assert.Equal(1, Count(console, WithCredentials + " has been added"));
            Assert.Equal(0, Count(console, Plain + " stop :"));
            Assert.DoesNotContain("campass99", console);
            Assert.DoesNotContain(Adapter.Key, console);
        }

        [Fact]
        public void AnUnreadableEntryOfTheFirstListGetsNoRelay()
        {
            using Adapter adapter = new Adapter();
            adapter.Rdba.VideoSources = "[{\"uid\":\"cam-0\"}," + PlainCamera + "]";
            adapter.Start();

            adapter.Rddc.Send(Uid, "videosources");
            Assert.True(adapter.WaitConsole(Plain + " has been added"));
            Assert.DoesNotContain("DestinationID= has been added", adapter.ConsoleText);
        }

        [Fact]
        public void MaskPasswordFromURIHidesOnlyThePassword()
        {
            Assert.Equal("rtsp://user:***@host:554/x", "rtsp://user:secret@host:554/x".MaskPasswordFromURI());
            Assert.Equal("user:***@host/x", "user:secret@host/x".MaskPasswordFromURI());
            Assert.Equal("user:***@host/x", "user:se@cret@host/x".MaskPasswordFromURI());
            Assert.Equal("host:554/x", "host:554/x".MaskPasswordFromURI());
            Assert.Equal("rtsp://host:554/x", "rtsp://host:554/x".MaskPasswordFromURI());
        }
    }
}
