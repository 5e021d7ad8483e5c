/*
 * What every decoder of one Vorbis media shares, worked out once and kept in Wem.Setup: the three
 * standard header packets rebuilt from the fmt chunk and the packed setup packet, and each mode's
 * block flag, which VorbisDecoder needs to restore the window flags of long audio packets.
 * The packed setup names its codebooks by index into the codebook list and drops the type fields
 * that have only one possible value; everything else is copied through bit for bit.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace NorteDor.AkPlayer
{
    public sealed class VorbisSetup
    {
        public byte[][] Headers; // identification, comment, setup
        public bool[] BlockFlags; // per mode: true for a long block

        public VorbisSetup(Wem w, List<byte[]> books)
        {
            byte[] b = w.Buf;
            int f = w.FmtOffset, e0 = b[f + 0x40], e1 = b[f + 0x41];
            var id = Header(1);
            id.Write(0, 32); id.Write((uint)w.Channels, 8); id.Write((uint)w.SampleRate, 32);
            id.Write(0, 32); id.Write(0, 32); id.Write(0, 32);
            id.Write((uint)Math.Min(e0, e1), 4); id.Write((uint)Math.Max(e0, e1), 4); id.Write(1, 1);
            var cm = Header(3);
            cm.Write(0, 32); cm.Write(0, 32); cm.Write(1, 1);

            int p = w.DataOffset + BitConverter.ToInt32(b, f + 0x28);
            var r = new BitReader(b, p + 2, BitConverter.ToUInt16(b, p));
            var s = Header(5);
            int n = (int)s.Copy(r, 8) + 1;
            for (int i = 0; i < n; i++) Book(books[(int)r.Read(10)], s);
            // one time-domain transform, type 0
            s.Write(0, 6); s.Write(0, 16);
            n = (int)s.Copy(r, 6) + 1;
            for (int i = 0; i < n; i++) { s.Write(1, 16); Floor1(r, s); }
            n = (int)s.Copy(r, 6) + 1;
            for (int i = 0; i < n; i++) { s.Write(r.Read(2), 16); Residue(r, s); }
            n = (int)s.Copy(r, 6) + 1;
            for (int i = 0; i < n; i++) { s.Write(0, 16); Mapping(r, s, w.Channels); }
            n = (int)s.Copy(r, 6) + 1;
            BlockFlags = new bool[n];
            for (int i = 0; i < n; i++)
            {
                BlockFlags[i] = s.Copy(r, 1) != 0;
                s.Write(0, 32); // window and transform types
                s.Copy(r, 8);
            }
            s.Write(1, 1);
            Headers = new[] { id.ToArray(), cm.ToArray(), s.ToArray() };
        }

        private static BitWriter Header(uint type)
        {
            var o = new BitWriter();
            o.Write(type, 8);
            foreach (char c in "vorbis") o.Write(c, 8);
            return o;
        }

        // A packed codebook widens to the standard one: sync, 16-bit dimensions, 24-bit entries,
        // 5-bit lengths and a 4-bit lookup type.
        private static void Book(byte[] d, BitWriter s)
        {
            var r = new BitReader(d, 0, d.Length);
            s.Write(0x564342, 24);
            int dim = (int)r.Read(4), entries = (int)r.Read(14);
            s.Write((uint)dim, 16); s.Write((uint)entries, 24);
            if (s.Copy(r, 1) != 0)
            {
                s.Copy(r, 5);
                for (int cur = 0; cur < entries; )
                    cur += (int)s.Copy(r, BitReader.ILog((uint)(entries - cur)));
            }
            else
            {
                int cl = (int)r.Read(3);
                bool sparse = s.Copy(r, 1) != 0;
                for (int i = 0; i < entries; i++)
                    if (!sparse || s.Copy(r, 1) != 0) s.Write(r.Read(cl), 5);
            }
            if (!r.Flag()) { s.Write(0, 4); return; }
            s.Write(1, 4);
            s.Copy(r, 32); s.Copy(r, 32);
            int bits = (int)s.Copy(r, 4) + 1;
            s.Copy(r, 1);
            for (int i = Codebooks.Quantvals(entries, dim); i > 0; i--) s.Copy(r, bits);
        }

        private static void Floor1(BitReader r, BitWriter s)
        {
            int parts = (int)s.Copy(r, 5), top = -1;
            var pc = new int[parts];
            for (int i = 0; i < parts; i++) top = Math.Max(top, pc[i] = (int)s.Copy(r, 4));
            var dims = new int[top + 1];
            for (int c = 0; c <= top; c++)
            {
                dims[c] = (int)s.Copy(r, 3) + 1;
                int sub = (int)s.Copy(r, 2);
                if (sub > 0) s.Copy(r, 8);
                for (int j = 0; j < 1 << sub; j++) s.Copy(r, 8);
            }
            s.Copy(r, 2);
            int rb = (int)s.Copy(r, 4);
            for (int i = 0; i < parts; i++)
                for (int j = 0; j < dims[pc[i]]; j++) s.Copy(r, rb);
        }

        private static void Residue(BitReader r, BitWriter s)
        {
            s.Copy(r, 24); s.Copy(r, 24); s.Copy(r, 24);
            int cls = (int)s.Copy(r, 6) + 1;
            s.Copy(r, 8);
            var casc = new int[cls];
            for (int c = 0; c < cls; c++)
            {
                casc[c] = (int)s.Copy(r, 3);
                if (s.Copy(r, 1) != 0) casc[c] |= (int)s.Copy(r, 5) << 3;
            }
            for (int c = 0; c < cls; c++)
                for (int j = 0; j < 8; j++)
                    if ((casc[c] >> j & 1) != 0) s.Copy(r, 8);
        }

        private static void Mapping(BitReader r, BitWriter s, int channels)
        {
            int subs = s.Copy(r, 1) != 0 ? (int)s.Copy(r, 4) + 1 : 1;
            if (s.Copy(r, 1) != 0)
            {
                int steps = (int)s.Copy(r, 8) + 1, cb = BitReader.ILog((uint)(channels - 1));
                for (int i = 0; i < steps; i++) { s.Copy(r, cb); s.Copy(r, cb); }
            }
            s.Copy(r, 2);
            if (subs > 1) for (int c = 0; c < channels; c++) s.Copy(r, 4);
            for (int i = 0; i < subs; i++) { s.Copy(r, 8); s.Copy(r, 8); s.Copy(r, 8); }
        }
    }
}
