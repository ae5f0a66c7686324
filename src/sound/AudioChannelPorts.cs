/*
 * Derives the UDP ports for one channel from a shield address: each address gets its own listen
 * port plus a pair of ports based at 20102 and another pair based at 20002.
 * ConcurrencyAudioChannelPortsPool wraps any pool and makes its calls one at a time under a lock.
 * The mapping keeps no state, so the same address yields the same ports on each call.
 */
namespace talratec.rdaa.sound
{
    public class AudioChannelPorts
    {
        public int ffmpegPortRdaaRx { get; private set; }
        public int ffmpegPortRdaaTx { get; private set; }
        public int ffmpegPortDriverRx { get; private set; }
        public int ffmpegPortDriverTx { get; private set; }
        public int rdaaPortListen { get; private set; }

        internal AudioChannelPorts(int rdaaPortListen, int ffmpegPortRdaaRx, int ffmpegPortRdaaTx, int ffmpegPortDriverRx, int ffmpegPortDriverTx)
        {
            this.rdaaPortListen = rdaaPortListen;
            this.ffmpegPortRdaaRx = ffmpegPortRdaaRx;
            this.ffmpegPortRdaaTx = ffmpegPortRdaaTx;
            this.ffmpegPortDriverRx = ffmpegPortDriverRx;
            this.ffmpegPortDriverTx = ffmpegPortDriverTx;
        }
    }

    public class AudioChannelPortsPool : IAudioChannelPortsPool
    {
        private static int ffmpegPortBase = 20002;
        private static int audioChannelPortBase = 10001;

        /// <summary>
        /// For example, shieldAddress 3 gives listen 10004, RdaaRx 20108, RdaaTx 20109, DriverRx
        /// 20009 and DriverTx 20008.
        /// </summary>
        public AudioChannelPorts NextAudioChannelPorts(int shieldAddress)
        {
            return new AudioChannelPorts(audioChannelPortBase + shieldAddress,
                    ffmpegPortBase + 100 + shieldAddress * 2, 
                    ffmpegPortBase + 100 + shieldAddress * 2 + 1, 
                    ffmpegPortBase + shieldAddress * 2 + 1, 
                    ffmpegPortBase + shieldAddress * 2
                );
        }
    }

    public class ConcurrencyAudioChannelPortsPool : IAudioChannelPortsPool
    {
        private readonly IAudioChannelPortsPool decorated;
        private object lockObject = new object();
        public ConcurrencyAudioChannelPortsPool(IAudioChannelPortsPool decorated)
        {
            this.decorated = decorated;
        }

   		public AudioChannelPorts NextAudioChannelPorts(int address)
   		{
            // Lets only one thread at a time call into the wrapped pool.
            lock (lockObject)
            {
                return decorated.NextAudioChannelPorts(address);
            }
   		}
    }
}
