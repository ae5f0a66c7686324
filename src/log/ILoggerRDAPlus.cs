/*
 * Logging contract HeartbeatModule uses for its heartbeat status lines; RDAPlusLogger implements
 * it.
 */
namespace talratec.rdaa.log
{
    public interface ILoggerRDAPlus
    {
        void LogHeartbeat(string format);
    }
}
