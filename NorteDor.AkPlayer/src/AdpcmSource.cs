/*
 * Decodes IMA ADPCM media one block at a time into a staging buffer and copies frames out as Read
 * asks for them. A block of BlockAlign bytes holds one sub-block per channel, one after the other;
 * each starts with a 4-byte header (first sample, step index, one unused byte) followed by 4-bit
 * codes, low nibble first. Seek restarts decoding at the start of the target frame's block.
 */
#nullable disable
using System;

namespace NorteDor.AkPlayer
{
    public sealed class AdpcmSource : PcmSource
    {
        private static readonly int[] Steps =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17,
            19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
            50, 55, 60, 66, 73, 80, 88, 97, 107, 118,
            130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
            337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
            876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
            2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358,
            5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
            15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767,
        };
        private static readonly int[] IndexAdj = { -1, -1, -1, -1, 2, 4, 6, 8 };

        private readonly byte[] buf;
        private readonly int data, size, align;
        private readonly float[] pcm;
        /// <summary>
        /// have is the number of frames decoded into pcm and used how many have been handed out;
        /// next is the block to decode next, and skip the frames Seek wants dropped from it.
        /// </summary>
        private int have, used, next, skip;

        public AdpcmSource(Wem w)
        {
            buf = w.Buf; data = w.DataOffset; size = w.DataSize; align = w.BlockAlign;
            Channels = w.Channels;
            Rate = w.SampleRate;
            // Whole blocks plus the frames a final short block holds.
            Length = size / align * Frames(align) + Frames(size % align);
            LoopStart = Math.Max(0, w.LoopStart);
            LoopEnd = w.LoopEnd > 0 ? Math.Min(w.LoopEnd, Length) : Length;
            pcm = new float[Frames(align) * Channels];
        }

        // A 36-byte sub-block gives its header sample and two per code byte: 65 frames.
        private int Frames(int bytes)
        {
            int sub = bytes / Channels;
            return sub < 4 ? 0 : 1 + (sub - 4) * 2;
        }

        public override void Seek(int frame)
        {
            int fpb = Frames(align);
            next = frame / fpb; skip = frame % fpb;
            have = used = 0;
        }

        public override int Read(float[] dst, int offset, int frames)
        {
            int n = 0;
            while (n < frames)
            {
                if (used == have)
                {
                    have = Decode(next++);
                    used = Math.Min(skip, have); skip = 0;
                    if (have == 0) break;
                    continue;
                }
                int t = Math.Min(frames - n, have - used);
                Array.Copy(pcm, used * Channels, dst, offset + n * Channels, t * Channels);
                n += t; used += t;
            }
            return n;
        }

        // Decodes block b into pcm, interleaved, and returns its frames (0 past the data).
        private int Decode(int b)
        {
            int start = data + b * align;
            int bytes = Math.Min(align, data + size - start), frames = Frames(bytes), sub = bytes / Channels;
            if (frames == 0) return 0;
            for (int c = 0; c < Channels; c++)
            {
                int p = start + c * sub;
                int sample = BitConverter.ToInt16(buf, p), index = buf[p + 2];
                pcm[c] = sample / 32768f;
                for (int i = 1; i < frames; i++)
                {
                    int code = buf[p + 4 + (i - 1) / 2] >> ((i - 1) & 1) * 4 & 15;
                    int step = Steps[index], diff = step >> 3;
                    if ((code & 4) != 0) diff += step;
                    if ((code & 2) != 0) diff += step >> 1;
                    if ((code & 1) != 0) diff += step >> 2;
                    sample = Math.Max(-32768, Math.Min(32767, (code & 8) != 0 ? sample - diff : sample + diff));
                    index = Math.Max(0, Math.Min(88, index + IndexAdj[code & 7]));
                    pcm[i * Channels + c] = sample / 32768f;
                }
            }
            return frames;
        }
    }
}
