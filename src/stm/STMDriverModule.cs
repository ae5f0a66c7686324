using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using talratec.rdaa.process;

namespace talratec.rdaa.stm
{
    /// <summary>
    /// Runs the STM driver, turns its output lines into listener calls and sends it commands,
    /// one line each.
    /// </summary>
    public class STMDriverModule : ProcessWrapper, ISTMDriverModule
    {
        private const string DriverDirectory = "/var/rdos/rdvi-software/shared";
        private const string DriverPath = DriverDirectory + "/RDA_STM_Driver";

        private readonly IStmDriverListener m_Listener;
        private readonly object m_WriteLock = new object();
        /// <summary>
        /// Addresses the driver has reported with a shield line, kept across restarts.
        /// </summary>
        private readonly HashSet<int> m_ReportedAddresses = new HashSet<int>();
        private volatile string m_DriverVersion = "*";
        private bool m_StartedBefore;
        /// <summary>
        /// Set by a restart: intercom and dialplan are resent once the new driver reports its version.
        /// </summary>
        private volatile bool m_RestorePending;
        /// <summary>
        /// Between Start and Stop; commands outside it are logged as not sent.
        /// </summary>
        private bool m_Running;

        public STMDriverModule(IStmDriverListener listener)
        {
            m_Listener = listener;
        }

        /// <summary>
        /// Creates the process anew each time, since Kill drops the previous one.
        /// </summary>
        public override void Start()
        {
            lock (m_WriteLock)
            {
                m_RestorePending = m_StartedBefore;
                m_StartedBefore = true;
                Kill();
                initProcess(DriverPath, string.Empty, DriverDirectory);
                base.Start();
                m_Running = true;
            }
            logger.Log("STMDriverModule: driver started");
        }

        public override void Stop()
        {
            logger.Log("STMDriverModule: driver is being stopped");
            lock (m_WriteLock)
            {
                m_Running = false;
                Kill();
            }
        }

        /// <summary>
        /// The last version the driver reported; a restart keeps it until the new driver reports.
        /// </summary>
        public string GetDriverVersion() => m_DriverVersion;

        /// <summary>
        /// Virtual and blacklisted rooms, comma-separated, "-" when none; blacklisted rooms only for
        /// drivers that support them.
        /// </summary>
        public void SendDialplan(int address)
        {
            string virtualRooms = JoinRooms(m_Listener.GetRoomsVirtual(address));
            string blackRooms = DependencyVersion.BlackListSupportByDriver(GetDriverVersion())
                ? JoinRooms(m_Listener.GetRoomsBlack(address))
                : "-";
            Send(string.Format("dialplan {0} {1} {2}", address, virtualRooms, blackRooms));
        }

        public void Intercom(int address, string type) => Send(string.Format("intercom {0} {1}", address, type));

        public void Pickup(int address) => Send(string.Format("pickup {0}", address));

        public void Drop(int address) => Send(string.Format("drop {0}", address));

        public void Open(int address) => Send(string.Format("open {0}", address));

        public void OpenRel(int address, int relay) => Send(string.Format("openrel {0} {1}", address, relay));

        public void AlarmModeOn(int address) => Send(string.Format("alarm {0}", address));

        /// <summary>
        /// Line breaks in the text become spaces, so the command stays one line.
        /// </summary>
        public void Message(string text, int address)
        {
            string body = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            Send(string.Format("message {0} {1}", address, body));
        }

        private static string JoinRooms(List<string> rooms)
        {
            if (rooms == null || rooms.Count == 0)
            {
                return "-";
            }
            return string.Join(",", rooms);
        }

        /// <summary>
        /// Writes one command line; dropped when the driver is not running.
        /// </summary>
        private void Send(string command)
        {
            try
            {
                lock (m_WriteLock)
                {
                    if (!m_Running)
                    {
                        logger.Log("STMDriverModule: driver not running, command not sent: {0}", command);
                        return;
                    }
                    WriteLine("{0}", command);
                }
                logger.Log("STMDriverModule: command sent: {0}", command);
            }
            catch (Exception e)
            {
                logger.Log("STMDriverModule: command {0} failed: {1}", command, e.Message);
            }
        }

