/*
 * Opens an IPv4 TCP socket to the configured RDDC host and port, retrying without limit until
 * connected, and wraps it in an RDDCConnection that uses UTF-8. Every attempt blocks the calling
 * thread: Connect waits 4000 ms before each try, and CreateConnection waits 5000 ms after a
 * failure and then asks Connect for a further 5000 ms delay.
 */
using talratec.rdaa.configuration;
using talratec.rdaa.log;
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace talratec.rdaa.rddc
{
    public class RDDCConnectionFactory
    {
        public RDDCConnectionFactory()
        {
        }

        public RDDCConnection CreateRDDCConnection(int shieldAddress, string shieldUID, RDDCConfiguration configuration, IRDNPListener listener, ILogger logger, int delay = 0)
        {

            var connection = CreateConnection(configuration, logger, delay);
            return new RDDCConnection(shieldAddress, shieldUID, connection, Encoding.UTF8, configuration, listener);
        }


        private Socket Connect(RDDCConfiguration configuration, ILogger logger, int delay = 0)
        {
            var connection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            var address = configuration.RDDCHost;
            // A port that is not a decimal integer makes Int32.Parse throw before any attempt.
            int port = Int32.Parse(configuration.RDDCPort);
            if (delay == 0)
            {
                logger.Log("NETWORK: connecting {0}:{1}", address, port);
                Thread.Sleep(4000);
                try
                {
                    // Wait turns the asynchronous connect into a blocking one; its failure arrives
                    // wrapped in an AggregateException.
                    connection.ConnectAsync(address, port).Wait();
                }
                catch (AggregateException e)
                {
                    // A failed connect's socket is released and comes back unconnected;
                    // CreateConnection tries again.
                    logger.Log("NETWORK: connect {0}:{1} error ({2})", address, port, e.InnerException?.Message);
                    connection.Dispose();
                }
                return connection;
            }
            else
            {
                logger.Log("NETWORK: connect scheduled at {0} ({1} ms)", DateTime.Now.AddMilliseconds(delay).ToString("dd-MM-yyyy hh:mm:ss,fff"), delay);
                Thread.Sleep(delay);
                // The attempt after the delay makes its own socket.
                connection.Dispose();
                // Recurses with delay 0, so a delayed attempt waits delay plus 4000 ms: 9000 ms
                // for the 5000 ms retries.
                return Connect(configuration, logger);
            }

        }

        private Socket CreateConnection(RDDCConfiguration configuration, ILogger logger, int delay = 0)
        {
            var failedAttempts = 0;
            var connection = Connect(configuration, logger, delay);
            // A failed Connect returns an unconnected socket, so the loop runs again; counting the
            // waits, each retry starts about 14 s after a failure: 5000 + 5000 + 4000 ms.
            while (!connection.Connected)
            {
                try
                {
                    // Shutdown throws on a socket that is not connected or already disposed, so
                    // the cleanup sits in a try that ignores errors.
                    if (connection != null)
                    {
                        connection.Shutdown(SocketShutdown.Both);
                        connection.Close();
                        connection.Dispose();
                    }
                }
                catch (Exception)
                {
                }
                Thread.Sleep(5000);
                failedAttempts++;
                logger.Log("NETWORK: failed {0}:{1} ({2})", configuration.RDDCHost, configuration.RDDCPort, failedAttempts);
                connection = Connect(configuration, logger, 5000);

            }
            logger.Log("NETWORK: connected {0}:{1} local IP : {2}", ((connection.RemoteEndPoint) as System.Net.IPEndPoint).Address, ((connection.RemoteEndPoint) as System.Net.IPEndPoint).Port, ((connection.LocalEndPoint) as System.Net.IPEndPoint).Address);
            return connection;
        }
    }
}
