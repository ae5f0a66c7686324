/*
 * Keeps the shields in service by address in one dictionary, and every access takes a lock on that
 * dictionary. Add builds each shield's RDDC link, heartbeat, audio channel and RDVA connector
 * around a per-shield logger, and the pool's audio ports are shared by all shields. Bulk
 * operations work on a snapshot of the addresses, so element methods run without holding the lock.
 * Exit first releases calls in progress, then removes and stops each shield.
 */
using System.Collections.Generic;
using System.Linq;
using talratec.rdaa.heartbeat;
using talratec.rdaa.log;
using talratec.rdaa.rddc;
using talratec.rdaa.shield;
using talratec.rdaa.sound;
using talratec.rdaa.video;

namespace talratec.rdaa.pool_shields_log_registrator
{
    /// <summary>
    /// The shields in service, by address.
    /// </summary>
    public class PoolShields
    {
        private readonly RDDCConnectionFactory rddcConnectionFactory;
        private readonly ILogger logger;
        /// <summary>
        /// One port pool serves every shield here, wrapped for use from several threads; ports are
        /// taken by address.
        /// </summary>
        private readonly IAudioChannelPortsPool audioChannelPortsPool = new ConcurrencyAudioChannelPortsPool(new AudioChannelPortsPool());
        private readonly Dictionary<int, PoolShieldsElement> elements = new Dictionary<int, PoolShieldsElement>();

        public PoolShields(RDDCConnectionFactory rddcConnectionFactory, ILogger logger)
        {
            this.rddcConnectionFactory = rddcConnectionFactory;
            this.logger = logger;
        }

        /// <summary>
        /// Builds the shield's parts; the RDDC link blocks until it is connected. Start the element
        /// to begin work.
        /// </summary>
        public void Add(int address, NewShieldAdapter shieldData, ShieldsController controller, string headUID)
        {
            // Each shield gets its own logger, carrying the head UID and its STM driver version.
            RDAPlusLogger shieldLogger = new RDAPlusLogger(shieldData, address, headUID, shieldData.HeartBeatSTMDriverVersion);
            RDDCConnection rddc = rddcConnectionFactory.CreateRDDCConnection(address, shieldData.AdapterUID, shieldData.RddcConfiguration, controller, shieldLogger);
            HeartbeatModule heartbeat = new HeartbeatModule(address, shieldData, rddc, shieldLogger);
            // Takes the RDDC link's LocalIP, so the link has to be created first.
            AudioChannel audioChannel = new AudioChannel(rddc.LocalIP, shieldData, audioChannelPortsPool.NextAudioChannelPorts(address), shieldLogger);
            // The RDVA connector reuses the shield's RDDC private key.
            RDVAConnector rdva = new RDVAConnector(shieldData.AdapterUID, shieldData.RddcConfiguration.PrivateKey, controller, shieldLogger);

            lock (elements)
            {
                // Only the finished element enters the pool, so lookups never see a half-built
                // shield.
                elements[address] = new PoolShieldsElement(shieldData, rddc, heartbeat, audioChannel, rdva, shieldLogger);
            }
        }

        public void Remove(int address)
        {
            PoolShieldsElement element;
            lock (elements)
            {
                // An unknown address returns quietly.
                if (!elements.Remove(address, out element))
                {
                    return;
                }
            }
            // Stopped outside the lock, so a slow shutdown doesn't hold up other pool calls.
            element.Stop();
        }

        /// <summary>
        /// Releases the calls in progress and stops every shield.
        /// </summary>
        public void Exit()
        {
            // Calls are released first, while the RDDC links are still open to carry the release;
            // Remove then disposes them.
            AllDrop();
            foreach (int shieldAddress in Addresses())
            {
                Remove(shieldAddress);
            }
        }

        public void AllDrop()
        {
            foreach (int shieldAddress in Addresses())
            {
                PoolShieldsElement element = Element(shieldAddress);
                lock (element.callID)
                {
                    if (!string.IsNullOrEmpty(element.callID))
                    {
                        LoggerShield(shieldAddress).Log("INTERCOM: DROP accepted call {0} released", element.callID);
                        // fromIntercom true sends release reason 99 to RDDC before the audio is
                        // torn down.
                        element.OnDrop(true);
                    }
                }
            }
        }

        public bool IsAddressExist(int address)
        {
            lock (elements)
            {
                return elements.ContainsKey(address);
            }
        }

        /// <summary>
        /// The address of the shield with this adapter UID, or -1.
        /// </summary>
        public int GetAddressExist(string adapterUID)
        {
            lock (elements)
            {
                // A linear scan; with several matches the first in dictionary order wins.
                foreach (KeyValuePair<int, PoolShieldsElement> element in elements)
                {
                    if (element.Value.shieldData.AdapterUID == adapterUID)
                    {
                        return element.Key;
                    }
                }
            }
            return -1;
        }

        public int GetNumbElementsInPool()
        {
            lock (elements)
            {
                return elements.Count;
            }
        }

        /// <summary>
        /// The shield's own logger, or the pool's for an address not in the pool.
        /// </summary>
        public ILogger LoggerShield(int address)
        {
            lock (elements)
            {
                return elements.TryGetValue(address, out PoolShieldsElement element) ? element.logger : logger;
            }
        }

        public PoolShieldsElement Element(int address)
        {
            lock (elements)
            {
                // Throws KeyNotFoundException for an address not in the pool.
                return elements[address];
            }
        }

        private List<int> Addresses()
        {
            lock (elements)
            {
                // A copy, so callers can iterate without the lock and even Remove along the way.
                return elements.Keys.ToList();
            }
        }
    }
}
