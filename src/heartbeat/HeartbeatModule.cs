/*
 * Runs a background loop that, about once a second, sends a heartbeat when more than
 * HeartBeatPeriod seconds have passed since the last one, and watches for replies. Other code must
 * call UpdateResponseTime when a reply arrives; after 2.5 periods without one, the module disables
 * itself and sets the shared RDAA.m_CancelSignaled event, which also ends the loop. Start may be
 * called again, and a counter makes any older loop exit on its next pass.
 */
using System;
using System.Threading.Tasks;
using talratec.rdaa.log;

namespace talratec.rdaa.heartbeat
{
    public class HeartbeatModule
    {
        private IHeartbeatConfiguration Configuration;
        private int addressShield;
        private readonly IHearbeatRDDC hearbeatRDDC;
        private readonly ILoggerRDAPlus shieldLogger;
        public bool Stop { get; set; } = false;
        public bool Enabled { get; set; } = true;
        public HeartbeatModule(int addressShield, IHeartbeatConfiguration heartbeatConfiguration, IHearbeatRDDC heartbeatRDDC, ILoggerRDAPlus shieldLogger)
        {
            Configuration = heartbeatConfiguration;
            this.hearbeatRDDC = heartbeatRDDC;
            this.shieldLogger = shieldLogger;
            this.addressShield = addressShield;
        }
        
        /// <summary>
        /// Start resets both times, so the first beat goes out about one period after Start and the
        /// reply timeout is counted from Start.
        /// </summary>
        DateTime lastBeat;
        DateTime lastResponseBeat;
        /// <summary>
        /// Counts the Starts; a loop whose Start is no longer the latest ends.
        /// </summary>
        int run;

        public void Start()
        {
            Stop = false;
            int thisRun = ++run;
            lastBeat = DateTime.Now;
            lastResponseBeat = DateTime.Now;
            Task.Factory.StartNew(() =>
            {
                // WaitOne(1000) returns true once the cancel event is set, which ends the loop;
                // otherwise it only paces the loop to about one pass per second.
                while (!RDAA.m_CancelSignaled.WaitOne(1000))
                {
                    if (thisRun != run)
                    {
                        break;
                    }
                    if (Stop)
                    {
                        Stop = false;
                        break;
                    }
                    if (Enabled)
                    {
                        // Example: with HeartBeatPeriod 30, a beat is sent once more than 30 s
                        // have passed, and the reply timeout below fires after more than 75 s
                        // without UpdateResponseTime.
                        if (DateTime.Now.Subtract(lastBeat).TotalSeconds > Configuration.HeartBeatPeriod)
                        {
                            lastBeat = DateTime.Now;
                            // The eight slash-separated fields are: application version, OS image
                            // version, uptime as dd:hh:mm:ss, IP address, period, STM driver
                            // version, then user and privileged CPU time as a percent of uptime
                            // over all cores. For example, 6000 ms of user time over 100000 ms of
                            // uptime on 4 cores gives 1.500.
                            string info = string.Format("{0}/{1}/{2}/{3}/{4}/{5}/{6}/{7}",
                                RDAA.systemConfiguration.ApplicationVersion,
                                RDAA.systemConfiguration.OsImageVersion,
                                DateTime.Now.Subtract(RDAA.mainProcess.StartTime).ToString("dd\\:hh\\:mm\\:ss"),
                                RDAA.systemConfiguration.IPAddress,
                                string.Format("{0:0.000}",Configuration.HeartBeatPeriod),
                                Configuration.HeartBeatSTMDriverVersion,
                                string.Format("{0:0.000}",(RDAA.mainProcess.UserProcessorTime.TotalMilliseconds * 100) / (DateTime.Now.Subtract(RDAA.mainProcess.StartTime).TotalMilliseconds * Environment.ProcessorCount)),
                                string.Format("{0:0.000}", (RDAA.mainProcess.PrivilegedProcessorTime.TotalMilliseconds * 100) / (DateTime.Now.Subtract(RDAA.mainProcess.StartTime).TotalMilliseconds * Environment.ProcessorCount))
                            );
                            OnHeartBeat(info);
                            shieldLogger.LogHeartbeat("NETWORK: HEARTBEAT send request");
                        }
                        if (DateTime.Now.Subtract(lastResponseBeat).TotalSeconds > Configuration.HeartBeatPeriod * 2.5)
                        {
                            Enabled = false;
                            UpdateResponseTime();
                            shieldLogger.LogHeartbeat("NETWORK: HEARTBEAT response timeout, closing connection");
                            RDAA.m_CancelSignaled.Set();
                        }
                    }
                }
            });
        }
        public void UpdateTime()
        {
            lastBeat = DateTime.Now;
        }
        public void UpdateResponseTime()
        {
            lastResponseBeat = DateTime.Now;
        }

        private void OnHeartBeat(string heartbeatInfo)
        {
            string heartbeatPrefix = string.Format("{0}/{1}/{2}/", Configuration.RDVIVersion, "*", Configuration.IntercomType);
            hearbeatRDDC.SendHeartbeat(Configuration.AdapterUID, heartbeatPrefix + heartbeatInfo);
            UpdateTime();
        }
    }
}
