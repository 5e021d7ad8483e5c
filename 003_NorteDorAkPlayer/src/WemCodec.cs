/*
 * Names the codecs a media entry may use, with Unknown as the zero default.
 */
namespace NorteDor.AkPlayer
{
    public enum WemCodec
    {
        Unknown,
        ImaAdpcm,
        Vorbis,
        Pcm,
    }
}
