/*
 * Five string constants holding command words: opendoor, openrel, alarm, cancelsignal and message.
 */
namespace talratec.rdaa.shield
{
    static class Command
    {
        public const string OPENDOOR_COMMAND = "opendoor";
        public const string OPENREL_COMMAND = "openrel";
        public const string ALARM_COMMAND = "alarm";
        public const string CANCELSIGNAL_COMMAND = "cancelsignal";
        public const string MESSAGE_COMMAND = "message";
    }
}
