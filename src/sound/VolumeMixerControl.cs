/*
 * Runs amixer with -s, so it reads commands from standard input and one long-lived process handles
 * every volume change. The set methods write sset commands as percentages, Stop kills the process,
 * and its exit is reported to the AudioChannel.
 */
using talratec.rdaa.log;
using talratec.rdaa.process;

namespace talratec.rdaa.sound
{
    public class VolumeMixerControl: ProcessWrapper
    {
        private AudioChannel m_AudioChannel;
        public VolumeMixerControl(AudioChannel audioChannel, ILogger logger):
            base("amixer", "-s", "", logger)
        {
            m_AudioChannel = audioChannel;
        }

        /// <summary>
        /// Example: 75 sends "sset Master 75%"; SetCaptureVolume does the same for the Capture
        /// control.
        /// </summary>
        public void SetPlaybackVolume(int volume) => this.WriteLine("sset Master {0}%", volume);

        public void SetCaptureVolume(int volume) => this.WriteLine("sset Capture {0}%", volume);

        public override void Stop()
        {
            this.Kill();
        }

        protected override void OnErrorLine(string line)
        {
        }

        protected override void OnExit()
        {
            this.logger.Log("VolumeMixerControl: exited");
            m_AudioChannel.OnVolumeMixerControlExited();
        }

        protected override void OnOutputLine(string line)
        {
        }
    }
}
