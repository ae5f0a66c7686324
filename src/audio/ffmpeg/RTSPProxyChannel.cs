using System;
using System.Collections.Generic;
using System.Diagnostics;
using talratec.rdaa.log;

namespace talratec.rdaa.audio.ffmpeg
{
    /// <summary>
    /// One camera relay: its own ffmpeg copies the source's RTSP stream to RDVA under the destination ID.
    /// </summary>
    public class RTSPProxyChannel
    {
        /// <summary>
        /// Pids of the relays whose ffmpeg runs; AudioChannel spares these when it ends ffmpeg processes.
        /// </summary>
        private static readonly HashSet<int> runningProcessIDs = new HashSet<int>();

        private readonly string source;
        private readonly string destination;
        private readonly string destinationID;
        private readonly ILogger logger;
        private readonly ProcessStartInfo startInfo;
        private readonly object processLock = new object();
        private Process process;

        public RTSPProxyChannel(string source, string destination, string destinationID, string configuration, ILogger logger)
        {
            this.source = source;
            this.destination = destination;
            this.destinationID = destinationID;
            this.logger = logger;

            // ffmpeg -rtsp_transport tcp -i rtsp://<source> [configuration] -c copy -f rtsp rtsp://<destination>/<destinationID>
            startInfo = new ProcessStartInfo()
            {
                FileName = "ffmpeg",
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            List<string> arguments = new List<string> { "-rtsp_transport", "tcp", "-i", "rtsp://" + source };
            if (!string.IsNullOrWhiteSpace(configuration))
                arguments.AddRange(configuration.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            arguments.AddRange(new[] { "-c", "copy", "-f", "rtsp", string.Format("rtsp://{0}/{1}", destination, destinationID) });
            foreach (string argument in arguments)
                startInfo.ArgumentList.Add(argument);
        }

        /// <summary>
        /// Masked description of the relay for log lines.
        /// </summary>
        private string Name => string.Format("SourceAddress={0} DestinationAddress={1} DestinationID={2}",
            source.MaskPasswordFromURI(), destination.MaskPasswordFromURI(), destinationID);

        /// <summary>
        /// Starts ffmpeg unless it already runs. Its output is read and dropped so it never blocks
        /// on a full pipe; a failure to start is logged.
        /// </summary>
        public void Start()
        {
            lock (processLock)
            {
                if (process != null) return;

                Process started = new Process();
                started.StartInfo = startInfo;
                started.EnableRaisingEvents = true;
                started.Exited += (sender, e) => OnExited(started);

                try
                {
                    started.Start();
                    lock (runningProcessIDs) runningProcessIDs.Add(started.Id);
                    started.BeginOutputReadLine();
                    started.BeginErrorReadLine();
                    process = started;
                    logger.Log("RTSPProxyChannel: {0} ffmpeg started, pid {1}", Name, started.Id);
                }
                catch (Exception ex)
                {
                    started.Dispose();
                    logger.Log("RTSPProxyChannel: {0} ffmpeg failed to start : {1}", Name, ex.Message);
                }
            }
        }

        /// <summary>
        /// Logs the reason and kills ffmpeg if it runs.
        /// </summary>
        public void Stop(string reason)
        {
            logger.Log("RTSPProxyChannel: {0} stop : {1}", Name, reason);

            lock (processLock)
            {
                if (process == null) return;

                try
                {
                    if (!process.HasExited) process.Kill();
                }
                catch (Exception ex)
                {
                    logger.Log("RTSPProxyChannel: {0} ffmpeg kill failed : {1}", Name, ex.Message);
                }
                lock (runningProcessIDs) runningProcessIDs.Remove(process.Id);
                process = null;
            }
        }

        private void OnExited(Process exited)
        {
            int pid = exited.Id;
            int exitCode = exited.ExitCode;
            // Under processLock, so an exit during Start is handled after Start has added the pid.
            lock (processLock)
            {
                lock (runningProcessIDs) runningProcessIDs.Remove(pid);
                if (process == exited) process = null;
            }
            logger.Log("RTSPProxyChannel: {0} ffmpeg (pid {1}) exited with code {2}", Name, pid, exitCode);
            exited.Dispose();
        }

        /// <summary>
        /// Whether pid is the ffmpeg process of a running relay.
        /// </summary>
        public static bool CheckProcessByID(int pid)
        {
            lock (runningProcessIDs) return runningProcessIDs.Contains(pid);
        }
    }

    public static class URIExtensions
    {
        /// <summary>
        /// "user:secret@host/x" gives "user:***@host/x", with or without a scheme. Text without
        /// credentials comes back as it is. The last '@' ends the password, so one holding '@' stays hidden.
        /// </summary>
        public static string MaskPasswordFromURI(this string uri)
        {
            if (uri == null) return null;

            int schemeEnd = uri.IndexOf("://", StringComparison.Ordinal);
            int start = schemeEnd < 0 ? 0 : schemeEnd + 3;
            int at = uri.LastIndexOf('@');
            if (at < start) return uri;

            int colon = uri.IndexOf(':', start, at - start);
            if (colon < 0) return uri;

            return uri.Substring(0, colon + 1) + "***" + uri.Substring(at);
        }
    }
}
