/*
 * Wraps the "stream" utility as a managed process: Stop asks it to quit by writing "q" and logs
 * that it did so, output and error lines are ignored, and its exit is only logged.
 */
using talratec.rdaa;
using talratec.rdaa.process;
using talratec.rdaa.sound;

namespace talratec.rdaa.sound
{
    /// <summary>
    /// Обертка процесса утилиты stream
    /// </summary>
    public class AudioChannelHelper : ProcessWrapper
    {
        public AudioChannelHelper() : base("stream", "", ".")
        {
        }

        /// <summary>
        /// Sends the quit signal only and does not wait for the process to exit.
        /// </summary>
        public override void Stop()
        {
            // "q" - завершить stream
            Write("q");

            logger.Log("AudioChannelHelper: stop signaled");
        }

        protected override void OnOutputLine(string line)
        {
        }

        protected override void OnErrorLine(string line)
        {
        }

        protected override void OnExit()
        {
            logger.Log("AudioChannelHelper: exited");
        }
    }
}
