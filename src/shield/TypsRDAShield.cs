/*
 * Names the two shield type strings as shared constants.
 */
namespace talratec.rdaa.shield
{
    public class TypsRDAShield
    {
        public static readonly string Shield = "Shield";
        public static readonly string ShieldI = "iShield";
    }
}
