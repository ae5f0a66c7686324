using System;
using talratec.rdaa.log;

namespace talratec.rdaa.audio.ffmpeg
{
    public class RTSPProxyChannel
    {
        public RTSPProxyChannel(string source, string destination, string destinationID, string configuration, ILogger logger)
        {
        }

        public void Start() => throw new NotImplementedException();
        public void Stop(string reason) => throw new NotImplementedException();
        public static bool CheckProcessByID(int pid) => false;
    }

    public static class URIExtensions
    {
        public static string MaskPasswordFromURI(this string uri) => uri;
    }
}
