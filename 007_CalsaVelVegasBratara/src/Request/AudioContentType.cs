/*
 * Enumerates the audio content kinds: all, music or sound effects.
 */
namespace CalsaVel.Vegas.Bratara.Request
{
    public enum AudioContentType
    {
        All,
        Music,
        SoundEffects,
    }
}
