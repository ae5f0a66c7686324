/*
 * Declares a video connector contract: listing sources, starting and stopping, and adding or
 * removing a connection that Remove identifies by source address, destination address and
 * destination ID.
 */
namespace talratec.rdaa.video {
    public interface IRDVAConnector {
        void GetVideoSources();
        void Start();
        void Stop();
        void Add(
            string sourceAddress,
            string destinationAddress,
            string destinationID,
            string configuration,
            string[] multipleSources);
        void Remove(string sourceAddress, string destinationAddress, string destinationID);
    }
}
