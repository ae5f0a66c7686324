/*
 * Audio settings that ShieldAdapter.OnConfigure changes live; PTTMode also adds "r" to new call
 * ids.
 */
namespace talratec.rdaa.sound
{
    public class AudioConfiguration
    {
        public bool PTTMode { get; set; } = false;

        public double RXVolume { get; set; } = 60;

        public double TXVolume { get; set; } = 60;

        public double PTTPause { get; set; } = 1000;
    }
}
