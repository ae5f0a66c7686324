/*
 * Contract for shield detection: a start step and two queries about the shield kind.
 */
namespace talratec.rdaa.shield
{
    public interface IShieldDetector
    {
        void ProcessStart();

        bool IsShield30();

        bool IsMultiShield();
    }
}
