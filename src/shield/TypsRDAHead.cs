/*
 * Names the two head type strings as shared constants.
 */
namespace talratec.rdaa.shield
{
    public class TypsRDAHead
    {
        public static readonly string Classic = "Classic";
        public static readonly string Pro = "Pro";
    }
}
