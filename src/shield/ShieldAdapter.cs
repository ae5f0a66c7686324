/*
 * Runs the call logic for one shield, between the RDDC connection and whichever hardware front end
 * the intercom type selects: the STM driver module for numeric types of 10 or more, or the GPIO
 * and SPI child processes otherwise. Network events (OnUpdate, OnConfigure, OnConnect, OnRelease,
 * OnActivate) and intercom events (OnDial, OnDrop, OnPickup) change the same call state (callID,
 * isCallConnected, ignorePickupAndOpenFromPhysicalPhone), mostly under callLock. No hardware
 * starts until OnConfigure sets an intercom type other than "*". After that, a new dialplan or a
 * changed type, wait time or flags rebuilds the front end through StartExternalModules. Heartbeats
 * start in the constructor, and a missed reply stops the whole adapter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using talratec.rdaa.stm;
using talratec.rdaa.spi;
using talratec.rdaa.sound;
using talratec.rdaa.gpio;
using talratec.rdaa.rddc;
using talratec.rdaa.video;
using talratec.rdaa.heartbeat;
using talratec.rdaa.log;

namespace talratec.rdaa.shield
{
    /// <summary>
    /// Bridges one shield: dialplan and configuration from the call service, intercom events from
    /// STM, GPIO or SPI modules, and call state kept under lock(callLock).
    /// </summary>
    public class ShieldAdapter : IShieldAdapter, IRDNPListener, IStmDriverListener
    {
        /// <summary>
        /// Sent as the destination by SaveCallHistory for dials that do not start a real call.
        /// </summary>
        private const string UNKNOWN_FLAT_NUMBER = "unknown";

        /// <summary>
        /// Read from LeasesPath by OnLeases; its lines are sent back with spaces replaced by ';'.
        /// </summary>
        private const string RDOS_LEASES_FILE = "rdos.leases";

        /// <summary>
        /// OnState reports only whether this file exists in LeasesPath, not what it contains.
        /// </summary>
        private const string DHCP_LEASES_FILE = "dhcp.leases";

        private readonly ILogger logger;
        private readonly ILoggerRDAPlus loggerHeartbeat;

        private STMDriver STMDriver;

        private GPIOModule gpioModule;

        private AudioChannel audioChannel;

        private string adapterID;

        /// <summary>
        /// Handed to the STM driver in SetIntercomProperties. OnConfigure restarts the external
        /// modules only when a parsed value differs from this one.
        /// </summary>
        public int stmDriverWaitTime = 15;

        private RDDCConnection rddcConnection;

        /// <summary>
        /// True from a matching CONNECT until the call ends. OnRelease uses it to choose between
        /// the connected and the alerted GPIO command.
        /// </summary>
        private bool isCallConnected = false;

        /// <summary>
        /// Set when the dialed entry's third field is "1", or once OnConnect accepts the call.
        /// While it is set, OnPickup leaves the call alone. It is cleared by drop, release and
        /// connection close.
        /// </summary>
        private bool ignorePickupAndOpenFromPhysicalPhone = false;

        /// <summary>
        /// Gates the cancel-signal command. The value comes from bool.TryParse, so only "true" or
        /// "false", in any letter case, change it.
        /// </summary>
        private bool isPrivilegedMode = false;

        private ISTMDriverModule stmDriverModule;

        private IRDVAConnector rdvaConnector;

        private HeartbeatModule heartbeatModule;

        private SPIModule spiModule;

        /// <summary>
        /// Handed to the STM driver along with the wait time. A change received in OnConfigure
        /// triggers a restart of the external modules.
        /// </summary>
        public int stmDriverFlags = 0;
        private bool multishield = false;

        private RDBAService rdbaService;

        public int ShieldAddress { get; private set; }

        public int ShieldVersion { get; private set; }

        public int ShieldRevision { get; private set; }

        public string RdviVersion { get; private set; }

        public string ShieldId { get; private set; }

        public string VirtualNumbers { get; set; }

        public string BlackListedNumbers { get; set; }

        public string ShieldVersionReportedBySPI { get; private set; } = "*";

        public string IntercomTypeReportedBySPI { get; private set; } = "*";

        public string GPIOModuleVersion { get; private set; } = "*";

        public string SPIModuleVersion { get; private set; } = "*";

        public string IntercomTypeReceivedFromRDDC { get; private set; } = "*";

        public string Id { get { return adapterID; }}

        /// <summary>
        /// An empty string means no call. OnDial and SaveCallHistory set a fresh id, and OnConnect
        /// and OnRelease act only on messages carrying this exact id.
        /// </summary>
        private string callID = string.Empty;
        /// <summary>
        /// Taken around every change of the call state; callID itself is replaced, so it can't serve.
        /// </summary>
        private readonly object callLock = new object();

        /// <summary>
        /// Keyed by dialed number. Each value is the whole colon-split entry, the number included
        /// at [0]. [1] is the destination passed to Setup, [2] is compared against "1", and [3] is
        /// read as a status integer in StartExternalModules and as disable-reason bits in OnDial.
        /// </summary>
        private Dictionary<string, string[]> dialplan = new Dictionary<string, string[]>();

        /// <summary>
        /// Holds the lower-cased keys and raw values of the latest CONFIGURE. It is cleared on each
        /// message, so keys missing from a later message disappear.
        /// </summary>
        private Dictionary<string, string> configuration = new Dictionary<string, string>();

        /// <summary>
        /// Stores the collaborators and shield parameters, then starts the heartbeat module at
        /// once. Its two callbacks send HeartBeat and, on a missed response, stop this adapter.
        /// </summary>
        public ShieldAdapter(string adapterId,ShieldParam shieldParam, ISTMDriverModule stmDriverModule, STMDriver STMDriver, RDDCConnection rddcConnection, AudioChannel audioChannel, IRDVAConnector rdvaConnector, HeartbeatModule heartbeatModule, ILogger logger, ILoggerRDAPlus loggerHeartbeat, RDBAService rdbaService)
        {
            this.STMDriver = STMDriver;

            this.audioChannel = audioChannel;

            ShieldAddress = shieldParam.Address;
            ShieldVersion = shieldParam.Version;
            ShieldRevision = shieldParam.Revision;

            adapterID = adapterId;

            this.stmDriverModule = stmDriverModule;

            this.rddcConnection = rddcConnection;

            this.heartbeatModule = heartbeatModule;

            this.logger = logger;
            this.loggerHeartbeat = loggerHeartbeat;
            this.rdbaService = rdbaService;

            this.rdvaConnector = rdvaConnector;

            heartbeatModule.Start(delegate (string info)
            {
                HeartBeat(info);
            }, delegate
            {
                this.OnHeartBeatResponseTimeout();
            });
        }

        public string GetId()
        {
            return adapterID;
        }

        public void OnRdbaRefreshToken()
        {
            rdbaService.RefreshToken();
        }

        /// <summary>
        /// Builds a fresh ShieldParam from the current properties, so a ShieldId set earlier by
        /// OnSetShieldId is included in what is sent.
        /// </summary>
        public void onSendVersionInfo()
        {
            ShieldParam shieldParam = new ShieldParam();
            shieldParam.Address = ShieldAddress;
            shieldParam.ShieldId = ShieldId;
            shieldParam.Version = ShieldVersion;
            shieldParam.Revision = ShieldRevision;
            rdbaService.SendVersionInfo(RDAA.systemConfiguration, shieldParam, RdviVersion, adapterID);
        }

        public void OnSetShieldId(string shieldId)
        {
            ShieldId = shieldId;
        }

        public void OnSetRdviVersion(string rdviVersion)
        {
            RdviVersion = rdviVersion;
            logger.SetRdvi(rdviVersion);
        }

        /// <summary>
        /// Rebuilds the hardware front end for the current intercom type. It holds callLock
        /// throughout, so call handlers that take the lock wait until it finishes. With the "*"
        /// default it does nothing. For STM types it stops the driver, kills any GPIO and SPI
        /// processes, derives VirtualNumbers and BlackListedNumbers from the dialplan, and restarts
        /// the driver with this adapter as listener. Otherwise it stops the driver, recreates GPIO,
        /// runs the controller init, and then recreates SPI.
        /// </summary>
        public void StartExternalModules()
        {
            lock (callLock)
            {
                if (IntercomTypeReceivedFromRDDC.Equals("*"))
                {
                    return;
                }
                if (IsSTMDriverUsed())
                {
                    logger.Log("SMTDriverModule is being stopped");
                    stmDriverModule.Stop();
                    // GPIO and SPI modules of an earlier intercom type do not run beside the driver.
                    gpioModule?.Kill();
                    spiModule?.Kill();
                    gpioModule = null;
                    spiModule = null;
                    Thread.Sleep(500);

                    StringBuilder virtualNumbers = new StringBuilder();
                    StringBuilder blackListedNumbers = new StringBuilder();
                    foreach (KeyValuePair<string, string[]> dialpo in dialplan)
                    {
                        // Entries with fewer than four fields have no status, so they are left out
                        // of both lists.
                        if (dialpo.Value.Length < 4)
                        {
                            continue;
                        }
                        // With [2] = "1": status 0 or 2 goes to virtual, 1 to both lists and 3 to
                        // the blacklist. With any other [2]: 2 goes to virtual, 3 to the
                        // blacklist, and 0 or 1 to neither. Unparseable or other statuses add
                        // nothing. Example: "105:x:1:1" lands in both lists, while "105:x:0:1"
                        // lands in neither.
                        bool dialpoIsEnabled = ("1".Equals(dialpo.Value[2]));
                        //Receiving parameter integer value
                        int dialpoStatus;
                        if (int.TryParse(dialpo.Value[3], out dialpoStatus))
                        {
                            if (dialpoIsEnabled)
                            {
                                switch (dialpoStatus)
                                {
                                    case 0:
                                        virtualNumbers.AppendFormat("{0} ", dialpo.Key);
                                        break;
                                    case 1:
                                        virtualNumbers.AppendFormat("{0} ", dialpo.Key);
                                        blackListedNumbers.AppendFormat("{0} ", dialpo.Key);
                                        break;
                                    case 2:
                                        virtualNumbers.AppendFormat("{0} ", dialpo.Key);
                                        break;
                                    case 3:
                                        blackListedNumbers.AppendFormat("{0} ", dialpo.Key);
                                        break;
                                }
                            }
                            else
                            {
                                switch (dialpoStatus)
                                {
                                    case 0:
                                        break;
                                    case 1:
                                        break;
                                    case 2:
                                        virtualNumbers.AppendFormat("{0} ", dialpo.Key);
                                        break;
                                    case 3:
                                        blackListedNumbers.AppendFormat("{0} ", dialpo.Key);
                                        break;
                                }
                            }
                        }

                    }
                    // Both lists are space-separated numbers with a trailing space, e.g. "105 107
                    // ", and empty when nothing qualifies.
                    VirtualNumbers = virtualNumbers.ToString();
                    BlackListedNumbers = blackListedNumbers.ToString();

                    // The properties are set before the listener is registered and the driver
                    // started, so the driver starts with the current type, wait time and flags.
                    stmDriverModule.SetIntercomProperties(this.ShieldAddress, IntercomTypeReceivedFromRDDC, stmDriverWaitTime, stmDriverFlags);

                    stmDriverModule.RegisterStmDriverListener(this.ShieldAddress, this);
                    stmDriverModule.Start();
                    return;
                }

                // Nor does the driver of an earlier intercom type run beside them.
                stmDriverModule.Stop();
                if (null != gpioModule)
                {
                    logger.Log("GPIOModule is being stopped");
                    gpioModule.Kill();
                    Thread.Sleep(500);
                    gpioModule = null;
                }
                // GPIO is recreated for the new type before ControllerInit, which sends its
                // command through this instance.
                gpioModule = new GPIOModule(this, IntercomTypeReceivedFromRDDC);
                gpioModule.Start();

                // now perform microcontroller init
                ControllerInit(3000);

                if (null != spiModule)
                {
                    logger.Log("SPIModule is being stopped");
                    spiModule.Kill();
                    Thread.Sleep(500);
                    spiModule = null;
                }
                // The SPI process gets every dialplan number whose third field is "1" as extra
                // arguments after the type. Unlike the STM branch, field [3] is not consulted
                // here.
                StringBuilder virtualNumbers2 = new StringBuilder();
                foreach (KeyValuePair<string, string[]> dialpo in dialplan)
                {
                    if (dialpo.Value.Length > 2 && "1".Equals(dialpo.Value[2]))
                    {
                        virtualNumbers2.AppendFormat("{0} ", dialpo.Key);
                    }
                }
                spiModule = new SPIModule(this, IntercomTypeReceivedFromRDDC, virtualNumbers2.ToString());
                spiModule.Start();
            }
        }

        /// <summary>
        /// Sends the init command to the GPIO process and blocks for waitAfterInit milliseconds.
        /// Because StartExternalModules calls it with callLock held, call handlers wait out those
        /// 3000 ms as well.
        /// </summary>
        private void ControllerInit(int waitAfterInit = 3000)
        {
            // now perform microcontroller init
            logger.Log("RDAA: performing controller init");
            gpioModule.Call("1 99 0");
            Thread.Sleep(waitAfterInit);
        }

        /// <summary>
        /// Uses the same property that an SPI config report fills, and passes the version to the
        /// logger as well.
        /// </summary>
        public void OnSTMDriverModuleShieldVersion(string version)
        {
            ShieldVersionReportedBySPI = version;
            logger.SetShieldVersion(version);
        }

        public void OnSPIModuleVersion(string major, string minor)
        {
            SPIModuleVersion = $"{major}.{minor}";
        }

        public void OnGPIOModuleVersion(string major, string minor)
        {
            GPIOModuleVersion = $"{major}.{minor}";
        }

        /// <summary>
        /// Stored on the shared STMDriver, whose IsReady stays false while RDVIVersion is "*".
        /// </summary>
        public void OnSTMDriverModuleFirmwareVersion(string versionString)
        {
            STMDriver.RDVIVersion = versionString;
        }

        /// <summary>
        /// The version from an SPI config line also becomes the STMDriver's RDVIVersion, the same
        /// field that the STM firmware report sets.
        /// </summary>
        public void OnConfigReportFromSPI(string version, string type)
        {
            IntercomTypeReportedBySPI = type;
            ShieldVersionReportedBySPI = version;
            STMDriver.RDVIVersion = version;
        }

        /// <summary>
        /// Hangs up from the intercom side. Without the STM driver it first sends "1 0 0" to GPIO,
        /// the same command OnRelease sends after clearing a call, even when no call exists. With a
        /// call, audio is torn down, the network leg is released with reason "99", and all call
        /// state is cleared.
        /// </summary>
        public void OnDrop()
        {
            lock (callLock)
            {
                if (!IsSTMDriverUsed())
                {
                    gpioModule.Call("1 0 0");
                }

                if (string.IsNullOrEmpty(callID))
                {
                    logger.Log("INTERCOM: DROP ignored no call in progress");
                }
                else
                {
                    audioChannel.Disconnect();
                    audioChannel.Disengage();
                    logger.Log("INTERCOM: DROP accepted call {0} released", this.callID);
                    rddcConnection.Release(adapterID, callID, "99");
                    callID = string.Empty;
                    isCallConnected = false;
                    ignorePickupAndOpenFromPhysicalPhone = false;
                }
            }
        }

        /// <summary>
        /// Handles a number dialed on the intercom. Any current call is dropped first, followed by
        /// a 500 ms pause. A dialplan entry with a numeric [3] and without the Disabled bit starts
        /// a new call. Unknown or disabled numbers go to SaveCallHistory instead, while entries
        /// with fewer than four fields or a non-numeric [3] are only logged.
        /// </summary>
        public void OnDial(string dialed, string intercomIndex = "")
        {
            if (!string.IsNullOrEmpty(callID))
            {
                logger.Log("INTERCOM: DIAL {0} {1}, another call in progres, dropped", dialed, intercomIndex);
                OnDrop();
                Thread.Sleep(500);
            }

            if (dialplan != null && dialplan.ContainsKey(dialed))
            {
                string[] vFeatures = dialplan[dialed];

                if (vFeatures.Length < 4 || !long.TryParse(vFeatures[3], out long dialpoDisableReason))
                {
                    logger.Log("INTERCOM: DIAL {0} {1} missing or wrong formatted flags parameter (disableReason)", dialed, intercomIndex);
                    return;
                }

                // Only the Disabled bit is tested, so other bits set in [3] do not stop the call.
                if ((dialpoDisableReason & (long)DialplanDisableReason.Disabled) == (long)DialplanDisableReason.Disabled)
                {
                    logger.Log("INTERCOM: DIAL {0} {1} known, virtual call is disabled, ignored", dialed, intercomIndex);

                    this.SaveCallHistory(dialed, intercomIndex);
                    return;
                }

                lock (callLock)
                {
                    // An entry whose [2] is "1" marks the call so that a later handset pickup does
                    // not release it.
                    if (vFeatures[2].Equals("1"))
                    {
                        logger.Log("INTERCOM: DIAL {0} {1} known enabled nophone", dialed, intercomIndex);
                        ignorePickupAndOpenFromPhysicalPhone = true;
                    }
                    else
                    {
                        logger.Log("INTERCOM: DIAL {0} {1} known enabled hasphone", dialed, intercomIndex);
                    }
                    // A new id for each call; CONNECT and RELEASE messages are matched against it.
                    callID = GenerateCallID();
                    logger.Log("NETWORK: CALL SETUP {0} {1} {2} {3}", vFeatures[1], callID, dialed, intercomIndex);
                    rddcConnection.Setup(adapterID, callID, vFeatures[1], dialed, intercomIndex);
                }
            }
            else
            {
                logger.Log("INTERCOM: DIAL {0} {1} unknown ignored", dialed, intercomIndex);

                this.SaveCallHistory(dialed, intercomIndex);
            }
        }

        /// <summary>
        /// Handset pickup on the physical phone. The network leg is released with reason "100" and
        /// audio disengaged. Nothing happens with no call, or once the ignore flag is set.
        /// OnConnect sets that flag, so a pickup after the remote side answered leaves the call
        /// alone.
        /// </summary>
        public void OnPickup()
        {
            lock (callLock)
            {
                if (string.IsNullOrEmpty(callID))
                {
                    logger.Log("INTERCOM: PICKUP ignored, no call in progress");
                    return;
                }
                if (ignorePickupAndOpenFromPhysicalPhone)
                {
                    logger.Log("INTERCOM: PICKUP ignored (IgnorePickupAndOpenFromPhysicalPhone is set), call in progress");
                    return;
                }
                audioChannel.Disengage();
                rddcConnection.Release(adapterID, callID, "100");
                logger.Log("INTERCOM: PICKUP accepted call {0} released", this.callID);
                callID = string.Empty;
                isCallConnected = false;
            }
        }

        public void OnOpenDetected()
        {
            logger.Log("INTERCOM: OPEN detected (local detector)");
        }

        public void OnOpen()
        {
            logger.Log("INTERCOM: OPEN detected (intercom phone button)");
        }

        /// <summary>
        /// Replaces the whole dialplan. Each entry is split on ':' and keyed by its first field, so
        /// a later duplicate number overwrites an earlier one; e.g. "105:201:1:0" becomes key "105"
        /// with value ["105","201","1","0"]. The modules are then restarted, since both the STM
        /// lists and the SPI arguments are built from the dialplan.
        /// </summary>
        public void OnUpdate(List<string> dialplan)
        {
            this.dialplan.Clear();
            StringBuilder sb = new StringBuilder();
            foreach (string dialpoint in dialplan)
            {
                string[] dialpo = dialpoint.Split(":");
                string dialpoNumber = dialpo[0];
                if (this.dialplan.ContainsKey(dialpoNumber))
                {
                    this.dialplan[dialpoNumber] = dialpo;
                }
                else
                {
                    this.dialplan.Add(dialpoNumber, dialpo);
                }
                sb.AppendFormat("{0} ", dialpoint);
            }
            logger.Log("NETWORK: UPDATE received {0} item(s) : {1}", dialplan.Count, sb.ToString());
            StartExternalModules();
        }

        /// <summary>
        /// Parses ';'-separated key:value items such as "key1:v1;key2:v2". Keys are lower-cased
        /// before they are matched against ConfigKey, text after a second ':' is dropped, and items
        /// without ':' are skipped. A value that fails to parse leaves the current setting
        /// unchanged. A change of intercom type, wait time or flags triggers a single restart after
        /// all items are read.
        /// </summary>
        public void OnConfigure(string configureString)
        {
            logger.Log("NETWORK: CONFIGURATION received : {0}", configureString);
            string[] confItems = configureString.Split(";", StringSplitOptions.RemoveEmptyEntries);
            this.configuration.Clear();

            bool externalModulesRestartRequired = false;

            foreach (string confItem in confItems)
            {
                string[] confItemSplitted = confItem.Split(":");
                if (confItemSplitted.Length < 2)
                {
                    continue;
                }
                string confKey = confItemSplitted[0].ToLowerInvariant();
                string confValue = confItemSplitted[1];
                configuration[confKey] = confValue;
                switch (confKey)
                {
                    case ConfigKey.INTERCOM_TYPE:
                        // change intercom type, here handve complete reset
                        if (IntercomTypeReceivedFromRDDC.Equals(confValue))
                        {
                            continue;
                        }
                        IntercomTypeReceivedFromRDDC = confValue;
                        externalModulesRestartRequired = true;
                        break;
                    case ConfigKey.RX_BASE_DB:
                        // change RX volume live
                        if (double.TryParse(confValue,out double rxVolume))
                        {
                            audioChannel.Configuration.RXVolume = rxVolume;
                        }
                        break;
                    case ConfigKey.TX_BASE_DB:
                        // change TX volume live
                        if (double.TryParse(confValue, out double txVolume))
                        {
                            audioChannel.Configuration.TXVolume = txVolume;
                        }
                        break;
                    case ConfigKey.PRIVILEGED_MODE:
                        if (bool.TryParse(confValue, out bool privilegedMode))
                        {
                            this.isPrivilegedMode = privilegedMode;
                        }
                        break;
                    case ConfigKey.FIRMWARE_UPDATE_ENABLED:
                        if (bool.TryParse(confValue, out bool firmwareUpdateEnabled))
                        {
                            // This is a field on RDAA itself, so the setting is shared by every
                            // adapter, not kept per shield.
                            RDAA.m_FirmwareUpdateEnabled = firmwareUpdateEnabled;
                        }
                        break;
                    case ConfigKey.PTT_PAUSE:
                        // change PTT pause live
                        if (double.TryParse(confValue, out double PTTPause))
                        {
                            audioChannel.Configuration.PTTPause = PTTPause;
                        }
                        break;
                    case ConfigKey.PTT_MODE:
                        // change PTT mode live
                        if (bool.TryParse(confValue, out bool PTTMode))
                        {
                            audioChannel.Configuration.PTTMode = PTTMode;
                        }
                        break;
                    case ConfigKey.STM_DRIVER_WAIT_TIME:
                        if (int.TryParse(confValue, out int stmDriverWaitTime))
                        {
                            if (this.stmDriverWaitTime != stmDriverWaitTime)
                            {
                                this.stmDriverWaitTime = stmDriverWaitTime;
                                externalModulesRestartRequired = true;
                            }
                        }
                        break;
                    case ConfigKey.STM_DRIVER_FLAGS:
                        if (int.TryParse(confValue, out int stmDriverFlags))
                        {
                            if (this.stmDriverFlags != stmDriverFlags)
                            {
                                this.stmDriverFlags = stmDriverFlags;
                                externalModulesRestartRequired = true;
                            }
                        }
                        break;
                    case ConfigKey.HEARTBEAT_PERIOD:
                        if (double.TryParse(confValue, out double heartbeatPeriod))
                        {
                            heartbeatModule.HeartBeatPeriod = heartbeatPeriod;
                        }
                        break;
                }
            }

            if (externalModulesRestartRequired)
            {
                StartExternalModules();
            }
        }

        /// <summary>
        /// The remote side answered. It acts only when both the adapter id and the call id match
        /// the current call. The shield is then told to pick up (STM Pickup, or GPIO "1 4 0"), and
        /// audio connects to host:port. Push-to-talk is on when capabilities contain "ptt;", e.g.
        /// "ptt;video;", and off otherwise.
        /// </summary>
        public void OnConnect(string adapterID, string callID, string host, string port, string sessionID, string capabilities)
        {
            lock (callLock)
            {
                if (this.adapterID.Equals(adapterID) && this.callID.Equals(callID))
                {
                    logger.Log("NETWORK: CONNECT received {0} {1} {2} {3}", callID, host, port, capabilities);
                    // A non-numeric port leaves the call unconnected, with none of the state below
                    // changed.
                    if (!int.TryParse(port, out int audioPort))
                    {
                        logger.Log("NETWORK: CONNECT {0} wrong formatted port {1}, ignored", callID, port);
                        return;
                    }
                    ignorePickupAndOpenFromPhysicalPhone = true;
                    if (IsSTMDriverUsed())
                    {
                        stmDriverModule.Pickup(ShieldAddress);
                    }
                    else
                    {
                        gpioModule.Call("1 4 0");
                    }
                    audioChannel.Connect(host, audioPort, capabilities.IndexOf("ptt;") != -1);
                    isCallConnected = true;
                    audioChannel.Engage(sessionID);
                }
            }
        }

        /// <summary>
        /// The network side ended the call. It is ignored for another adapter, when no call exists,
        /// or when the id differs. The STM driver gets Drop either way. GPIO gets "1 7 0" for a
        /// connected call and "1 6 0" for one still alerting, then "1 0 0" once audio is torn down.
        /// All call state is cleared in both cases.
        /// </summary>
        public void OnRelease(string adapterID, string callID, string releaseReason)
        {
            lock (callLock)
            {
                if (this.adapterID.Equals(adapterID))
                {
                    if (string.IsNullOrEmpty(this.callID))
                    {
                        return;
                    }
                    if (this.callID.Equals(callID))
                    {
                        if (isCallConnected)
                        {
                            if (IsSTMDriverUsed())
                            {
                                stmDriverModule.Drop(ShieldAddress);
                            }
                            else
                            {
                                gpioModule.Call("1 7 0");
                            }
                            logger.Log("NETWORK: RELEASE received {0} {1} on connected", callID, releaseReason);
                        }
                        else
                        {
                            if (IsSTMDriverUsed())
                            {
                                stmDriverModule.Drop(ShieldAddress);
                            }
                            else
                            {
                                gpioModule.Call("1 6 0");
                            }
                            logger.Log("NETWORK: RELEASE received {0} {1} on alerted", callID, releaseReason);
                        }
                        this.callID = string.Empty;
                        isCallConnected = false;
                        ignorePickupAndOpenFromPhysicalPhone = false;
                        audioChannel.Disconnect();
                        audioChannel.Disengage();
                        if (!IsSTMDriverUsed())
                        {
                            gpioModule.Call("1 0 0");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs door, relay, alarm and cancel commands. Each known command runs on a Task, so this
        /// method returns at once, and it ends with an Activated reply naming the result, e.g.
        /// "opendoor_complete". The door, relay and alarm tasks take callLock. The cancel task does
        /// not. Unknown commands are only logged.
        /// </summary>
        public void OnActivate(string adapterID, string activityID, string activityCommand)
        {
            if (!this.adapterID.Equals(adapterID))
            {
                return;
            }
            logger.Log("NETWORK: ACTIVATE received {0} {1}", activityID, activityCommand);
            // Without the STM driver the GPIO command depends on call state: "1 1 0" with no call,
            // "1 3 0" plus a 3 s wait while connected, with callLock still held, and "1 2 0" while
            // alerting. The reply is opendoor_complete in every branch.
            if (activityCommand == Command.OPENDOOR_COMMAND)
            {
                Task.Factory.StartNew(delegate
                {
                    lock (callLock)
                    {
                        if (IsSTMDriverUsed())
                        {
                            stmDriverModule.Open(ShieldAddress);
                        }
                        else if (string.IsNullOrEmpty(callID))
                        {
                            gpioModule.Call("1 1 0");
                        }
                        else if (isCallConnected)
                        {
                            gpioModule.Call("1 3 0");
                            Thread.Sleep(3000);
                        }
                        else
                        {
                            gpioModule.Call("1 2 0");
                        }
                        rddcConnection.Activated(this.adapterID, activityID, "opendoor_complete");
                        logger.Log("NETWORK: ACTIVATED sent : {0} {1}", activityID, "opendoor_complete");
                    }
                });
                return;
            }
            else if (activityCommand.Contains(Command.OPENREL_COMMAND))
            {
                int relNumber;
                if (Int32.TryParse(activityCommand.Replace(Command.OPENREL_COMMAND, ""), out int tmp))
                {
                    relNumber = tmp;
                }
                else
                {
                    logger.Log("NETWORK: ERROR PARSING COMMAND: {0}", activityCommand);
                    return;
                }
                Task.Factory.StartNew(delegate
                {
                    lock (callLock)
                    {
                        if (IsSTMDriverUsed())
                        {
                            stmDriverModule.OpenRel(ShieldAddress, relNumber);
                            rddcConnection.Activated(this.adapterID, activityID, "openrel" + relNumber + "_complete");
                            logger.Log("NETWORK: ACTIVATED sent : {0} {1}", activityID, "openrel" + relNumber + "_complete");
                        }
                        else
                        {
                            rddcConnection.Activated(this.adapterID, activityID, "openrel" + relNumber + "_failed");
                            logger.Log("NETWORK: ACTIVATED sent : {0} {1}", activityID, "openrel" + relNumber + "_failed");
                        }
                    }
                });
                return;
            }
            else if (activityCommand == Command.ALARM_COMMAND)
            {
                Task.Factory.StartNew(delegate
                {
                    lock (callLock)
                    {
                        if (IsSTMDriverUsed())
                        {
                            stmDriverModule.AlarmModeOn(ShieldAddress);
                            rddcConnection.Activated(this.adapterID, activityID, "alarm_complete");
                            logger.Log("NETWORK: ACTIVATED sent : {0} {1}", activityID, "alarm_complete");
                        }
                        else
                        {
                            rddcConnection.Activated(this.adapterID, activityID, "alarm_failed");
                            logger.Log("NETWORK: ACTIVATED sent : {0} {1}", activityID, "alarm_failed");
                        }
                    }
                });
                return;
            }
            else if (activityCommand == Command.CANCELSIGNAL_COMMAND)
            {
                // Sets the RDAA-wide cancel event only when this adapter is configured as
                // privileged. Otherwise it replies cancelsignal_failed.
                Task.Factory.StartNew(delegate
                {
                    if (this.isPrivilegedMode)
                    {
                        RDAA.m_CancelSignaled.Set();
                        rddcConnection.Activated(this.adapterID, activityID, "cancelsignal_complete");
                        logger.Log("NETWORK: ACTIVATED sent : {0} {1}", activityID, "cancelsignal_complete");
                        return;
                    }
                    rddcConnection.Activated(this.adapterID, activityID, "cancelsignal_failed");
                    logger.Log("NETWORK: ACTIVATED sent : {0} {1}", activityID, "cancelsignal_failed (priveleged mode flag not set)");
                });
                return;
            }
            logger.Log("NETWORK: ACTIVATE received {0} {1}, command unknown, ignored", activityID, activityCommand);
        }

        /// <summary>
        /// Disables heartbeats and forgets any call locally, without sending a release or a GPIO or
        /// STM command, then stops audio. It finally sets the same RDAA-wide cancel event that a
        /// privileged cancel command sets.
        /// </summary>
        public void OnRDDCConnectionClosed()
        {
            logger.Log("NETWORK: connection closed");
            heartbeatModule.Enabled = false;
            lock (callLock)
            {
                callID = string.Empty;
                isCallConnected = false;
                ignorePickupAndOpenFromPhysicalPhone = false;
            }
            audioChannel?.Stop();
            audioChannel?.Disengage();

            RDAA.m_CancelSignaled.Set();
        }

        public void OnVideoSources()
        {
            logger.Log("NETWORK: VIDEOSOURCES received");
            this.rdvaConnector.GetVideoSources();
        }

        public void OnRDDCConnectionError(string errorMessage)
        {
            logger.Log("NETWORK: ConnectionError={0}. HeartBeatModule = {1}", errorMessage, heartbeatModule.Enabled);
        }

        /// <summary>
        /// A heartbeat reply only updates the module's response time; the id and argument are not
        /// used.
        /// </summary>
        public void OnHeartBeat(string id, string argument)
        {
            heartbeatModule.UpdateResponseTime();
        }

        public void OnInformation(string id, string argument)
        {
            logger.Log("NETWORK: INFORMATION received");
        }

        /// <summary>
        /// Gives 32 hex digits from a new GUID, then "r" if PTT mode is on, then "z". The result is
        /// 34 characters ending "rz" in PTT mode and 33 ending "z" otherwise. The mode is read when
        /// the id is created.
        /// </summary>
        private string GenerateCallID()
        {
            return $"{Guid.NewGuid().ToString("N")}{(audioChannel.Configuration.PTTMode ? "r" : string.Empty)}z";
        }

        /// <summary>
        /// Reports a dial that does not start a real call by sending Setup with UNKNOWN_FLAT_NUMBER
        /// as destination. It also replaces callID with the new id, so the adapter treats it as the
        /// current call: the next dial drops it first, and a CONNECT or RELEASE carrying it is
        /// acted on.
        /// </summary>
        public void SaveCallHistory(string dialed, string intercomIndex)
        {
            lock (callLock)
            {
                callID = GenerateCallID();
                logger.Log("NETWORK: SAVE CALL HISTORY {0} {1} {2}", callID, dialed, intercomIndex);
                rddcConnection.Setup(adapterID, callID, UNKNOWN_FLAT_NUMBER, dialed, intercomIndex);
            }
        }

        /// <summary>
        /// Numeric intercom types of 10 or more use the STM driver. Lower numbers and non-numeric
        /// values, the "*" default included, use GPIO and SPI. For example, "12" gives true, while
        /// "3" and "abc" give false.
        /// </summary>
        private bool IsSTMDriverUsed()
        {
            if (int.TryParse(IntercomTypeReceivedFromRDDC, out int dialer))
            {
                if (dialer < 10)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Prefixes the module's info with the rdvi version, shield version and intercom type, each
        /// followed by '/', e.g. "330/5/12/" plus the info. A RdviVersion that was never set
        /// appears as an empty field.
        /// </summary>
        private void HeartBeat(string info)
        {
            string confDrivenInfo = $"{RdviVersion}/{ShieldVersionReportedBySPI}/{IntercomTypeReceivedFromRDDC}/";
            rddcConnection.Heartbeat(adapterID, confDrivenInfo + info);
            heartbeatModule.UpdateTime();

            loggerHeartbeat.LogHeartbeat($"NETWORK: HEARTBEAT send request");
        }

        /// <summary>
        /// A missed reply closes the RDDC connection and stops all modules through Stop.
        /// </summary>
        private void OnHeartBeatResponseTimeout()
        {
            loggerHeartbeat.LogHeartbeat("NETWORK: HEARTBEAT response timeout, closing connection");
            Stop();
        }

        /// <summary>
        /// Replies "0 " followed by each lease line with spaces turned into ';' and a space after
        /// each line, or just "1 " when rdos.leases is missing. For example, lines "a b" and "c d"
        /// give "0 a;b c;d ".
        /// </summary>
        public void OnLeases()
        {
            logger.Log("NETWORK: LEASES received");
            string leaseFile = Path.Combine(RDAA.systemConfiguration.LeasesPath, RDOS_LEASES_FILE);
            List<string> leasesString = new List<string>();
            StringBuilder leasesStringBuilder = new StringBuilder();
            if (File.Exists(leaseFile))
            {
                leasesString.AddRange(File.ReadAllLines(leaseFile));
                leasesStringBuilder.Append("0 ");
            }
            else
            {
                leasesStringBuilder.Append("1 ");
            }
            foreach (string lease in leasesString) {
                leasesStringBuilder.Append(lease.Replace(" ",";"));
                leasesStringBuilder.Append(" ");
            }
            rddcConnection.Leases(leasesStringBuilder.ToString());
        }

        /// <summary>
        /// Replies "1;" when dhcp.leases exists in LeasesPath, and "0;" when it does not.
        /// </summary>
        public void OnState()
        {
            logger.Log("NETWORK: STATE received");
            bool dhcpLocalInUse = File.Exists(Path.Combine(RDAA.systemConfiguration.LeasesPath, DHCP_LEASES_FILE));
            StringBuilder leasesStringBuilder = new StringBuilder();
            leasesStringBuilder.Append(dhcpLocalInUse ? 1 : 0).Append(";");
            rddcConnection.State(leasesStringBuilder.ToString());
        }

        /// <summary>
        /// Uses null-conditional calls because GPIO and SPI stay null until StartExternalModules
        /// creates them. The call state is left as it is.
        /// </summary>
        public void Stop()
        {
            rddcConnection?.Close();
            gpioModule?.Stop();
            spiModule?.Stop();
            stmDriverModule?.Stop();
            audioChannel?.Stop();
            audioChannel?.Disengage();
        }
    }
}
