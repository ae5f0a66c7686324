/*
 * Runs the transmit-audio helper through ProcessWrapper: as_tx3 for 3.x shields, otherwise as_tx.
 * It passes the TX volume in dB and the channel's ports, and notifies the owning AudioChannel on
 * exit. SetVolumeFilterValue sends a volume command to the running helper.
 */
using System.IO;
using System.Runtime.Loader;
using System;
using talratec.rdaa.process;
using talratec.rdaa.diagnostics;
using talratec.rdaa.log;

namespace talratec.rdaa.sound
{
    public class SoundWriter : ProcessWrapper
    {
        private AudioChannel m_AudioChannel;
        private double m_Volume;
        public SoundWriter(AudioChannel audioChannel, ILogger logger) :
            base(audioChannel.Configuration.IsShield3x ? "as_tx3": "as_tx",
            string.Format("{0:0.00}dB {1}{2}", audioChannel.Configuration.AudioTXVolume, audioChannel.Configuration.IsShield3x? audioChannel.ChannelPorts.ffmpegPortDriverTx.ToString()+" ": "", audioChannel.ChannelPorts.ffmpegPortRdaaTx.ToString()),
            Path.GetDirectoryName("/var/rdos/rdvi-software/v3/playback"),logger)
        {
            m_AudioChannel = audioChannel;
            m_Volume = audioChannel.Configuration.AudioTXVolume;
            SystemDiagnostics.m_ARecordProcessStartCount++;
        }

        /// <summary>
        /// Stopping only logs; the helper process is not terminated here.
        /// </summary>
        public override void Stop()
        {
            this.logger.Log("SoundWriter stop signaled");
        }

        protected override void OnOutputLine(string line)
        {
        }

        protected override void OnErrorLine(string line)
        {
            // Empty stderr lines are ignored before any parsing.
            if (string.IsNullOrEmpty(line))
            {
                return;
            }

            try
            {
                int voiceProbIndex = 0;
                int noiseProbIndex = line.LastIndexOf("#");
                voiceProbIndex = line.LastIndexOf("+");
            }
            catch (Exception)
            {
            }
        }

        protected override void OnExit()
        {
            this.logger.Log("SoundWriter has exited");
            m_AudioChannel?.OnSoundWriterExited();
        }

        /// <summary>
        /// The value is formatted with two decimals, so 55.5 becomes "cvolume -1 volume 55.50dB".
        /// </summary>
        public void SetVolumeFilterValue(double value)
        {
            Write("cvolume -1 volume {0:0.00}dB", value);
        }

    }
}
