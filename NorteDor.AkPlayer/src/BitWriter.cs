/*
 * LSB-first bit writer, the counterpart of BitReader: VorbisSetup and VorbisDecoder use it to
 * rebuild standard Vorbis packets from this media's packed ones. The buffer grows as bits are
 * written, and ToArray pads the last byte with zero bits.
 */
#nullable disable
using System;

namespace NorteDor.AkPlayer
{
    public sealed class BitWriter
    {
        private byte[] d = new byte[256];
        public long Bit;

        public void Write(uint v, int n)
        {
            for (int i = 0; i < n; i++, Bit++)
            {
                if ((Bit >> 3) >= d.Length) Array.Resize(ref d, d.Length * 2);
                if (((v >> i) & 1) != 0) d[Bit >> 3] |= (byte)(1 << (int)(Bit & 7));
            }
        }

        // Moves n bits (at most 32) from r unchanged and returns them.
        public uint Copy(BitReader r, int n)
        {
            uint v = r.Read(n);
            Write(v, n);
            return v;
        }

        public byte[] ToArray()
        {
            var r = new byte[(Bit + 7) >> 3];
            Array.Copy(d, r, r.Length);
            return r;
        }
    }
}
