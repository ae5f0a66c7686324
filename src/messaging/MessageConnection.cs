/*
 * Base class for a message link over a connected TCP socket. Each message is a frame made of a
 * 2-byte little-endian length followed by the payload, which is encrypted with Rijndael once
 * UpgradeSecurity has been called. Subclasses react through OnOpen, OnMessage, OnClose and
 * OnError, and Start must be called once after construction to run OnOpen and begin reading.
 * Writes are encoded, framed and sent one at a time through a queue; reads collect bytes into one
 * buffer, cut out each complete frame, decode it and hand it to OnMessage, all on socket callback
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace talratec.rdaa.messaging
{
    public abstract class MessageConnection : IDisposable
    {
        private Socket m_TcpSocket;
        private Encoding m_Encoding;
        private RijndaelManaged m_RijndaelManaged;
        private ICryptoTransform m_Encryptor;
        private ICryptoTransform m_Decryptor;

        /// <summary>
        /// Holds received bytes from index 0, and m_ReceiveBufferPosition counts how many are
        /// valid, so a partial frame waits here for the next read.
        /// </summary>
        private byte[] m_ReceiveBuffer;
        private int m_ReceiveBufferPosition;
        private AsyncCallback OnReadCallBack;

        /// <summary>
        /// The queue object also serves as the lock for m_Transmitting.
        /// </summary>
        private Queue<byte[]> m_TransmitQueue;
        private bool m_Transmitting;
        private AsyncCallback OnWriteCallBack;
        /// <summary>
        /// A frame counts as received even when it cannot be decoded, while a send counts only when
        /// its completion reports success.
        /// </summary>
        protected int m_MessagesReceivedCount;
        protected DateTime m_LastMessageReceivedTime;
        protected int m_MessagesSentCount;
        protected DateTime m_LastMessageSentTime;
        protected string LocalIPAddress { get; private set; }
        protected DateTime CreationTime { get; private set; }

        /// <summary>
        /// Read from the socket on each call, unlike LocalIPAddress, which is captured once in the
        /// constructor.
        /// </summary>
        public string LocalIP => (m_TcpSocket.LocalEndPoint as System.Net.IPEndPoint).Address.ToString();

        /// <summary>
        /// Guards only Dispose, so a second Dispose call does nothing.
        /// </summary>
        private object m_Lock;
        private bool m_Disposed;

        public MessageConnection(Socket tcpSocket, Encoding encoding)
        {
            m_Encoding = encoding;
            // 65537 bytes, the largest frame: a 2-byte length prefix and the 65535-byte payload it
            // can state.
            m_ReceiveBuffer = new byte[ushort.MaxValue + 2];
            m_ReceiveBufferPosition = 0;
            OnReadCallBack = new AsyncCallback(OnRead);

            m_TransmitQueue = new Queue<byte[]>();
            m_Transmitting = false;
            OnWriteCallBack = new AsyncCallback(OnWrite);

            m_TcpSocket = tcpSocket;

            m_MessagesReceivedCount = 0;
            m_MessagesSentCount = 0;

            m_Lock = new object();
            m_Disposed = false;

            // The socket must already have an IP local endpoint; otherwise the as-cast yields null
            // and this line throws.
            LocalIPAddress = (m_TcpSocket.LocalEndPoint as System.Net.IPEndPoint).Address.ToString();
            CreationTime = DateTime.Now;
        }

        public void Start()
        {
            // OnOpen finishes before the first receive is armed, so no OnMessage can arrive before
            // it.
            OnOpen();
            m_TcpSocket.BeginReceive(m_ReceiveBuffer, m_ReceiveBufferPosition, 2048, SocketFlags.None, OnReadCallBack, null);
        }

        protected virtual void OnMessage(Message message)
        {

        }
        protected virtual void OnClose()
        {

        }
        protected virtual void OnOpen()
        {

        }
        protected virtual void OnError(string errorMessage)
        {
            RDAA.logger.Log("MessageConnection OnError: {0}", errorMessage);
        }

        /// <summary>
        /// Socket errors are swallowed and OnClose is then called; m_Disposed is not set and the
        /// cipher is not released, both of which Dispose does.
        /// </summary>
        protected void Close()
        {
            if (m_Disposed)
                return;

            try
            {
                m_TcpSocket?.Shutdown(SocketShutdown.Both);
                m_TcpSocket?.Close();
            }
            catch (Exception) { }

            OnClose();
        }
        /// <summary>
        /// A null argument changes nothing. The encryptor and decryptor come from the same
        /// instance, so both ends must share key and IV; the switch applies to Writes made after it
        /// and to every frame decoded after it, including bytes already buffered.
        /// </summary>
        protected void UpgradeSecurity(RijndaelManaged rijndaelManaged)
        {
            if (rijndaelManaged != null)
            {
                m_RijndaelManaged = rijndaelManaged;
                m_Encryptor = m_RijndaelManaged.CreateEncryptor();
                m_Decryptor = m_RijndaelManaged.CreateDecryptor();
            }
        }

        protected void Write(string format, params object[] arguments)
        {
            Write(string.Format(format, arguments));
        }
        protected void Write(string message)
        {
            if (m_Disposed)
                return;

            // The receiver reads only two length bytes, so an encoded payload must stay within
            // 65535 bytes.
            byte[] messageBinary = EncryptMessage(message);
            byte[] frame = new byte[messageBinary.Length + 2];
            // Low byte first: a 300-byte payload (0x012C) gives frame[0] = 0x2C and frame[1] =
            // 0x01.
            frame[0] = (byte)(messageBinary.Length & 0xFF);
            frame[1] = (byte)(messageBinary.Length >> 8);

            Buffer.BlockCopy(messageBinary, 0, frame, 2, messageBinary.Length);

            lock (m_TransmitQueue)
            {
                // Only one BeginSend is outstanding at a time: m_Transmitting stays set until
                // OnWrite finds the queue empty. Later frames wait in the queue and OnWrite sends
                // them in order, so frames never interleave on the stream.
                if (!m_Transmitting)
                {
                    // If BeginSend throws, this frame is dropped, the flag is cleared so the next
                    // Write can send, and the error is reported.
                    try
                    {
                        m_Transmitting = true;
                        m_TcpSocket.BeginSend(frame, 0, frame.Length, SocketFlags.None, OnWriteCallBack, frame);
                        return;
                    }
                    catch (Exception e)
                    {
                        m_Transmitting = false;
                        OnError(e.ToString());
                    }
                } else
                {
                    m_TransmitQueue.Enqueue(frame);
                }
            }
        }

        private void OnWrite(IAsyncResult asyncResult)
        {
            try
            {
                m_TcpSocket.EndSend(asyncResult, out SocketError socketErrorCode);

                if (socketErrorCode == SocketError.Success)
                {
                    m_MessagesSentCount++;
                    m_LastMessageSentTime = DateTime.Now;

                    lock (m_TransmitQueue)
                    {
                        // The next queued frame is sent from this completion; with none left, the
                        // next Write sends at once. After a send error the queue is left untouched.
                        m_Transmitting = m_TransmitQueue.Count > 0;
                        if (m_Transmitting)
                        {
                            byte[] data = m_TransmitQueue.Dequeue();
                            m_TcpSocket.BeginSend(data, 0, data.Length, SocketFlags.None, OnWriteCallBack, data);
                        }
                    }
                }
                else
                {
                    // Clearing the flag lets the next Write start a new send.
                    lock (m_TransmitQueue) m_Transmitting = false;
                    OnError(string.Format("OnWrite : {0}", socketErrorCode.ToString()));
                }
            }
            catch (ObjectDisposedException)
            {
                //do nothing...
            }
            catch (Exception e)
            {
                lock (m_TransmitQueue) m_Transmitting = false;
                OnError(e.ToString());
            }
        }
        private void OnRead(IAsyncResult asyncResult)
        {
            try
            {
                int bytesRead = m_TcpSocket.EndReceive(asyncResult, out SocketError socketErrorCode);

                if (socketErrorCode == SocketError.Success)
                {
                    if (bytesRead > 0)
                    {
                        m_ReceiveBufferPosition += bytesRead;

                        // More than two bytes must be buffered before a length is read, and each
                        // pass handles one frame.
                        while (m_ReceiveBufferPosition > 2)
                        {
                            // Example: first bytes 0x2C, 0x01 give 300, so 302 bytes must be
                            // buffered before the frame is handled.
                            int messageLength = (m_ReceiveBuffer[1] << 8) + m_ReceiveBuffer[0];

                            if (m_ReceiveBufferPosition < (messageLength + 2))
                                break;

                            Message message = null;
                            try
                            {
                                message = DecryptMessage(m_ReceiveBuffer, 2, messageLength);
                            }
                            catch (Exception e)
                            {
                                // A frame that cannot be read is reported and dropped; the frames
                                // after it are read on.
                                OnError(e.ToString());
                            }

                            // keep possible next message in buffer for next loop  
                            Buffer.BlockCopy(m_ReceiveBuffer, (messageLength + 2), m_ReceiveBuffer, 0, (m_ReceiveBufferPosition - (messageLength + 2)));
                            // Example: with 350 bytes buffered and a 302-byte frame, the remaining
                            // 48 bytes move to the front and the position becomes 48.
                            m_ReceiveBufferPosition -= (messageLength + 2);

                            m_MessagesReceivedCount++;
                            m_LastMessageReceivedTime = DateTime.Now;
                            if (message != null)
                            {
                                // A handler that throws is reported, and the link reads on.
                                try
                                {
                                    OnMessage(message);
                                }
                                catch (Exception e)
                                {
                                    OnError(e.ToString());
                                }
                            }
                        }
                    }
                    else
                    {
                        // On TCP, a zero-byte read means the peer has closed its side: this side
                        // closes too, and receiving ends.
                        Close();
                        return;
                    }
                }
                else
                {
                    OnError(string.Format("socket read error {0}", socketErrorCode.ToString()));
                }

                // Reading is re-armed after every other callback, including the error paths. It
                // takes at most the room left after a partial frame.
                m_TcpSocket.BeginReceive(m_ReceiveBuffer, m_ReceiveBufferPosition, Math.Min(2048, m_ReceiveBuffer.Length - m_ReceiveBufferPosition), SocketFlags.None, OnReadCallBack, null);
            }
            catch (ObjectDisposedException)
            {
                //do nothing...
            }
            catch (Exception e)
            {
                OnError(e.ToString());
            }
        }

        /// <summary>
        /// Encodes with the connection's Encoding; before UpgradeSecurity the plain bytes are sent,
        /// and after it the whole message is encrypted in one final-block transform.
        /// </summary>
        private byte[] EncryptMessage(string message)
        {
            byte[] messageBinary = m_Encoding.GetBytes(message);

            if (m_Encryptor == null)
                return messageBinary;

            return m_Encryptor.TransformFinalBlock(messageBinary, 0, messageBinary.Length);
        }
        /// <summary>
        /// Without a decryptor, the Message is built from the buffer range itself; with one, it is
        /// built from the decrypted bytes.
        /// </summary>
        private Message DecryptMessage(byte[] data, int offset, int count)
        {
            if (m_Decryptor == null)
                return new Message(data, offset, count, m_Encoding);

            return new Message(m_Decryptor.TransformFinalBlock(data, offset, count), m_Encoding);
        }

        /// <summary>
        /// Under m_Lock, this releases the buffer, shuts the socket down and disposes the Rijndael
        /// object, ignoring errors, and sets m_Disposed last so that Write and Close return early
        /// afterwards. It does not call OnClose.
        /// </summary>
        public void Dispose()
        {
            lock (m_Lock)
            {
                if (m_Disposed)
                    return;

                m_ReceiveBuffer = null;

                try
                {
                    m_TcpSocket?.Shutdown(SocketShutdown.Both);
                    m_TcpSocket?.Close();
                }
                catch (Exception) { }

                if (m_RijndaelManaged != null)
                {
                    try { m_RijndaelManaged.Dispose(); }
                    catch (Exception) { }
                }

                m_Disposed = true;
            }
        }
    }
}