        /// <summary>
        /// Runs on the output reader thread, one line at a time, so events keep the driver's order.
        /// </summary>
        protected override void OnOutputLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#"))
            {
                return;
            }
            try
            {
                if (!HandleLine(line.Trim()))
                {
                    logger.Log("STMDriverModule: line ignored: {0}", line);
                }
            }
            catch (Exception e)
            {
                logger.Log("STMDriverModule: line {0} failed: {1}", line, e);
            }
        }

        /// <summary>
        /// False for an unknown line, a non-numeric address or too few fields.
        /// </summary>
        private bool HandleLine(string line)
        {
            string[] tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string header = tokens[0];
            if (header == "version")
            {
                if (tokens.Length < 2) return false;
                OnVersion(tokens[1]);
                return true;
            }
            if (tokens.Length < 2 || !int.TryParse(tokens[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int address))
            {
                return false;
            }
            switch (header)
            {
                case "shield":
                    if (tokens.Length < 7) return false;
                    lock (m_ReportedAddresses)
                    {
                        m_ReportedAddresses.Add(address);
                    }
                    m_Listener.AddShield(address, tokens[2], tokens[3], tokens[4], tokens[5], tokens[6]);
                    return true;
                case "remove":
                    lock (m_ReportedAddresses)
                    {
                        m_ReportedAddresses.Remove(address);
                    }
                    m_Listener.RemoveShieldInPool(address);
                    return true;
                case "dial":
                    if (tokens.Length < 3) return false;
                    m_Listener.OnDial(address, tokens[2], tokens.Length > 3 ? tokens[3] : string.Empty);
                    return true;
                case "drop":
                    m_Listener.OnDrop(address);
                    return true;
                case "pickup":
                    m_Listener.OnPickup(address);
                    return true;
                case "open":
                    m_Listener.OnOpen(address);
                    return true;
                case "opendetected":
                    m_Listener.OnOpenDetected(address);
                    return true;
                case "keyopen":
                    if (tokens.Length < 3) return false;
                    m_Listener.OnKeyOpen(address, tokens[2]);
                    return true;
                case "message":
                    m_Listener.OnMessage(address, RestAfter(line, 2));
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The text of the line after its first count words, as written.
        /// </summary>
        private static string RestAfter(string line, int count)
        {
            int index = 0;
            for (int word = 0; word < count; word++)
            {
                while (index < line.Length && line[index] == ' ') index++;
                while (index < line.Length && line[index] != ' ') index++;
            }
            return index < line.Length ? line.Substring(index + 1) : string.Empty;
        }

        /// <summary>
        /// Stores the version; after a restart, resends intercom type and dialplan of each address
        /// the driver reported before that the pool still holds.
        /// </summary>
        private void OnVersion(string version)
        {
            m_DriverVersion = version;
            logger.Log("STMDriverModule: driver version {0}", version);
            m_Listener.OnSTMDriverVersion(version);
            if (!m_RestorePending)
            {
                return;
            }
            m_RestorePending = false;
            List<int> restore;
            lock (m_ReportedAddresses)
            {
                restore = m_ReportedAddresses.OrderBy(a => a).ToList();
            }
            foreach (int address in restore)
            {
                if (m_Listener.ExistAddressPoolShield(address))
                {
                    Intercom(address, m_Listener.GetShieldIntercom(address));
                    SendDialplan(address);
                }
            }
        }

        protected override void OnErrorLine(string line)
        {
            logger.Log("STMDriverModule: driver error output: {0}", line);
        }

        protected override void OnExit()
        {
            logger.Log("STMDriverModule: driver exited");
        }
    }
}
