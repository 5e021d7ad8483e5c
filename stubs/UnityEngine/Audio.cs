/*
 * Stand-in for the game engine's audio members (UnityEngine): the settings, clip and source that
 * the sound engine's Mixer sets up. A playing source is what EngineHost.AudioFilter feeds.
 */
namespace UnityEngine
{
    public static class AudioSettings
    {
        public static int outputSampleRate = 48000;
    }

    public sealed class AudioClip : Object
    {
        public int samples, channels, frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true, bypassListenerEffects, bypassReverbZones;
        public float spatialBlend, volume = 1f;
        public int priority = 128;
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = true; }
    }
}
