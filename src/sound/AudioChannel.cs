/*
 * Relays audio as UDP datagrams between a local process on loopback and a remote peer, and can
 * encrypt each datagram with a cipher built from a session key. Start runs the Do loop on a task.
 * Do strips the 7-byte ADTS header from local frames before sending them and builds a new header
 * for each remote payload before passing it to the local listening port. Connect sets the remote
 * endpoint, and Disconnect sets its port to 0, which stops outgoing traffic and logs the transfer
 * rates. Engage builds the cipher and starts the reader, writer and mixer helpers, and the exit
 * handlers relaunch these helpers while m_Restart is true. Disengage can clear that flag, and both
 * Disengage and Stop kill leftover audio processes by name.
 */
using talratec.rdaa;
using talratec.rdaa.audio.ffmpeg;
using talratec.rdaa.video;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace talratec.rdaa.sound
{
    /// <summary>
    /// Аудиоканал: пересылка звука между локальными сокетами и удаленной стороной
    /// </summary>
    public class AudioChannel
    {
        /// <summary>
        /// Ports used here: ffmpegPortRdaaTx is bound for local input, ffmpegPortRdaaRx receives
        /// decoded remote audio, and rdaaPortListen faces the remote peer.
        /// </summary>
        public AudioChannelPorts ChannelPorts { get; private set; }
        public IAudioConfiguration Configuration { get; private set; }
        /// <summary>
        /// Удаленный сокет аудиоканала
        /// </summary>
        private Socket m_RemoteSocket = null;
        /// <summary>
        /// Буфер для чтения данных из удаленного сокета
        /// </summary>
        private byte[] m_RemoteBuffer;
        /// <summary>
        /// Удаленная конечная точка
        /// </summary>
        private IPEndPoint m_RemoteEP = null;
        /// <summary>
        /// Локальный сокет аудиоканала
        /// </summary>
        private Socket m_LocalSocket = null;
        /// <summary>
        /// Буфер для чтения данных из локального сокета
        /// </summary>
        private byte[] m_LocalBuffer;
        /// <summary>
        /// Loopback destination for remote audio after its ADTS header is rebuilt; its port is
        /// ffmpegPortRdaaRx.
        /// </summary>
        private IPEndPoint m_ListeningLocalEP = null;
        private SoundWriter m_SoundWriter = null;
        private SoundReader m_SoundReader = null;
        /// <summary>
        /// Управление громкостью
        /// </summary>
        public VolumeMixerControl m_VolumeMixerControl = null;
        /// <summary>
        /// When true, each exit handler starts a new helper instead of clearing the reference;
        /// Engage and Connect set it, and Disengage sets it from its argument.
        /// </summary>
        private bool m_Restart = false;
        /// <summary>
        /// Traffic counters for the current connection; Connect resets them, and Disconnect logs
        /// them before resetting them.
        /// </summary>
        private long m_BytesSent = 0;
        private long m_BytesReceived = 0;
        private long m_SendErrorCount = 0;
        private long m_ReceiveErrorCount = 0;
        /// <summary>
        /// Moment Connect ran; Disconnect divides the byte counters by the seconds elapsed since
        /// then.
        /// </summary>
        private DateTime m_AudioChannelRemoteSideSet = DateTime.MinValue;
        private Queue<byte[]> m_Packets = null;
        public bool m_SoundReaderSilence = false;
        public bool m_SoundWriterSilence = false;
        /// <summary>
        /// Compared in AdjustVolume, where only their order matters, not their exact values.
        /// </summary>
        public int m_SoundReaderVolume = 50;
        public int m_SoundWriterVolume = 50;
        private bool m_Stopped = false;
        private bool m_PTTModeIsSupported = false;
        /// <summary>
        /// Last time a 4-byte signature starting 55 AA arrived from the peer; in PTT mode local
        /// audio is held back until AudioPTTPause milliseconds have passed since then.
        /// </summary>
        private DateTime m_RemoteMicOnTime = DateTime.Now;

        /// <summary>
        /// Timeout in microseconds for each Socket.Poll in Do: 5 ms here, 10 ms after Connect and
        /// 100 ms after Disconnect; an idle pass polls both sockets, so it can wait up to twice
        /// this value.
        /// </summary>
        private int m_PollTime = 5000;

        /// <summary>
        /// Класс шифрования
        /// </summary>
        private RijndaelManaged m_RijndaelManaged = null;

        /// <summary>
        /// Энкриптор
        /// </summary>
        private ICryptoTransform m_Encryptor = null;

        /// <summary>
        /// Декриптор
        /// </summary>
        private ICryptoTransform m_Decryptor = null;

        private readonly log.ILogger logger;

        public AudioChannel(string localIPAddress, IAudioConfiguration audioConfiguration, AudioChannelPorts channelPorts, log.ILogger logger)
        {
            ChannelPorts = channelPorts;
            Configuration = audioConfiguration;
            m_LocalSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_RemoteSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Remote audio is forwarded to this loopback port; no socket is bound to it here.
            m_ListeningLocalEP = new IPEndPoint(IPAddress.Parse("127.0.0.1"), channelPorts.ffmpegPortRdaaRx);
            // Port 0 marks the channel as unconnected, so Do sends nothing until Connect sets a
            // peer.
            m_RemoteEP = new IPEndPoint(IPAddress.Loopback, 0);
            try
            {
                // Local audio frames from the loopback process arrive on this port.
                m_LocalSocket.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.1"), channelPorts.ffmpegPortRdaaTx));
                // Bound to the given local address; this one socket both sends to and receives
                // from the peer.
                m_RemoteSocket.Bind(new IPEndPoint(IPAddress.Parse(localIPAddress), channelPorts.rdaaPortListen));
            }
            catch (Exception)
            {
                // A channel that cannot bind keeps neither socket.
                m_LocalSocket.Close();
                m_RemoteSocket.Close();
                throw;
            }
            // 64 KiB is larger than any UDP datagram, so a single Receive never truncates one.
            m_LocalBuffer = new byte[65536];
            m_RemoteBuffer = new byte[65536];
            m_Packets = new Queue<byte[]>();
            m_SoundReaderSilence = false;
            m_SoundReaderSilence = false;
            m_Restart = false;
            m_RemoteMicOnTime = DateTime.Now;
            m_PollTime = 5000;
            m_RijndaelManaged = null;

            this.logger = logger;
        }

        /// <summary>
        /// Закрытие сокетов
        /// </summary>
        public void CloseConnections()
        {
            // Closing the sockets does not end the Do loop; only Stop does that.
            m_LocalSocket.Close();
            m_RemoteSocket.Close();
        }

        /// <summary>
        /// Подключение к удаленной стороне
        /// </summary>
        public void Connect(string address, int port, bool PTTModeIsSupported)
        {
            m_BytesReceived = 0;
            m_BytesSent = 0;
            m_ReceiveErrorCount = 0;
            m_SendErrorCount = 0;
            m_PTTModeIsSupported = PTTModeIsSupported;
            m_Restart = true;
            // Backdates the last mic-on time by AudioPTTPause so the PTT hold-off has already run
            // out when the connection starts, and local audio flows at once.
            m_RemoteMicOnTime = DateTime.Now - TimeSpan.FromMilliseconds(Configuration.AudioPTTPause);
            // IPAddress.Parse throws on a malformed address, after the counters and flags above
            // have already been reset.
            m_RemoteEP = new IPEndPoint(IPAddress.Parse(address), port);
            logger.Log("AudioChannel: remote party {0}:{1}", address, port);
            m_AudioChannelRemoteSideSet = DateTime.Now;
            m_PollTime = 10000;
        }

        /// <summary>
        /// Отключение от удаленной стороны
        /// </summary>
        public void Disconnect()
        {
            // Port 0 stops Do from sending; incoming datagrams are still relayed to the local
            // port.
            m_RemoteEP.Port = 0;
            double deltaSec = (DateTime.Now - m_AudioChannelRemoteSideSet).TotalSeconds;
            double kbpsRX = 0, kbpsTX = 0;
            // Guards the division; for example, 2,560,000 bytes received over 100 s gives 25.000
            // KiB/s.
            if (deltaSec > 0)
            {
                kbpsRX = m_BytesReceived / deltaSec / 1024;
                kbpsTX = m_BytesSent / deltaSec / 1024;
            }
            m_PollTime = 100000;
            logger.Log("AudioChannel: disconneted from remote party. RX: {0} / {1:0.000} / {2} TX: {3} / {4:0.000} / {5}", m_BytesReceived, kbpsRX, m_ReceiveErrorCount, m_BytesSent, kbpsTX, m_SendErrorCount);
            m_BytesReceived = 0;
            m_BytesSent = 0;
            m_ReceiveErrorCount = 0;
            m_SendErrorCount = 0;
        }

        /// <summary>
        /// Запуск записи, воспроизведения и управления громкостью
        /// </summary>
        public void Engage(string sessionKey)
        {
            // Set before the helpers start so that any helper that exits early is relaunched.
            m_Restart = true;
            // A cipher from an earlier session is released first; a failing Dispose is ignored so
            // the new session can still start.
            if (m_RijndaelManaged != null)
            {
                try
                {
                    m_RijndaelManaged.Dispose();
                }
                catch (Exception)
                {
                }
                m_RijndaelManaged = null;
            }
            m_Encryptor = null;
            m_Decryptor = null;
            // A session key of "0" means plain datagrams; any other key is passed as both
            // arguments to RDAA.CreateRijndaelManaged.
            if (!"0".Equals(sessionKey))
            {
                m_RijndaelManaged = RDAA.CreateRijndaelManaged(sessionKey, sessionKey);
                m_Encryptor = m_RijndaelManaged.CreateEncryptor();
                m_Decryptor = m_RijndaelManaged.CreateDecryptor();
            }

            // Each helper receives this channel; while m_Restart holds, the exit handlers below
            // replace a helper that exits.
            m_SoundReader = new SoundReader(this, logger);
            m_SoundReader.Start();
            m_SoundWriter = new SoundWriter(this, logger);
            m_SoundWriter.Start();
            m_VolumeMixerControl = new VolumeMixerControl(this, logger);
            m_VolumeMixerControl.Start();
        }

        /// <summary>
        /// Остановка звуковых процессов
        /// </summary>
        public void Disengage(bool restart = false)
        {
            // With the default false, the exit handlers drop the helpers instead of relaunching
            // them.
            m_Restart = restart;
            if (m_RijndaelManaged != null)
            {
                m_RijndaelManaged.Dispose();
                m_RijndaelManaged = null;
                // The encryptor and decryptor exist whenever the cipher does, because Engage
                // creates all three together.
                m_Encryptor.Dispose();
                m_Decryptor.Dispose();
                m_Encryptor = null;
                m_Decryptor = null;
            }
            // Kills leftover audio tools whose names start with one of the listed prefixes,
            // ignoring case; ffmpeg instances are killed only when
            // RTSPProxyChannel.CheckProcessByID returns false for their id.
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                // An error on one process, such as one that has already exited, is ignored so the
                // sweep continues.
                try
                {
                    if (process.ProcessName.ToLowerInvariant().StartsWith("aplay") ||
                        process.ProcessName.ToLowerInvariant().StartsWith("arecord") ||
                        process.ProcessName.ToLowerInvariant().StartsWith("amixer") ||
                        process.ProcessName.ToLowerInvariant().StartsWith("playback") ||
                        process.ProcessName.ToLowerInvariant().StartsWith("record"))
                    {
                        process.Kill();
                    }
                    else if (process.ProcessName.ToLowerInvariant().StartsWith("ffmpeg"))
                    {
                        if (!RTSPProxyChannel.CheckProcessByID(process.Id))
                        {
                            process.Kill();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Запуск аудиоканала
        /// </summary>
        public void Start()
        {
            m_Stopped = false;
            // Do runs on a thread-pool task until m_Stopped is set, and Start does not wait for
            // it.
            Task.Factory.StartNew(() => Do());
        }

        /// <summary>
        /// Stops the helpers, lets Do end after its current pass, then kills the same tools as
        /// Disengage except those with the playback and record prefixes; m_Restart is left
        /// unchanged.
        /// </summary>
        public void Stop()
        {
            m_SoundReader?.Stop();
            m_SoundWriter?.Stop();
            m_VolumeMixerControl?.Stop();
            m_Stopped = true;
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                try
                {
                    if (process.ProcessName.ToLowerInvariant().StartsWith("aplay") ||
                        process.ProcessName.ToLowerInvariant().StartsWith("arecord") ||
                        process.ProcessName.ToLowerInvariant().StartsWith("amixer"))
                    {
                        process.Kill();
                    }
                    else if (process.ProcessName.ToLowerInvariant().StartsWith("ffmpeg"))
                    {
                        if (!RTSPProxyChannel.CheckProcessByID(process.Id))
                        {
                            process.Kill();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Обработчик завершения записи
        /// </summary>
        public void OnSoundReaderExited()
        {
            logger.Log("OnSoundReaderExited, restart = {0}", m_Restart);

            // While the channel is engaged a new reader replaces the exited one; otherwise the
            // reference is cleared, so the null check in Stop skips it.
            if (m_Restart)
            {
                m_SoundReader = new SoundReader(this, logger);
                m_SoundReader.Start();
            }
            else
            {
                m_SoundReader = null;
            }
        }

        /// <summary>
        /// Обработчик завершения воспроизведения
        /// </summary>
        public void OnSoundWriterExited()
        {
            logger.Log("OnSoundWriterExited, restart = {0}", m_Restart);

            if (m_Restart)
            {
                m_SoundWriter = new SoundWriter(this, logger);
                m_SoundWriter.Start();
            }
            else
            {
                m_SoundWriter = null;
            }
        }

        /// <summary>
        /// Follows the same relaunch rule as the reader and writer, but logs nothing.
        /// </summary>
        public void OnVolumeMixerControlExited()
        {
            if (m_Restart)
            {
                m_VolumeMixerControl = new VolumeMixerControl(this, logger);
                m_VolumeMixerControl.Start();
            }
            else
            {
                m_VolumeMixerControl = null;
            }
        }

        public void SetSoundReaderFilterCommand(string filterCommand)
        {
            // A reader must exist, which means Engage has run; "c" is sent first and the filter
            // command follows through WriteLine.
            m_SoundReader.Write("c");
            m_SoundReader.WriteLine(filterCommand);
        }

        public void AdjustVolume()
        {
            // Only the order of the two volumes matters: for example, 70 against 50 sets capture
            // to 0 and playback to 100, and equal values change nothing. The ?. operator skips the
            // calls when no mixer is running.
            if (m_SoundReaderVolume > m_SoundWriterVolume)
            {
                // А-локальный дом Б-удаленный дом
                m_VolumeMixerControl?.SetCaptureVolume(0);  // громкость микрофона дома Б 0%
                m_VolumeMixerControl?.SetPlaybackVolume(100);  // громкость динамика дома Б 100%
            }
            else if (m_SoundReaderVolume < m_SoundWriterVolume)
            {
                // Б-локальный дом А-удаленный дом
                m_VolumeMixerControl?.SetCaptureVolume(100);  // громкость микрофона дома Б 100%
                m_VolumeMixerControl?.SetPlaybackVolume(0);   // громкость динамика дома Б 0%
            }
        }

        private int m_LastSoundReaderVolume = 0;
        private int m_LastSoundWriterVolume = 0;
        public void UpdateSoundReaderVolume(int volume)
        {
            if (m_LastSoundReaderVolume != volume)
            {
                m_LastSoundReaderVolume = volume;
            }

        }
        public void UpdateSoundWriterVolume(int volume)
        {
            if (m_LastSoundWriterVolume != volume)
            {
                m_LastSoundWriterVolume = volume;
            }
        }

        /// <summary>
        /// Пересылка пакетов между локальным и удаленным сокетами
        /// </summary>
        private void Do()
        {
            // Sent in place of audio while PTT holds local audio back, so the peer still gets one
            // datagram for each frame.
            byte[] PTTOffSignature = new byte[] { 0xAA, 0x55, 0x00, 0x00 };
            while (!m_Stopped)
            {
                try
                {
                    // A local frame is sent only if it starts with the 12-bit ADTS sync word (0xFF
                    // followed by a high nibble of 0xF) and a peer port is set.
                    if (m_LocalSocket.Poll(m_PollTime, SelectMode.SelectRead))
                    {
                        int length = m_LocalSocket.Receive(m_LocalBuffer, SocketFlags.None);
                        if (length > 0 && m_LocalBuffer[0] == 0xFF && (m_LocalBuffer[1] & 0xF0) == 0xF0 && m_RemoteEP.Port != 0)
                        {
                            byte[] packet = PTTOffSignature;
                            // Real audio goes out when PTT mode is off, when the peer lacks PTT
                            // support, or when more than AudioPTTPause ms have passed since the
                            // peer's last mic-on signature; otherwise the signature is sent
                            // instead.
                            if (!Configuration.AudioPTTMode || (Configuration.AudioPTTMode && !m_PTTModeIsSupported) || (DateTime.Now - m_RemoteMicOnTime).TotalMilliseconds > Configuration.AudioPTTPause)
                            {
                                // Drops the 7-byte ADTS header, so a 207-byte frame sends 200
                                // payload bytes; the receiving side rebuilds the header.
                                byte[] bytes = new byte[length - 7];
                                System.Buffer.BlockCopy(m_LocalBuffer, 7, bytes, 0, length - 7);
                                packet = bytes;
                            }
                            if (m_Encryptor != null)
                            {
                                // Each datagram is encrypted as a complete message, so the peer
                                // can decrypt each one on its own.
                                packet = m_Encryptor.TransformFinalBlock(packet, 0, packet.Length);
                            }
                            // Counts the bytes actually sent, including any cipher padding; any
                            // exception in this half counts as a send error, and the loop goes on
                            // to the receive half.
                            m_BytesSent += m_RemoteSocket.SendTo(packet, SocketFlags.None, m_RemoteEP);
                        }
                    }
                }
                catch (Exception)
                {
                    m_SendErrorCount++;
               }
                try
                {
                    if (m_RemoteSocket.Poll(m_PollTime, SelectMode.SelectRead))
                    {
                        int length = m_RemoteSocket.Receive(m_RemoteBuffer, SocketFlags.None);
                        byte[] remotebuffer;
                        int decodedLength;
                        if (m_Decryptor != null)
                        {
                            // A datagram that fails to decrypt throws, is dropped and counts as a
                            // receive error.
                            remotebuffer = m_Decryptor.TransformFinalBlock(m_RemoteBuffer, 0, length);
                            decodedLength = remotebuffer.Length;
                        }
                        else
                        {
                            remotebuffer = m_RemoteBuffer;
                            decodedLength = length;
                        }
                        bool isPTTSignature = false;
                        // In PTT mode, a 4-byte payload starting 55 AA refreshes the peer's mic-on
                        // time, and the pattern 00 D0 00 07 is also absorbed; neither is forwarded
                        // or counted.
                        if (decodedLength == 4 && Configuration.AudioPTTMode)
                        {
                            if (remotebuffer[0] == 0x55 && remotebuffer[1] == 0xAA)
                            {
                                m_RemoteMicOnTime = DateTime.Now;
                                isPTTSignature = true;
                            }
                            else if (remotebuffer[0] == 0x00 && remotebuffer[1] == 0xd0 && remotebuffer[2] == 0x00 && remotebuffer[3] == 0x07)
                            {
                                isPTTSignature = true;
                            }
                        }
                        if (!isPTTSignature)
                        {
                            // Counts the received length as it was before decryption.
                            m_BytesReceived += length;
                            if (decodedLength > 0)
                            {
                                // Reserves 7 bytes at the front for the ADTS header, whose length
                                // field covers both the header and the payload.
                                byte[] remotebuffer2 = new byte[decodedLength + 7];
                                System.Buffer.BlockCopy(remotebuffer, 0, remotebuffer2, 7, decodedLength);
                                CreateADTSHeader(remotebuffer2, decodedLength + 7);
                                m_LocalSocket.SendTo(remotebuffer2, SocketFlags.None, m_ListeningLocalEP);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    m_ReceiveErrorCount++;
                }
            }
        }

        /// <summary>
        /// Writes a 7-byte ADTS header without CRC into the start of packet, with the 13-bit frame
        /// length split across bytes 3 to 5. For example, packetLength 207 gives FF F1 50 40 19 FF
        /// FC: 207&gt;&gt;11 = 0 goes into byte 3, (207 &amp; 0x7FF)&gt;&gt;3 = 25 (0x19) into byte
        /// 4, and ((207 &amp; 7)&lt;&lt;5) + 0x1F = 255 into byte 5.
        /// </summary>
        private void CreateADTSHeader(byte[] packet, int packetLength)
        {
            int Profile = 2;  // AAC LC
            int ChannelConfiguration = 1;  //MPEG-4 Audio Channel Configuration. 1 Channel front-center
            int SamplingIndex = 4;  //44100 Hz
            // fill in ADTS data
            packet[0] = 0xFF;
            packet[1] = 0xF1;
            // The profile is stored minus one, so AAC LC (2) becomes 1 in the top two bits,
            // followed by the sampling index and the high bit of the channel configuration.
            packet[2] = (byte)(((Profile - 1) << 6) + (SamplingIndex << 2) + (ChannelConfiguration >> 2));
            packet[3] = (byte)(((ChannelConfiguration & 3) << 6) + (packetLength >> 11));
            packet[4] = (byte)((packetLength & 0x7FF) >> 3);
            // 0x1F here and 0xFC in the next byte set every buffer-fullness bit to one and mark
            // the frame as holding a single raw data block.
            packet[5] = (byte)(((packetLength & 7) << 5) + 0x1F);
            packet[6] = 0xFC;
        }
    }
}
