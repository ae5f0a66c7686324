/*
 * Runs the receive-audio helper through ProcessWrapper: as_rx3 for 3.x shields, otherwise as_rx.
 * It passes the RX volume in dB and the channel's ports as arguments, and notifies the owning
 * AudioChannel when the process exits.
 */
using System.IO;
using System.Runtime.Loader;
using talratec.rdaa.process;
using talratec.rdaa.diagnostics;
using talratec.rdaa.log;

namespace talratec.rdaa.sound
{
    public class SoundReader : ProcessWrapper
    {
        private AudioChannel m_AudioChannel;
        private double m_Volume;

        /// <summary>
        /// Example arguments: RX volume 60 with ports 5000 (RDAA) and 5001 (driver) give "60.00dB
        /// 5000 5001" on a 3.x shield, and "60.00dB 5000 " with a trailing space otherwise.
        /// </summary>
        public SoundReader(AudioChannel audioChannel, ILogger logger) :
            base(audioChannel.Configuration.IsShield3x ? "as_rx3": "as_rx",
            string.Format("{0:0.00}dB {1}{2}", 
                audioChannel.Configuration.AudioRXVolume,
                audioChannel.ChannelPorts.ffmpegPortRdaaRx.ToString()+" ",
                audioChannel.Configuration.IsShield3x? audioChannel.ChannelPorts.ffmpegPortDriverRx.ToString(): ""),
            Path.GetDirectoryName("/var/rdos/rdvi-software/v3/record"),logger)
        {
            m_AudioChannel = audioChannel;
            m_Volume = audioChannel.Configuration.AudioRXVolume;
            SystemDiagnostics.m_APlayProcessStartCount++;
        }

        /// <summary>
        /// Stopping only logs; the helper process is not terminated here.
        /// </summary>
        public override void Stop()
        {
            this.logger.Log("SoundReader stop signaled");
        }

        protected override void OnOutputLine(string line)
        {
        }

        protected override void OnErrorLine(string line)
        {
        }

        protected override void OnExit()
        {
            this.logger.Log("SoundReader has exited");
            // The null-conditional call skips the notification if no channel was set.
            m_AudioChannel?.OnSoundReaderExited();
        }

        private void SetVolumeFilterValue(double value)
        {
            WriteLine("cvolume -1 volume {0:0.00}dB", value);
        }
    }
}
