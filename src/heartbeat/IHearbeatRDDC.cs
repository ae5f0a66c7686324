/*
 * HeartbeatModule sends each heartbeat through this: the adapter UID and the slash-separated info.
 */
namespace talratec.rdaa.heartbeat
{
    public interface IHearbeatRDDC
    {
        void SendHeartbeat(string uid, string info);
    }
}
