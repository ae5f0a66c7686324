using System;
using talratec.rdaa.heartbeat;
using talratec.rdaa.log;
using talratec.rdaa.rddc;
using talratec.rdaa.shield;
using talratec.rdaa.sound;
using talratec.rdaa.video;

namespace talratec.rdaa.pool_shields_log_registrator
{
    /// <summary>
    /// One shield in the pool: its RDDC link, heartbeat, audio channel, video relays and the call
    /// in progress. callID is empty when no call is in progress.
    /// </summary>
    public class PoolShieldsElement
    {
        public string callID = string.Empty;
        /// <summary>
        /// Taken around every change of the call state; callID itself is replaced, so it can't serve.
        /// </summary>
        public readonly object callLock = new object();
        public string messageID = Guid.NewGuid().ToString("N");
        public bool ignorePickupAndOpenFromPhysicalPhone = false;

        public NewShieldAdapter shieldData;
        public RDDCConnection rddc;
        public HeartbeatModule heartbeat;
        public AudioChannel audioChannel;
        public RDVAConnector rdva;
        public RDAPlusLogger logger;

        public PoolShieldsElement(NewShieldAdapter shieldData, RDDCConnection rddc, HeartbeatModule heartbeat, AudioChannel audioChannel, RDVAConnector rdva, RDAPlusLogger logger)
        {
            this.shieldData = shieldData;
            this.rddc = rddc;
            this.heartbeat = heartbeat;
            this.audioChannel = audioChannel;
            this.rdva = rdva;
            this.logger = logger;
        }

        public void Start()
        {
            rddc.Start();
            heartbeat.Start();
            audioChannel.Start();
        }

        public void OnCall(string dialed, string room, string intercomIndex)
        {
            callID = string.Format("{0}{1}z", Guid.NewGuid().ToString("N"), shieldData.AudioPTTMode ? "r" : string.Empty);
            rddc.Setup(shieldData.AdapterUID, callID, room, dialed, intercomIndex);
        }

        /// <summary>
        /// The dispatcher answered: the handset of the flat can no longer take the call, and the
        /// audio goes to the dispatcher's endpoint.
        /// </summary>
        public void OnPickup(string host, int port, bool pttModeIsSupported, string sessionID)
        {
            ignorePickupAndOpenFromPhysicalPhone = true;
            audioChannel.Connect(host, port, pttModeIsSupported);
            audioChannel.Engage(sessionID);
        }

        /// <summary>
        /// Reason 99 tells RDDC that the intercom dropped the call; a drop that RDDC asked for is
        /// not reported back.
        /// </summary>
        public void OnDrop(bool fromIntercom)
        {
            if (fromIntercom)
            {
                rddc.Release(shieldData.AdapterUID, callID, "99");
            }
            audioChannel.Disconnect();
            audioChannel.Disengage();
            ClearCall();
        }

        /// <summary>
        /// The flat's handset took the call: reason 100.
        /// </summary>
        public void OnPickupPhysic()
        {
            audioChannel.Disengage();
            rddc.Release(shieldData.AdapterUID, callID, "100");
            ClearCall();
        }

        public void OnMessage(string text)
        {
            rddc.Message(shieldData.AdapterUID, messageID, text);
        }

        public void OnKeyOpen(string key)
        {
            rddc.KeyOpen(shieldData.AdapterUID, key);
        }

        public void FeedbackActivated(string activityID, string result)
        {
            rddc.Activated(shieldData.AdapterUID, activityID, result);
        }

        /// <summary>
        /// The link is gone: the service ends, and its supervisor starts it again.
        /// </summary>
        public void ConnectionClose()
        {
            heartbeat.Enabled = false;
            ClearCall();
            audioChannel.Stop();
            audioChannel.Disengage();
            RDAA.m_CancelSignaled.Set();
        }

        public void Stop()
        {
            heartbeat.Stop = true;
            rdva.Stop();
            audioChannel.Stop();
            audioChannel.CloseConnections();
            rddc.Dispose();
        }

        private void ClearCall()
        {
            callID = string.Empty;
            ignorePickupAndOpenFromPhysicalPhone = false;
        }
    }
}
