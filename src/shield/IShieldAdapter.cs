// Contains Shield-adapters.
namespace talratec.rdaa.shield
{
    public interface IShieldAdapter
    {
        string IntercomTypeReceivedFromRDDC { get; }

        string Id { get; }

        /// <summary>
        /// Returns a placeholder whose Id and intercom type are both "*", the marker used elsewhere
        /// for a value not yet known.
        /// </summary>
        public static IShieldAdapter Empty()
        {
            return new DummyShieldAdapter();
        }
    }

    public class DummyShieldAdapter : IShieldAdapter
    {
        /// <summary>
        /// These are explicit implementations, so the values are reachable only through an
        /// IShieldAdapter reference.
        /// </summary>
        string IShieldAdapter.IntercomTypeReceivedFromRDDC => "*";
        string IShieldAdapter.Id => "*";
    }
}
