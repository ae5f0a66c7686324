/*
 * Contract that returns a video source string for an adapter ID.
 */
namespace talratec.rdaa.video
{
    public interface IRDVIListener
    {
        string GetVideoSource(string adapterID);
    }
}
