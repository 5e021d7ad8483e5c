/*
 * The base of every decoded media source: its format and loop region in frames, the level
 * markers that MediaLibrary copies from the media, and the seek and read that each codec
 * provides. Read fills interleaved floats and returns the frames read, fewer at the end.
 */
#nullable disable
namespace NorteDor.AkPlayer
{
    public abstract class PcmSource
    {
        public int Channels, Rate, Length, LoopStart, LoopEnd;
        /// <summary>
        /// Level markers: source frames in ascending order and their levels in dB, or null.
        /// </summary>
        public int[] HdrPos;
        public float[] HdrDb;

        public abstract void Seek(int frame);
        public abstract int Read(float[] dst, int offset, int frames);

        /// <summary>
        /// The level of the last marker at or before frame; before the first marker its level
        /// holds, and without markers the level is 0 dB.
        /// </summary>
        public float HdrAt(int frame)
        {
            if (HdrPos == null || HdrPos.Length == 0) return 0f;
            int i = 0;
            while (i + 1 < HdrPos.Length && HdrPos[i + 1] <= frame) i++;
            return HdrDb[i];
        }
    }
}
