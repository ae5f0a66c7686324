/*
 * Logging contract taking a format string and arguments; MainLogger and RDAPlusLogger implement
 * it.
 */
namespace talratec.rdaa.log
{
    public interface ILogger
    {
        void Log(string format, params object[] arguments);
    }
}
