/*
 * Contract that hands out the next audio channel ports for a shield address.
 */
namespace talratec.rdaa.sound
{
    public interface IAudioChannelPortsPool
    {
        AudioChannelPorts NextAudioChannelPorts(int shieldAddress);
    }
}
