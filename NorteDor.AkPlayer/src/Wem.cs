/*
 * Walks the RIFF chunks of one embedded sound file and records its format fields, first loop
 * region and level markers, along with the absolute offsets of its fmt and data chunks inside the
 * shared bank buffer. Parse is the only entry point, and callers read the returned object's
 * fields.
 */
using System;

namespace NorteDor.AkPlayer
{
    public enum WemCodec
    {
        /// <summary>
        /// Unknown covers every format tag that the fmt branch does not match, and also files with
        /// no usable fmt chunk.
        /// </summary>
        Unknown,
        Adpcm,  // wFormatTag 0x0002
        Vorbis, // 0xFFFF
        Pcm,    // 0x0001 and 0xFFFE
    }

    // One .wem inside a loaded buffer. Parse throws FormatException when the
    // data does not start with RIFF.
    public sealed class Wem
    {
        public WemCodec Codec;
        public int Channels;
        public int SampleRate;
        public int BlockAlign;

        public byte[] Buf; // the bank's file, shared by every Wem parsed from it
        public int FmtOffset, FmtSize, DataOffset, DataSize;
        // -1 when the file has no loop
        public int LoopStart = -1, LoopEnd = -1;

        public VorbisSetup Setup;
        public int[] HdrPos; public float[] HdrDb;

        /// <summary>
        /// off is where the file starts inside buf, and size is clamped to what the buffer holds,
        /// so the walk never reads past its end.
        /// </summary>
        public static Wem Parse(byte[] buf, int off, int size)
        {
            if (BitConverter.ToUInt32(buf, off) != 0x46464952)
                throw new FormatException("not RIFF");

            var w = new Wem { Buf = buf };
            // Scanning starts 12 bytes in, after the RIFF id, size and form type.
            int end = off + Math.Min(size, buf.Length - off), p = off + 12;

            while (p + 8 <= end)
            {
                uint id = BitConverter.ToUInt32(buf, p);
                int len = BitConverter.ToInt32(buf, p + 4);
                int c = p + 8;
                if (len < 0) break;
                // A chunk that claims more bytes than remain is still recorded if it is data, with
                // its size clamped, and then the walk stops.
                bool inside = len <= end - c;
                if (id == 0x20746d66 && inside && len >= 14) // fmt
                {
                    ushort tag = BitConverter.ToUInt16(buf, c);
                    w.Channels = BitConverter.ToUInt16(buf, c + 2);
                    w.SampleRate = BitConverter.ToInt32(buf, c + 4);
                    w.BlockAlign = BitConverter.ToUInt16(buf, c + 12);
                    w.FmtOffset = c; w.FmtSize = len;
                    w.Codec = tag == 0xFFFF ? WemCodec.Vorbis
                            : tag == 0x0002 ? WemCodec.Adpcm
                            : (tag == 0x0001 || tag == 0xFFFE) ? WemCodec.Pcm
                            : WemCodec.Unknown;
                }
                else if (id == 0x6c706d73 && inside && len >= 44) // smpl
                {
                    // first loop only
                    if (BitConverter.ToInt32(buf, c + 28) > 0 && len >= 52)
                    {
                        w.LoopStart = BitConverter.ToInt32(buf, c + 44);
                        // The smpl chunk stores the last looped sample inclusively, so adding one
                        // gives an exclusive end: a stored 999 gives LoopEnd 1000.
                        w.LoopEnd = BitConverter.ToInt32(buf, c + 48) + 1;
                    }
                }
                else if (id == 0x20646b61 && inside && len >= 16) // akd
                {
                    int count = BitConverter.ToInt32(buf, c + 8);
                    // Entries are 6 bytes each starting at offset 16, a 32-bit position followed
                    // by a 16-bit level that is negated. A 28-byte chunk allows at most 2 entries,
                    // and a larger count leaves both arrays null.
                    if (count > 0 && count <= (len - 16) / 6)
                    {
                        w.HdrPos = new int[count];
                        w.HdrDb = new float[count];
                        for (int i = 0; i < count; i++)
                        {
                            w.HdrPos[i] = BitConverter.ToInt32(buf, c + 16 + i * 6);
                            w.HdrDb[i] = -BitConverter.ToUInt16(buf, c + 20 + i * 6);
                        }
                    }
                }
                else if (id == 0x61746164) // data
                {
                    w.DataOffset = c;
                    w.DataSize = Math.Min(len, end - c);
                }
                if (!inside) break;
                // Chunk bodies are padded to an even length, so a 5-byte chunk moves p 14 bytes
                // past its header.
                p = c + len + (len & 1);
            }
            return w;
        }
    }
}
