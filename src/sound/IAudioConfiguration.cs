/*
 * Exposes audio volumes, PTT settings and shield-kind flags as read-only values.
 */
namespace talratec.rdaa.sound
{
    public interface IAudioConfiguration
    {
        double AudioRXVolume { get; }
        double AudioTXVolume { get; }
        double AudioPTTPause { get; }
        bool AudioPTTMode { get; }
        bool IsShield3x { get; }
        bool IsShieldMulti { get; }
    }
}
