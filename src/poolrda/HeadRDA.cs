/*
 * Acts as the adapter-level RDA endpoint. Registration polls the RDBA service until it returns a
 * host, port and private key, then opens the RDDC connection and a heartbeat module, and Start
 * runs both. Shield address -1 and "*" for version and type fields are passed in the registration,
 * connection, logging and version calls. As the RDDC listener it mostly logs incoming commands:
 * OnConfigure can change HeartBeatPeriod, the class passes itself to the heartbeat module, and
 * OnHeartBeat refreshes the module's response time. Registration must run before Start,
 * OnHeartBeat and OnRDDCConnectionClosed, since these use what it creates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using talratec.rdaa.network;
using talratec.rdaa.configuration;
using talratec.rdaa.rddc;
using talratec.rdaa.heartbeat;
using talratec.rdaa.log;
using System.Net.NetworkInformation;
using talratec.rdaa.messaging;
using talratec.rdaa.shield;

namespace talratec.rdaa.poolrda
{
    public class HeadRDA : IHeartbeatConfiguration, IRDNPListener
    {
        /// <summary>
        /// Gives the logger the adapter UID and "*" for every other text field; its two flags have
        /// no setter and stay false.
        /// </summary>
        private readonly PseudoShieldInfo pseudoShieldInfo;
        private readonly RDAPlusLogger rdaPlusLogger;
        private readonly ILogger mainLogger;

        /// <summary>
        /// Both this and heartbeat stay null until Registration succeeds; Start checks only this
        /// one.
        /// </summary>
        private RDDCConnection rddc;

        private HeartbeatModule heartbeat;
        private readonly string UID;

        public string AdapterUID => UID;

        public string RDVIVersion => "*";

        public string IntercomType => "*";

        /// <summary>
        /// Starts at 120 and is replaced only by a parsable value in OnConfigure.
        /// </summary>
        public double HeartBeatPeriod { get; set; } = 120;

        public string HeartBeatSTMDriverVersion { get; set; } = "*";

        public HeadRDA(string UID, ILogger mainLogger)
        {
            pseudoShieldInfo = new PseudoShieldInfo(UID);
            this.UID = UID;
            this.mainLogger = mainLogger;
            rdaPlusLogger = new RDAPlusLogger(pseudoShieldInfo, -1, this.UID, "*");
            rddc = null;
            heartbeat = null;
        }

        class PseudoShieldInfo : ILoggerShieldInfo
        {
            public string ChipID { get; } = "*";
            public string ShieldVersion { get; } = "*";
            public string ShieldRevision { get; } = "*";
            public string RDVIVersion { get; } = "*";
            public string IntercomType { get; } = "*";
            public string AdapterUID { get; }

            public PseudoShieldInfo(string UID)
            {
                AdapterUID = UID;
            }

            public bool IsShield3x { get; }

            public bool IsShieldMulti { get; }
        }

        /// <summary>
        /// Blocks the calling thread until a usable configuration comes back, retrying every 5000
        /// ms with no limit; each retry calls Register again instead of rechecking the same result.
        /// </summary>
        public void Registration(RDBAService rdba, RDDCConnectionFactory rddcConnectionFactory)
        {
            RDDCConfiguration configuration;

            while (true)
            {
                configuration = rdba.Register(AdapterUID, -1);
                if (configuration.RDDCHost == null)
                {
                    // Не установлена переменная окружения rdda.service.override.env      ====>   Environment=RDDC_HOST_ADDRESS=???.???.???.???:6250
                    mainLogger.Log("RDAA: {0}: RDDC_HOST_ADDRESS is not set. Repeated registration RDA Head", AdapterUID);
                    System.Threading.Thread.Sleep(5000);

                    continue;
                }

                if (configuration.RDDCPort == null)
                {
                    // Не установлена переменная окружения rdda.service.override.env      ====>   Environment=RDDC_HOST_PORT=6250
                    mainLogger.Log("RDAA: {0}: RDDC_HOST_PORT is not set. Repeated registration RDA Head", AdapterUID);
                    System.Threading.Thread.Sleep(5000);
                    continue;
                }

                if (configuration.PrivateKey == null)
                {
                    // Не установлена переменная окружения rdda.service.override.env      ====>   Environment=RDDC_KEY=<key>
                    mainLogger.Log("RDAA: {0}: Private key is not defined. Repeated registration RDA Head", AdapterUID);
                    System.Threading.Thread.Sleep(5000);
                    continue;
                }

                // Reached only when host, port and private key are all non-null.
                break;
            }

            // The factory itself blocks until the TCP connection is up, so Registration returns
            // only once connected.
            rddc = rddcConnectionFactory.CreateRDDCConnection(-1, UID, configuration, this, rdaPlusLogger);
            heartbeat = new HeartbeatModule(-1, this, rddc, rdaPlusLogger);
        }

        public void Start()
        {
            // Without a successful Registration, Start does nothing.
            if (rddc == null) return;
            rddc.Start();
            heartbeat.Start();
            heartbeat.Stop = false;
            // OnRDDCConnectionClosed later sets Enabled back to false; within this class only
            // another Start turns it on again.
            heartbeat.Enabled = true;
        }

        public void OnUpdate(int shieldAddress, string shieldUID, List<string> dialplan)
        {
            rdaPlusLogger.Log("NETWORK: RDA Head UPDATE received");
        }

        public void OnConnect(int shieldAddress, string callID, string host, string port, string sessionID, string capabilities)
        {
            rdaPlusLogger.Log("NETWORK: RDA Head CONNECT received");
        }

        public void OnRelease(int shieldAddress, string callID, string releaseReason)
        {
            rdaPlusLogger.Log("NETWORK: RDA Head RELEASE received");
        }

        public void OnActivate(int shieldAddress, string activityID, string activityCommand)
        {
            rdaPlusLogger.Log("NETWORK: RDA Head ACTIVATE received");
        }

        public void OnMessage(int shieldAddress, string messageID, string messageBody)
        {
            rdaPlusLogger.Log("NETWORK: RDA Head MESSAGE received");
        }

        public void OnRDDCConnectionClosed(int shieldAddress)
        {
            rdaPlusLogger.Log("NETWORK: RDA Head connection closed");
            heartbeat.Enabled = false;
        }

        public void OnConfigure(int shieldAddress, String configureString)
        {
            mainLogger.Log("NETWORK: CONFIGURATION received for Head");
            rdaPlusLogger.Log("NETWORK: CONFIGURATION received : {0}", configureString);
            // Units are ';'-separated "key:value" pairs with both sides lowercased, so "A:1;B:2"
            // yields ("a","1") and ("b","2"). A unit without ':' has no second piece and
            // parameter[1] throws; with more than one ':' only the text between the first and
            // second is read as the value.
            foreach (var configurationUnit in configureString.Split(";", StringSplitOptions.RemoveEmptyEntries))
            {
                var parameter = configurationUnit.Split(":");
                var key = parameter[0].ToLowerInvariant();
                var value = parameter[1].ToLowerInvariant();

                if (key == ConfigKey.HEARTBEAT_PERIOD)
                {
                    // The decimal separator is '.' whatever the locale; unparsable values keep the
                    // old period.
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double possibleHeartBeatPeriod))
                    {
                        HeartBeatPeriod = possibleHeartBeatPeriod;
                    }
                }
            }
        }

        public void OnVideoSources(int shieldAddress)
        {
            rdaPlusLogger.Log("NETWORK: RDA Head VIDEOSOURCES received");
        }

        public void OnRDDCConnectionError(int shieldAddress, string errorMessage)
        {
            rdaPlusLogger.Log("NETWORK: RDA Head ConnectionError={0}", errorMessage);
        }

        public void OnHeartBeat(int shieldAddress, string id, string argument)
        {
            // Records that the RDDC side answered; heartbeat must already exist.
            heartbeat.UpdateResponseTime();
        }

        public void OnInformation(int shieldAddress, string id, string argument)
        {
            rdaPlusLogger.Log("NETWORK: RDA Head INFORMATION received");
        }

        public void OnLeases(int shieldAddress)
        {
            rdaPlusLogger.Log("NETWORK: RDA Head LEASES received");
        }

        public void OnState(int shieldAddress)
        {
            rdaPlusLogger.Log("NETWORK: RDA Head STATE received");
        }

        public void PushDataRDBA(RDBAService rdba)
        {
            // Reports version info for the head with shield address -1, "*" for each version field
            // and the adapter UID.
            rdba.SendVersionInfo(RDAA.systemConfiguration, -1, "*", "*", "*", "*", UID);
        }


    }
}
