/*
 * Connects three event sources to the shields and the intercom driver: network events arriving
 * over each shield's RDDC connection, intercom events from the STM driver, and shield
 * announcements that come in through AddShield. Shield state is split in two. shieldCollections
 * holds configuration, dialplan and versions keyed by adapter UID, and poolShields holds live
 * elements keyed by numeric shield address, carrying call state, per-shield loggers and the RDDC
 * link. AddShield has to place an address in the pool before most handlers act on it, and those
 * handlers return early for unknown addresses. SetSTMDriverModule must be called before any
 * handler that reaches the driver, and each shield's callLock serialises changes to its call
 * state.
 */
using Newtonsoft.Json.Linq;
using talratec.rdaa.configuration;
using talratec.rdaa.log;
using talratec.rdaa.network;
using talratec.rdaa.pool_shields_log_registrator;
using talratec.rdaa.poolrda;
using talratec.rdaa.rddc;
using talratec.rdaa.stm;
using talratec.rdaa.video;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace talratec.rdaa.shield
{
    public class ShieldsController : IRDNPListener, IStmDriverListener, IRDVIListener
    {
        /// <summary>
        /// The two lease file names are combined with the configured leases directory, the first in
        /// OnLeases and the second in OnState.
        /// </summary>
        private const string RDOS_LEASES_FILE = "rdos.leases";
        private const string DHCP_LEASES_FILE = "dhcp.leases";

        /// <summary>
        /// Keyed by adapter UID rather than by address, so settings and dialplan survive a shield
        /// reconnecting at a different address.
        /// </summary>
        private ShieldCollections shieldCollections;
        /// <summary>
        /// Not set by the constructor; SetSTMDriverModule assigns it, and the handlers call it
        /// without a null check except Exit.
        /// </summary>
        private ISTMDriverModule stmDriverModule;
        private RDBAService rdbaService;
        /// <summary>
        /// Live shield elements keyed by address. Its Element, LoggerShield and IsAddressExist
        /// lookups are used by nearly every handler.
        /// </summary>
        private PoolShields poolShields;
        private readonly ILogger logger;
        private readonly LogToDisplay logToDisplay;
        /// <summary>
        /// Records each registered shield with its address and versions. Entries are written in
        /// AddShield and removed by address in RemoveShieldInPool.
        /// </summary>
        private ShieldListFile shieldListFile;

        public bool IsMultiShield { get; private set; }
        public bool IsShield3x { get; private set; }

        /// <summary>
        /// Once set, AddShield and RemoveShieldInPool return without doing anything. Nothing in
        /// this class clears it again.
        /// </summary>
        private bool flagExit = false; // true если закрываем контроллер

        /// <summary>
        /// Holds "*" until the driver reports through OnSTMDriverVersion. AddShield copies the
        /// current value into each shield, so shields added before the report keep "*".
        /// </summary>
        public string STMDriverVersion { get; private set; } = "*";

        /// <summary>
        /// True only while StartSTMDriverModule drops calls and stops the driver; OnDial returns at
        /// once while it is set.
        /// </summary>
        private bool stmDriverDialBlock = false;

        /// <summary>
        /// Used as the monitor for AddShield and RemoveShieldInPool. Monitors are reentrant, so
        /// AddShield can call RemoveShieldInPool while holding it.
        /// </summary>
        private string lockerAddShield = String.Empty;

        /// <summary>
        /// Builds the pool from the connection factory and the collections from the head UID; the
        /// driver module is attached later.
        /// </summary>
        public ShieldsController(ILogger logger, LogToDisplay logToDisplay, string headUID, ShieldListFile shieldListFile, RDBAService rdbaService, RDDCConnectionFactory rddcConnectionFactory, bool shield3x, bool shieldMulti)
        {
            this.logger = logger;
            this.logToDisplay = logToDisplay;
            this.poolShields = new PoolShields(rddcConnectionFactory, this.logger);
            this.shieldListFile = shieldListFile;
            this.shieldCollections = new ShieldCollections(headUID);
            this.rdbaService = rdbaService;
            this.IsMultiShield = shieldMulti;
            this.IsShield3x = shield3x;
        }

        public void SetSTMDriverModule(ISTMDriverModule stmDriverModule)
        {
            this.stmDriverModule = stmDriverModule;
        }

        /// <summary>
        /// Сбрасывает все текущие вызовы пула шилдов и останавливает модуль драйвера STM
        /// </summary>
        public void Exit()
        {
            // Raised before calls are dropped, so an AddShield that starts during shutdown returns
            // instead of registering a shield.
            flagExit = true;
            if (poolShields != null)
            {
                logger.Log("Drop and released for all existing calls");
                // Calls in the pool are dropped before the driver is stopped.
                poolShields.Exit();
            }
            if (stmDriverModule != null)
            {
                stmDriverModule.Stop();
            }
        }

        /// <summary>
        /// Обрабатывает запросы на обновление диал плана представляет его стандартному виду
        /// </summary>
        /// <param name="shieldAddress"></param>
        /// <param name="shieldUID"></param>
        /// <param name="dialplan"></param>
        public void OnUpdate(int shieldAddress, string shieldUID, List<string> dialplan)
        {
            // strdialplan is only a space-joined copy of the raw entries for the log, with a
            // trailing space.
            StringBuilder strdialplan = new StringBuilder();
            Dictionary<string, string[]> localdialplan = new Dictionary<string, string[]>();
            foreach (string item in dialplan)
            {
                // Each entry is split on ':' and its first field is the key. The whole split
                // array, key included, is stored as the value.
                string[] subitems = item.Split(":");

                string fkey = subitems[0];
                // A repeated key replaces the earlier entry, so the last one wins: for "101:a"
                // then "101:b" the map holds "101" -> ["101","b"].
                if (localdialplan.ContainsKey(fkey))
                {
                    localdialplan[fkey] = subitems;
                }
                else
                {
                    localdialplan.Add(fkey, subitems);
                }
                strdialplan.AppendFormat("{0} ", item);
            }
            logger.Log("NETWORK: UPDATE received for Shield {0}", shieldAddress);
            poolShields.LoggerShield(shieldAddress).Log("NETWORK: UPDATE received {0} item(s) : {1}", dialplan.Count, strdialplan.ToString());


            // The dialplan is stored under the UID passed in, not under the address, so it lives
            // in the shield's persistent configuration.
            this.shieldCollections.Shield(shieldUID).SetDialplan(localdialplan);


            // An old driver cannot take a dialplan per shield, so the whole driver is restarted,
            // and that drops calls on every shield. A newer driver gets the dialplan for this
            // address only.
            if (!DependencyVersion.DynamicShieldAddByDriver(stmDriverModule.GetDriverVersion()))
            {//не поддерживает динамическое добавление
                StartSTMDriverModule();
            }
            else
            {//можно передать диалплан на шилд
                stmDriverModule.SendDialplan(shieldAddress);
            }
        }

        /// <summary>
        /// Обрабатывает запросы на открытие канала связи с диспатчером, записывает IP и номер порта диспатчера и вызывает OnPickup обьекта шилда
        /// </summary>
        /// <param name="shieldAddress"></param>
        /// <param name="callID"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="sessionID"></param>
        /// <param name="capabilities"></param>
        public void OnConnect(int shieldAddress, string callID, string host, string port, string sessionID, string capabilities)
        {
            // A CONNECT for an address not in the pool is dropped without a log entry.
            if (!poolShields.IsAddressExist(shieldAddress))
            {
                return;
            }
            // The per-shield call lock serialises every change of the shield's call state.
            lock (poolShields.Element(shieldAddress).callLock)
            {
                // Only the call currently active on this shield can be connected; a CONNECT
                // carrying another call ID is ignored.
                if (!poolShields.Element(shieldAddress).callID.Equals(callID))
                {
                    return;
                }

                poolShields.LoggerShield(shieldAddress).Log("NETWORK: CONNECT received {0} {1} {2} {3}", callID, host, port, capabilities);

                // The port must be numeric, because Int32.Parse throws otherwise. PTT is enabled
                // when the capabilities contain the substring "ptt;": "video;ptt;" gives true,
                // while a bare "ptt" without the semicolon gives false.
                poolShields.Element(shieldAddress).OnPickup(host, Int32.Parse(port), capabilities.IndexOf("ptt;") != -1, sessionID);

                // The driver pickup comes after the element has switched to the connected state,
                // and both happen inside the same lock.
                stmDriverModule.Pickup(shieldAddress);
            }
        }

        /// <summary>
        /// Обрабатывает запросы на закрытие канала связи с диспатчером, вызывает OnDrop обьекта шилда
        /// </summary>
        /// <param name="shieldAddress"></param>
        /// <param name="callID"></param>
        /// <param name="releaseReason"></param>
        public void OnRelease(int shieldAddress, string callID, string releaseReason)
        {
            if (!poolShields.IsAddressExist(shieldAddress))
            {
                return;
            }


            lock (poolShields.Element(shieldAddress).callLock)
            {
                // A RELEASE with no call in progress is ignored, as is one whose call ID does not
                // match the active call.
                if (String.IsNullOrEmpty(poolShields.Element(shieldAddress).callID))
                {
                    return;
                }

                if (!poolShields.Element(shieldAddress).callID.Equals(callID))
                {
                    return;
                }

                // The driver drops the line first, then the element ends the call. It passes false
                // here, whereas an intercom-side drop through OnDrop(int) passes true.
                stmDriverModule.Drop(shieldAddress);

                poolShields.LoggerShield(shieldAddress).Log("NETWORK: RELEASE received {0} {1} on connected", callID, releaseReason);
                poolShields.Element(shieldAddress).OnDrop(false);
            }
        }

        /// <summary>
        /// Обрабатывает сообщения диспатчера (ответ на вызов) передает сообщение на шилд
        /// </summary>
        /// <param name="shieldAddress"></param>
        /// <param name="messageID"></param>
        /// <param name="messageBody"></param>
        public void OnMessage(int shieldAddress, string messageID, string messageBody)
        {
            if (!poolShields.IsAddressExist(shieldAddress))
            {
                return;
            }
            // The message is logged before it is handed on. Delivery to the driver runs on a
            // separate task, so this method returns before the driver's Message call runs.
            poolShields.LoggerShield(shieldAddress).Log("NETWORK: MESSAGE received {0} {1}", messageID, messageBody);

            lock (poolShields.Element(shieldAddress))
            {
                Task.Factory.StartNew(() =>
                {
                    lock (poolShields.Element(shieldAddress).messageID)
                    {
                        stmDriverModule.Message(messageBody, shieldAddress);
                    }
                });
            }
        }

        /// <summary>
        /// Обрабатывает сообщения диспатчера, не требующие ответа
        /// </summary>
        /// <param name="shieldAddress"></param>
        /// <param name="activityID"></param>
        /// <param name="activityCommand"></param>
        public void OnActivate(int shieldAddress, string activityID, string activityCommand)
        {
            if (!poolShields.IsAddressExist(shieldAddress))
            {
                return;
            }
            poolShields.LoggerShield(shieldAddress).Log("NETWORK: ACTIVATE received {0} {1}", activityID, activityCommand);

            // Only an exact match selects opendoor. The relay branch below matches on Contains, so
            // the commands are tested in this order.
            if (activityCommand == Command.OPENDOOR_COMMAND)
            {
                // Each remote command runs on its own task under the shield's call lock, so it
                // does not interleave with call setup or teardown on that shield. The ACTIVATED
                // feedback is sent only after the driver call returns.
                Task.Factory.StartNew(() =>
                {
                    lock (poolShields.Element(shieldAddress).callLock)
                    {
                        stmDriverModule.Open(shieldAddress);

                        poolShields.Element(shieldAddress).FeedbackActivated(activityID, "opendoor_complete");
                        poolShields.LoggerShield(shieldAddress).Log("NETWORK: ACTIVATED sent : {0} {1}", activityID, "opendoor_complete");
                    }
                });
            }
            else if (activityCommand.Contains(Command.OPENREL_COMMAND))
            {
                // The relay number is everything left after the OPENREL_COMMAND text is removed.
                // For that text followed by 2 the relay is 2 and the feedback is
                // "openrel2_complete".
                Int32 relNumber;

                if (Int32.TryParse(activityCommand.Replace(Command.OPENREL_COMMAND, ""), out int result))
                {
                    relNumber = result;
                }
                else
                {
                    // If the remainder is not an integer, the failure is logged and no task is
                    // started and no ACTIVATED feedback is sent.
                    poolShields.LoggerShield(shieldAddress).Log("NETWORK: ERROR PARSING COMMAND: {0}", activityCommand);
                    return;
                }

                Task.Factory.StartNew(() =>
                {
                    lock (poolShields.Element(shieldAddress).callLock)
                    {
                        stmDriverModule.OpenRel(shieldAddress, relNumber);

                        poolShields.Element(shieldAddress).FeedbackActivated(activityID, "openrel" + relNumber.ToString() + "_complete");
                        poolShields.LoggerShield(shieldAddress).Log("NETWORK: ACTIVATED sent : {0} {1}", activityID, "openrel" + relNumber.ToString() + "_complete");
                    }
                });
            }
            else if (activityCommand == Command.ALARM_COMMAND)
            {
                Task.Factory.StartNew(() =>
                {
                    lock (poolShields.Element(shieldAddress).callLock)
                    {
                        stmDriverModule.AlarmModeOn(shieldAddress);

                        poolShields.Element(shieldAddress).FeedbackActivated(activityID, "alarm_complete");
                        poolShields.LoggerShield(shieldAddress).Log("NETWORK: ACTIVATED sent : {0} {1}", activityID, "alarm_complete");
                    }
                });
            }
            else if (activityCommand == Command.CANCELSIGNAL_COMMAND)
            {
                Task.Factory.StartNew(() =>
                {
                    // Cancel does not touch the driver or the call lock. It sets the process-wide
                    // RDAA.m_CancelSignaled event, and only when the privileged-mode flag applied
                    // by OnConfigure is true; otherwise it reports "cancelsignal_failed".
                    if (poolShields.Element(shieldAddress).shieldData.IsPrivilegedMode)
                    {
                        RDAA.m_CancelSignaled.Set();

                        poolShields.Element(shieldAddress).FeedbackActivated(activityID, "cancelsignal_complete");
                        poolShields.LoggerShield(shieldAddress).Log("NETWORK: ACTIVATED sent : {0} {1}", activityID, "cancelsignal_complete");
                    }
                    else
                    {
                        poolShields.Element(shieldAddress).FeedbackActivated(activityID, "cancelsignal_failed");
                        poolShields.LoggerShield(shieldAddress).Log("NETWORK: ACTIVATED sent : {0} {1}", activityID, "cancelsignal_failed (priveleged mode flag not set)");
                    }
                });
            }
            else
            {
                // Unknown commands are only logged, and the dispatcher receives no ACTIVATED reply
                // for them.
                poolShields.LoggerShield(shieldAddress).Log("NETWORK: ACTIVATE received {0} {1}, command unknown, ignored", activityID, activityCommand);
            }
        }

        /// <summary>
        /// Обрабатывает запросы на закрытие подключения, очищает указатели шилда на сокет и вызывает закрытие сокетов
        /// </summary>
        /// <param name="shieldAddress"></param>
        public void OnRDDCConnectionClosed(int shieldAddress)
        {
            // The log entry is written before the existence check, so it is attempted even for an
            // address that is not in the pool.
            poolShields.LoggerShield(shieldAddress).Log("NETWORK: connection closed");

            if (poolShields.IsAddressExist(shieldAddress))
            {
                // The element's ConnectionClose runs only when the address is present in the pool.
                poolShields.Element(shieldAddress).ConnectionClose();
            }
        }

        /// <summary>
        /// Обрабатывает запросы конфигурации и записывает в объект data шилда
        /// </summary>
        /// <param name="shieldAddress"></param>
        /// <param name="configureString"></param>
        public void OnConfigure(int shieldAddress, string configureString)
        {
            logger.Log("NETWORK: CONFIGURATION received for Shield {0}", shieldAddress);
            poolShields.LoggerShield(shieldAddress).Log("NETWORK: CONFIGURATION received : {0}", configureString);


            // Settings have the form key:value separated by ';', and empty segments are dropped,
            // so "K1:V1;;K2:V2" yields two settings.
            string[] settings = configureString.Split(";", StringSplitOptions.RemoveEmptyEntries);

            // Set when an intercom change needs a driver restart. The restart then happens once,
            // after every setting has been applied.
            bool isDriverRestartRequired = false;

            // Settings are written to the collection entry for the adapter UID of the pool element
            // at this address, so the address is expected to be in the pool.
            string adapterUID = poolShields.Element(shieldAddress).shieldData.AdapterUID;

            foreach (string item in settings)
            {
                // Each setting needs a colon, because a setting without one makes param[1] throw
                // IndexOutOfRangeException. Text after a second colon is discarded.
                string[] param = item.Split(":", StringSplitOptions.None);
                // Only the key is lower-cased, with the invariant culture; the value keeps its
                // original case.
                string key = param[0].ToLowerInvariant();
                string value = param[1];
                switch (key)
                {
                    case ConfigKey.INTERCOM_TYPE:
                        // Nothing happens when the intercom type is unchanged. A changed type goes
                        // straight to the driver when it supports dynamic changes, and otherwise a
                        // restart is scheduled.
                        if (this.shieldCollections.Shield(adapterUID).IntercomType != value)
                        {
                            this.shieldCollections.Shield(adapterUID).IntercomType = value;

                            if (DependencyVersion.DynamicShieldAddByDriver(stmDriverModule.GetDriverVersion()))
                            {
                                stmDriverModule.Intercom(shieldAddress, value);
                            }
                            else
                            {
                                isDriverRestartRequired = true;
                            }
                        }
                        break;
                    case ConfigKey.RX_BASE_DB:
                        // Volume values are parsed with the current culture, and the heartbeat
                        // period below with the invariant culture, so "2.5" always reads as 2.5
                        // there. An unparsable value leaves the previous setting in place.
                        if (Double.TryParse(value, out double AudioRXVolume)) this.shieldCollections.Shield(adapterUID).AudioRXVolume = AudioRXVolume;
                        break;
                    case ConfigKey.TX_BASE_DB:
                        if (Double.TryParse(value, out double AudioTXVolume)) this.shieldCollections.Shield(adapterUID).AudioTXVolume = AudioTXVolume;
                        break;
                    case ConfigKey.PRIVILEGED_MODE:
                        if (Boolean.TryParse(value, out bool isPrivilegedMode)) this.shieldCollections.Shield(adapterUID).IsPrivilegedMode = isPrivilegedMode;
                        break;
                    case ConfigKey.FIRMWARE_UPDATE_ENABLED:
                        if (Boolean.TryParse(value, out bool FirmwareUpdateEnabled))
                        {
                        }
                        break;
                    case ConfigKey.PTT_PAUSE:
                        if (Double.TryParse(value, out double AudioPTTPause)) this.shieldCollections.Shield(adapterUID).AudioPTTPause = AudioPTTPause;
                        break;
                    case ConfigKey.PTT_MODE:
                        if (Boolean.TryParse(value, out bool AudioPTTMode)) this.shieldCollections.Shield(adapterUID).AudioPTTMode = AudioPTTMode;
                        break;
                    case ConfigKey.STM_DRIVER_WAIT_TIME:
                        if (Int32.TryParse(value, out Int32 stmDriverWaitTime))
                        {
                        }
                        break;
                    case ConfigKey.STM_DRIVER_FLAGS:
                        if (Int32.TryParse(value, out Int32 stmDriverFlags))
                        {
                        }
                        break;
                    case ConfigKey.HEARTBEAT_PERIOD:
                        if (Double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out Double HeartBeatPeriod)) this.shieldCollections.Shield(adapterUID).HeartBeatPeriod = HeartBeatPeriod;
                        break;
                    // Unrecognised keys are skipped without logging.
                    default:
                        break;
                }
            }
            // The restart runs after the loop, so it sees every setting from this string.
            if (isDriverRestartRequired)
            {
                StartSTMDriverModule();
            }
        }

        /// <summary>
        /// Обрабатывает запросы отправки списка примемых видеосигналов
        /// </summary>
        /// <param name="shieldAddress"></param>
        public void OnVideoSources(int shieldAddress)
        {
            // The error is logged under this address even though the address is missing from the
            // pool.
            if (!poolShields.IsAddressExist(shieldAddress))
            {
                poolShields.LoggerShield(shieldAddress).Log("NETWORK: VIDEOSOURCES error received");
                return;
            }
            poolShields.LoggerShield(shieldAddress).Log("NETWORK: VIDEOSOURCES received");

            // Starts the video component of the shield's element.
            poolShields.Element(shieldAddress).rdva.Start();
        }

        public void OnRDDCConnectionError(int shieldAddress, string errorMessage)
        {
            // The flag stays false for an address not in the pool, so the log shows false both for
            // an unknown shield and for a disabled heartbeat.
            bool heartbeatEnabled = false;
            if (poolShields.IsAddressExist(shieldAddress))
            {
                heartbeatEnabled = poolShields.Element(shieldAddress).heartbeat.Enabled;
            }

            poolShields.LoggerShield(shieldAddress).Log("NETWORK: ConnectionError={0}. HeartBeatModule = {1}", errorMessage, heartbeatEnabled);
        }

        public void OnHeartBeat(int shieldAddress, string id, string argument)
        {
            // Each heartbeat reply refreshes the element's last response time, which the heartbeat
            // component uses to judge liveness.
            poolShields.Element(shieldAddress).heartbeat.UpdateResponseTime();
        }

        public void OnInformation(int shieldAddress, string id, string argument)
        {
            // Only logged; the id and argument are not passed on.
            poolShields.LoggerShield(shieldAddress).Log("NETWORK: INFORMATION received");
        }

        public void OnLeases(int shieldAddress)
        {
            poolShields.LoggerShield(shieldAddress).Log("NETWORK: LEASES received");

            // The reply starts with "0 " when the file exists and "1 " when it does not. Each line
            // follows with its spaces turned into ';' and a space after it, so the lines "a b c"
            // and "d e" give "0 a;b;c d;e ".
            string leasesPath = Path.Combine(RDAA.systemConfiguration.LeasesPath, RDOS_LEASES_FILE);
            List<string> leasesString = new List<string>();
            StringBuilder builder = new StringBuilder();

            if (File.Exists(leasesPath))
            {
                leasesString.AddRange(File.ReadAllLines(leasesPath));
                builder.Append("0 ");
            }
            else
            {
                builder.Append("1 ");
            }

            foreach (string item in leasesString)
            {
                builder.Append(item.Replace(" ", ";"));
                builder.Append(" ");
            }

            poolShields.Element(shieldAddress).rddc.Leases(builder.ToString());
        }

        public void OnState(int shieldAddress)
        {
            poolShields.LoggerShield(shieldAddress).Log("NETWORK: STATE received");

            // The flag is the opposite of OnLeases: "1;" means the DHCP leases file exists, and
            // "0;" means it does not.
            var dhcpLeasesFileExist = File.Exists(Path.Combine(RDAA.systemConfiguration.LeasesPath, DHCP_LEASES_FILE));

            StringBuilder state = new StringBuilder();
            state.Append(dhcpLeasesFileExist ? 1 : 0).Append(";");

            poolShields.Element(shieldAddress).rddc.State(state.ToString());
        }

        /// <summary>
        /// Добавляет шилд в пул при первом подключении, переинициализирует элементы пула при следующем
        /// </summary>
        /// <param name="shieldAddress"></param>
        /// <param name="chipID"></param>
        /// <param name="versionRdvi"></param>
        /// <param name="versionShield"></param>
        /// <param name="revisionShield"></param>
        /// <param name="betaRdvi"></param>
        public void AddShield(int shieldAddress, string chipID, string versionRdvi, string betaRdvi, string versionShield, string revisionShield)
        {
            // Shields announced during shutdown are ignored.
            if (flagExit)
            {
                return;
            }

            // The whole registration runs under the shared lock, including any registration
            // retries, so RemoveShieldInPool and other AddShield calls wait until it finishes.
            lock (lockerAddShield)
            {
                bool existShield = false;

                // Returns the adapter UID that keys this shield's configuration. The version
                // fields below are written under the same lock.
                string adapterUID = this.shieldCollections.AddShield(chipID, IsMultiShield, IsShield3x);

                //вынес во внутрь лока - тож атомарно записываем параметры висилда
                this.shieldCollections.Shield(adapterUID).RDVIVersion = versionRdvi;
                this.shieldCollections.Shield(adapterUID).ShieldVersion = versionShield;
                this.shieldCollections.Shield(adapterUID).ShieldRevision = revisionShield;
                this.shieldCollections.Shield(adapterUID).HeartBeatSTMDriverVersion = STMDriverVersion;

                // No RDDC configuration yet means this adapter has not registered since the
                // process started. The LED blinks fast until registration succeeds.
                if (this.shieldCollections.Shield(adapterUID).RddcConfiguration == null)
                {
                    RDAA.m_LEDIndicator.Set(led.States.FAST);

                    RDDCConfiguration rddcConfiguration;
                    while (true)
                    {
                        // Registration is retried every 5 seconds until host, port and private key
                        // are all non-null, and this thread blocks while it retries.
                        rddcConfiguration = rdbaService.Register(adapterUID, shieldAddress, IsMultiShield);

                        if (rddcConfiguration.RDDCHost == null)
                        {
                            logger.Log("RDAA: " + adapterUID + ": RDDC_HOST_ADDRESS is not set. Repeated registration");
                            Thread.Sleep(5000);
                            continue;
                        }
                        if (rddcConfiguration.RDDCPort == null)
                        {
                            logger.Log("RDAA: " + adapterUID + ": RDDC_HOST_PORT is not set. Repeated registration");
                            Thread.Sleep(5000);
                            continue;
                        }
                        if (rddcConfiguration.PrivateKey == null)
                        {
                            logger.Log("RDAA: " + adapterUID + ": Private key is not defined. Repeated registration");
                            Thread.Sleep(5000);
                            continue;
                        }
                        break;
                    }
                    this.shieldCollections.Shield(adapterUID).RddcConfiguration = rddcConfiguration;
                }
                else
                {
                    // An adapter that is already known skips registration and only refreshes the
                    // service token.
                    existShield = true;
                    rdbaService.RefreshToken();
                }

                // Finds where this adapter is currently pooled; a negative result means nowhere.
                // If an adapter pooled at 3 reappears at 5, element 3 is removed along with its
                // list entry.
                int oldShieldAddress = poolShields.GetAddressExist(adapterUID);
                if (oldShieldAddress >= 0 && oldShieldAddress != shieldAddress)
                {
                    RemoveShieldInPool(oldShieldAddress);
                }

                if (poolShields.IsAddressExist(shieldAddress))
                {
                    // The address is held by a different chip, so the old element is removed and
                    // the shield falls through to a full add.
                    if (poolShields.Element(shieldAddress).shieldData.ChipID != chipID)
                    {
                        RemoveShieldInPool(shieldAddress);
                    }
                    else
                    {
                        //освободим всегда вызов на висилде
                        OnDrop(shieldAddress);

                        //если драйвер поддерживает динамическое добавление ключей то просто их передаем
                        if (DependencyVersion.DynamicShieldAddByDriver(stmDriverModule.GetDriverVersion()))
                        {
                            // Same chip at the same address: the existing element is reused. Its
                            // call has already been dropped, and here the intercom type and
                            // dialplan are resent when the driver allows it.
                            stmDriverModule.Intercom(shieldAddress, this.shieldCollections.Shield(adapterUID).IntercomType);
                            //передаем диалплан на шилд
                            stmDriverModule.SendDialplan(shieldAddress);
                        }
                        //передаем в RDBA данные о версиях шилда
                        PushShieldDataRDBA(shieldAddress, adapterUID);
                        if (this.IsMultiShield)
                        {
                            // Multi-shield installations are recorded as ShieldI and single
                            // installations as Shield; the same choice is made again below for new
                            // elements.
                            this.shieldListFile.PutRDAShield(TypsRDAShield.ShieldI, adapterUID, shieldAddress.ToString(), versionShield, revisionShield, versionRdvi);
                        }
                        else
                        {
                            this.shieldListFile.PutRDAShield(TypsRDAShield.Shield, adapterUID, shieldAddress.ToString(), versionShield, revisionShield, versionRdvi);
                        }

                        RDAA.m_LEDIndicator.Set(led.States.UPMIN);
                        // The reuse path returns without adding or restarting the element.
                        return;
                    }
                }

                //передаем в RDBA данные о версиях шилда
                PushShieldDataRDBA(shieldAddress, adapterUID);

                //записываем в лист файл
                if (this.IsMultiShield)
                {
                    this.shieldListFile.PutRDAShield(TypsRDAShield.ShieldI, adapterUID, shieldAddress.ToString(), versionShield, revisionShield, versionRdvi);
                }
                else
                {
                    this.shieldListFile.PutRDAShield(TypsRDAShield.Shield, adapterUID, shieldAddress.ToString(), versionShield, revisionShield, versionRdvi);
                }

                // Only multi-shield installations print the shield to the display.
                if (this.IsMultiShield)
                {
                    logToDisplay.PrintShield(shieldAddress, adapterUID);
                }


                // The controller passes itself in, together with the head UID, as it creates the
                // new pool element.
                poolShields.Add(shieldAddress, shieldCollections.GetShieldObject(adapterUID), this, shieldCollections.HeadUID);

                // A shield whose configuration was already known gets its intercom type pushed
                // again for this address, whatever the driver version.
                if (existShield)
                {
                    //переустанавливаем если клиента переподключили
                    stmDriverModule.Intercom(shieldAddress, this.shieldCollections.Shield(adapterUID).IntercomType);
                }

                // The element is started only after it has been added, and the LED then goes back
                // to UPMIN.
                poolShields.Element(shieldAddress).Start();
                RDAA.m_LEDIndicator.Set(led.States.UPMIN);
            }
        }

        public void RemoveShieldInPool(int shieldAddress)
        {
            if (flagExit)
            {
                return;
            }
            // AddShield reaches this while already holding the same lock; reentry lets that nested
            // call proceed.
            lock (lockerAddShield)
            {
                if (poolShields.IsAddressExist(shieldAddress))
                {
                    // An active call is logged as released; removing the element from the pool
                    // ends it.
                    if (!string.IsNullOrEmpty(poolShields.Element(shieldAddress).callID))
                    {
                        poolShields.LoggerShield(shieldAddress).Log("INTERCOM: DROP accepted call {0} released", poolShields.Element(shieldAddress).callID);
                    }
                    poolShields.Remove(shieldAddress);
                }
                // The list file entry is removed even when the address was not in the pool.
                shieldListFile.RemoveRDAShield(shieldAddress);
                // When the last element has been removed, the LED switches to PULSE2.
                if (poolShields.GetNumbElementsInPool() <= 0)
                {
                    RDAA.m_LEDIndicator.Set(led.States.PULSE2);
                }
            }
        }

        public void OnMessage(int shieldAddress, string messageBody)
        {
            if (!poolShields.IsAddressExist(shieldAddress))
            {
                logger.Log("ERROR: INTERCOM: OnMessage: Shield address {0} does not exist", shieldAddress);
                return;
            }

            lock (poolShields.Element(shieldAddress).callLock)
            {
                // The log records the element's current message ID, not the body passed in.
                poolShields.LoggerShield(shieldAddress).Log("INTERCOM: MESSAGE accepted {0}", poolShields.Element(shieldAddress).messageID);
                poolShields.Element(shieldAddress).OnMessage(messageBody);
            }
        }

        public void OnDrop(int shieldAddress)
        {
            if (!poolShields.IsAddressExist(shieldAddress))
            {
                logger.Log("ERROR: INTERCOM: OnDrop: Shield address {0} does not exist", shieldAddress);
                return;
            }

            lock (poolShields.Element(shieldAddress).callLock)
            {
                // A drop from the intercom without an active call is logged and ignored; otherwise
                // the element ends the call with true, marking it as intercom-initiated.
                if (string.IsNullOrEmpty(poolShields.Element(shieldAddress).callID))
                {
                    poolShields.LoggerShield(shieldAddress).Log("INTERCOM: DROP ignored no call in progress");
                    return;
                }

                poolShields.LoggerShield(shieldAddress).Log("INTERCOM: DROP accepted call {0} released", poolShields.Element(shieldAddress).callID);
                poolShields.Element(shieldAddress).OnDrop(true);
            }
        }

        /// <summary>
        /// Вызывает OnCall обьекта шилда, останавливает набор до проверки
        /// </summary>
        /// <param name="shieldAddress"></param>
        /// <param name="dialed"></param>
        /// <param name="intercomIndex"></param>
        public void OnDial(int shieldAddress, string dialed, string intercomIndex)
        {
            if (!poolShields.IsAddressExist(shieldAddress))
            {
                logger.Log("ERROR: INTERCOM: OnDial: Shield address {0} does not exist", shieldAddress);
                return;
            }

            // Dials during a driver restart are dropped without a log entry.
            if (stmDriverDialBlock)
            {
                return;
            }

            // A new dial while a call is active first drops the existing call, then waits 500 ms
            // before the new number is classified.
            if (!string.IsNullOrEmpty(poolShields.Element(shieldAddress).callID))
            {
                poolShields.LoggerShield(shieldAddress).Log("INTERCOM: DIAL {0} {1}, another call in progres, dropped", dialed, intercomIndex);
                OnDrop(shieldAddress);

                System.Threading.Thread.Sleep(500);
            }


            // The dialed number's properties pick one of four paths. A blocked virtual number and
            // an unknown number are recorded as call history with room "unknown". Known numbers
            // set up a call to their shifted room, and for numbers with no physical phone the
            // pickup flag is set first.
            PhoneProperty pnProp = poolShields.Element(shieldAddress).shieldData.GetPhoneProperty(dialed);
            {
                if (pnProp.virtualPhone == PhonePropertyEm.NBTYPE_BLOCK)
                {
                    poolShields.LoggerShield(shieldAddress).Log("INTERCOM: DIAL {0} {1} known, virtual call is disabled, ignored", dialed, intercomIndex);
                    poolShields.Element(shieldAddress).OnCall(dialed, "unknown", intercomIndex);
                    poolShields.LoggerShield(shieldAddress).Log("NETWORK: SAVE CALL HISTORY {0} {1} {2}", poolShields.Element(shieldAddress).callID, dialed, intercomIndex);
                    return;
                }
                else
                {
                    if (pnProp.virtualPhone == PhonePropertyEm.NBTYPE_EXIST)
                    {
                        if (pnProp.physicalPhone == PhonePropertyEm.NBTYPE_EXIST)
                        {
                            lock (poolShields.Element(shieldAddress).callLock)
                            {
                                poolShields.LoggerShield(shieldAddress).Log("INTERCOM: DIAL {0} {1} known enabled hasphone", dialed, intercomIndex);
                                poolShields.Element(shieldAddress).OnCall(dialed, poolShields.Element(shieldAddress).shieldData.GetRoomWithShift(dialed), intercomIndex);
                                poolShields.LoggerShield(shieldAddress).Log("NETWORK: CALL SETUP {0} {1} {2} {3}", poolShields.Element(shieldAddress).shieldData.GetRoomWithShift(dialed), poolShields.Element(shieldAddress).callID, dialed, intercomIndex);
                            }
                        }
                        else
                        {
                            lock (poolShields.Element(shieldAddress).callLock)
                            {
                                poolShields.LoggerShield(shieldAddress).Log("INTERCOM: DIAL {0} {1} known enabled nophone", dialed, intercomIndex);
                                // The flag is set before OnCall, so OnPickup ignores a handset
                                // pickup for this call.
                                poolShields.Element(shieldAddress).ignorePickupAndOpenFromPhysicalPhone = true;
                                poolShields.Element(shieldAddress).OnCall(dialed, poolShields.Element(shieldAddress).shieldData.GetRoomWithShift(dialed), intercomIndex);
                                poolShields.LoggerShield(shieldAddress).Log("NETWORK: CALL SETUP {0} {1} {2} {3}", poolShields.Element(shieldAddress).shieldData.GetRoomWithShift(dialed), poolShields.Element(shieldAddress).callID, dialed, intercomIndex);
                            }
                        }
                    }
                    else
                    {
                        poolShields.LoggerShield(shieldAddress).Log("INTERCOM: DIAL {0} {1} unknown ignored", dialed, intercomIndex);
                        poolShields.Element(shieldAddress).OnCall(dialed, "unknown", intercomIndex);
                        poolShields.LoggerShield(shieldAddress).Log("NETWORK: SAVE CALL HISTORY {0} {1} {2}", poolShields.Element(shieldAddress).callID, dialed, intercomIndex);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Вызывает OnPickup обьекта шилда
        /// </summary>
        /// <param name="shieldAddress"></param>
        public void OnPickup(int shieldAddress)
        {
            if (!poolShields.IsAddressExist(shieldAddress))
            {
                logger.Log("ERROR: INTERCOM: OnPickup: Shield address {0} does not exist", shieldAddress);
                return;
            }
            lock (poolShields.Element(shieldAddress).callLock)
            {
                // A pickup needs an active call, and it is ignored when the call was set up for a
                // number without a physical phone.
                if (string.IsNullOrEmpty(poolShields.Element(shieldAddress).callID))
                {
                    poolShields.LoggerShield(shieldAddress).Log("INTERCOM: PICKUP ignored, no call in progress");
                    return;
                }

                if (poolShields.Element(shieldAddress).ignorePickupAndOpenFromPhysicalPhone)
                {
                    poolShields.LoggerShield(shieldAddress).Log("INTERCOM: PICKUP ignored (IgnorePickupAndOpenFromPhysicalPhone is set), call in progress");
                    return;
                }

                poolShields.LoggerShield(shieldAddress).Log("INTERCOM: PICKUP accepted call {0} released", poolShields.Element(shieldAddress).callID);
                // Accepted pickups are handed to the element as a physical-phone answer.
                poolShields.Element(shieldAddress).OnPickupPhysic();
            }
        }

        public void OnKeyOpen(int shieldAddress, string dialed)
        {
            if (!poolShields.IsAddressExist(shieldAddress))
            {
                logger.Log("ERROR: INTERCOM: OnKeyOpen: Shield address {0} does not exist", shieldAddress);
                return;
            }

            poolShields.LoggerShield(shieldAddress).Log("INTERCOM: KEYOPEN {0} detect", dialed);
            // The key code is forwarded to the element as entered, without taking the call lock.
            poolShields.Element(shieldAddress).OnKeyOpen(dialed);
        }

        public void OnOpenDetected(int shieldAddress)
        {
            if (!poolShields.IsAddressExist(shieldAddress))
            {
                logger.Log("ERROR: INTERCOM: OnOpenDetected: Shield address {0} does not exist", shieldAddress);
                return;
            }
            // A locally detected opening is only logged.
            poolShields.LoggerShield(shieldAddress).Log("INTERCOM: OPEN detected (local detector)");
        }

        public void OnOpen(int shieldAddress)
        {
            if (!poolShields.IsAddressExist(shieldAddress))
            {
                logger.Log("ERROR: INTERCOM: OnOpen: Shield address {0} does not exist", shieldAddress);
                return;
            }
            // A button opening is only logged.
            poolShields.LoggerShield(shieldAddress).Log("INTERCOM: OPEN detected (intercom phone button)");
        }

        public void OnSTMDriverVersion(string version)
        {
            // Only shields added after this call record the new version; shields already added
            // keep the value they copied.
            STMDriverVersion = version;
        }

        public void StartSTMDriverModule()
        {
            logger.Log("STMDriverModule is being restarted");

            // Dials are blocked first, so no new call starts while all calls are dropped and the
            // driver stops.
            stmDriverDialBlock = true;

            logger.Log("Drop and released for all existing calls");
            poolShields.AllDrop();
            stmDriverModule.Stop();
            // The block is cleared after a 500 ms pause and before Start is called.
            System.Threading.Thread.Sleep(500);

            stmDriverDialBlock = false;

            stmDriverModule.Start();
        }

        public bool ExistAddressPoolShield(int shieldAddress)
        {
            return this.poolShields.IsAddressExist(shieldAddress);
        }

        /// <summary>
        /// Returns the fixed value "10" instead of null for an address that is not in the pool.
        /// </summary>
        public string GetShieldIntercom(int shieldAddress)
        {
            if (!this.poolShields.IsAddressExist(shieldAddress))
            {
                return "10";
            }
            return this.poolShields.Element(shieldAddress).shieldData.IntercomType;
        }


        /// <summary>
        /// A new empty list comes back for an unknown address, so callers never receive null from
        /// this path.
        /// </summary>
        public List<string> GetRoomsVirtual(int shieldAddress)
        {
            if (!this.poolShields.IsAddressExist(shieldAddress))
            {
                return new List<string>();
            }
            return this.poolShields.Element(shieldAddress).shieldData.GetListRoomVirtual();
        }

        public List<string> GetRoomsBlack(int shieldAddress)
        {
            if (!this.poolShields.IsAddressExist(shieldAddress))
            {
                return new List<string>();
            }
            return this.poolShields.Element(shieldAddress).shieldData.GetListRoomBlack();
        }

        /// <summary>
        /// Delegates the lookup to the RDBA service by adapter ID, without checking the pool.
        /// </summary>
        public string GetVideoSource(string adapterID)
        {
            return rdbaService.GetVideoSources(adapterID);
        }

        /// <summary>
        /// Sends versions read from the collection entry, so AddShield sets them first. The shield
        /// version is joined as version.revision, so "2" and "7" become "2.7".
        /// </summary>
        private void PushShieldDataRDBA(int shieldAddress, string adapterUID)
        {
            rdbaService.SendVersionInfo(
                RDAA.systemConfiguration, 
                shieldAddress, 
                this.shieldCollections.Shield(adapterUID).ChipID, 
                this.shieldCollections.Shield(adapterUID).ShieldVersion + "." + this.shieldCollections.Shield(adapterUID).ShieldRevision, 
                this.shieldCollections.Shield(adapterUID).RDVIVersion, 
                this.stmDriverModule.GetDriverVersion(), 
                adapterUID);
        }
    }

}
