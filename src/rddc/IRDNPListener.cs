/*
 * The callbacks RDDCConnection makes for one link. OnMessage picks a method by the message header
 * and passes the arguments on as strings. Unknown or too-short messages, and link errors, go to
 * OnRDDCConnectionError, and a closed link goes to OnRDDCConnectionClosed.
 */
using System.Collections.Generic;

namespace talratec.rdaa.rddc
{
    /// <summary>
    /// Receives what RDDC sends over one link; every method gets the link's shield address first.
    /// </summary>
    public interface IRDNPListener
    {
        void OnUpdate(int shieldAddress, string shieldUID, List<string> dialplan);
        /// <summary>
        /// The port arrives as text; parsing it is left to the listener.
        /// </summary>
        void OnConnect(int shieldAddress, string callID, string host, string port, string sessionID, string capabilities);
        void OnRelease(int shieldAddress, string callID, string releaseReason);
        void OnActivate(int shieldAddress, string activityID, string activityCommand);
        void OnMessage(int shieldAddress, string messageID, string messageBody);
        void OnRDDCConnectionClosed(int shieldAddress);
        void OnConfigure(int shieldAddress, string configureString);
        void OnVideoSources(int shieldAddress);
        void OnRDDCConnectionError(int shieldAddress, string errorMessage);
        void OnHeartBeat(int shieldAddress, string id, string argument);
        void OnInformation(int shieldAddress, string id, string argument);
        void OnLeases(int shieldAddress);
        void OnState(int shieldAddress);
    }
}
