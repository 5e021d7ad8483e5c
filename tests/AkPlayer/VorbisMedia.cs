/*
 * Builds Vorbis media in the engine's layout for tests: OggVorbisEncoder encodes two tones, and
 * its packets are rewritten in packed form (setup naming codebooks by index into a shared list of
 * packed codebooks, audio packets without the type bit and long-block window flags) inside a
 * RIFF/WAVE with the 0x42-byte fmt chunk. The same packets paged as Ogg give the reference.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorteDor.AkPlayer;
using OggVorbisEncoder;

namespace NorteDor.Tests.AkPlayer
{
    public static class VorbisMedia
    {
        // Media of `seconds` of two tones, silent for the first third; its codebooks are found in
        // or appended to books, so one list serves many media (other qualities add other books).
        // ogg is the same audio as an Ogg stream. loopEnd is exclusive; without loopStart, no smpl.
        public static byte[] Make(int channels, int rate, double seconds, List<byte[]> books, out byte[] ogg,
            int loopStart = -1, int loopEnd = -1, float quality = 0.4f)
        {
            // There are n frames a channel; channel c carries 440 + 110c Hz plus 1500 Hz, after
            // n/3 zero frames.
            int n = (int)(rate * seconds);
            var pcm = new float[channels][];
            for (int c = 0; c < channels; c++)
            {
                pcm[c] = new float[n];
                for (int i = 0; i < n; i++)
                    pcm[c][i] = i < n / 3 ? 0 : (float)(0.3 * Math.Sin(i * (440 + 110 * c) * 2 * Math.PI / rate) + 0.2 * Math.Sin(i * 1500.0 * 2 * Math.PI / rate));
            }
            var info = VorbisInfo.InitVariableBitRate(channels, rate, quality);
            var os = new OggStream(1);
            var hd = new[] { HeaderPacketBuilder.BuildInfoPacket(info), HeaderPacketBuilder.BuildCommentsPacket(new Comments()), HeaderPacketBuilder.BuildBooksPacket(info) };
            foreach (var h in hd) os.PacketIn(h);
            var st = ProcessingState.Create(info);
            st.WriteData(pcm, n);
            st.WriteEndOfStream();
            var audio = new List<byte[]>();
            int total = 0;
            // total ends as the last packet's granule position; each audio packet goes both into
            // the Ogg stream and into the list to be packed.
            for (OggPacket p; st.PacketOut(out p); total = p.GranulePosition) { os.PacketIn(p); audio.Add(p.PacketData); }
            var ms = new MemoryStream();
            // PageOut with force set flushes every page, including the last partial one.
            for (OggPage pg; os.PageOut(out pg, true); ) { ms.Write(pg.Header); ms.Write(pg.Body); }
            ogg = ms.ToArray();

            // The setup is the third header packet; reading starts at byte 7, after the packet
            // type byte and the six letters "vorbis".
            byte[] setup = hd[2].PacketData;
            var s = new BitWriter();
            bool[] flags = Setup(new BitReader(setup, 7, setup.Length - 7), s, channels, books);
            var data = new MemoryStream();
            var dw = new BinaryWriter(data);
            // The data chunk opens with the packed setup and then holds each audio packet, each
            // written as a 16-bit byte count followed by its bytes.
            dw.Write((ushort)((s.Bit + 7) >> 3)); dw.Write(s.ToArray());
            // A mode number takes ilog(mode count − 1) bits, as in a standard audio packet.
            int bits = BitReader.ILog((uint)flags.Length - 1);
            foreach (var a in audio)
            {
                var r = new BitReader(a, 0, a.Length);
                var o = new BitWriter();
                r.Read(1);
                // The type bit was dropped above. The mode number is copied, a long-block mode
                // also loses its two window flag bits, and the rest is copied up to 8 bits at a
                // time.
                if (flags[o.Copy(r, bits)]) r.Read(2);
                for (int k; (k = Math.Min(8, r.BitsLeft)) > 0; ) o.Copy(r, k);
                dw.Write((ushort)((o.Bit + 7) >> 3)); dw.Write(o.ToArray());
            }

            var fmt = new BinaryWriter(new MemoryStream(new byte[0x42]));
            fmt.Write((ushort)0xFFFF); fmt.Write((ushort)channels); fmt.Write(rate);
            fmt.Seek(0x10, SeekOrigin.Begin); fmt.Write((ushort)0x30);
            fmt.Seek(0x18, SeekOrigin.Begin); fmt.Write(total); // the last granule: the encoder keeps a little less than n
            // This writes 0 and then 2 plus the setup's byte count, which is where the first audio
            // packet starts in the data chunk, since the setup comes first with its 2-byte count.
            fmt.Seek(0x28, SeekOrigin.Begin); fmt.Write(0); fmt.Write((int)(2 + (s.Bit + 7) / 8));
            // larger exponent first: the decoder orders them
            fmt.Seek(0x40, SeekOrigin.Begin); fmt.Write((byte)(hd[0].PacketData[28] >> 4)); fmt.Write((byte)(hd[0].PacketData[28] & 15));
            var smpl = new int[15];
            // In the standard smpl layout, index 7 is the loop count and 11 and 12 are the loop's
            // start and inclusive end, hence loopEnd − 1.
            smpl[7] = 1; smpl[11] = loopStart; smpl[12] = loopEnd - 1;
            var chunks = new List<(string, byte[])> { ("fmt ", ((MemoryStream)fmt.BaseStream).ToArray()), ("data", data.ToArray()) };
            if (loopStart >= 0) chunks.Insert(1, ("smpl", smpl.SelectMany(BitConverter.GetBytes).ToArray()));
            var f = new MemoryStream();
            var w = new BinaryWriter(f);
            // The RIFF size counts "WAVE" plus each chunk's 8-byte header and body.
            w.Write("RIFF".ToCharArray()); w.Write(4 + chunks.Sum(c => 8 + c.Item2.Length)); w.Write("WAVE".ToCharArray());
            foreach (var (id, body) in chunks) { w.Write(id.ToCharArray()); w.Write(body.Length); w.Write(body); }
            return f.ToArray();
        }

        // Standard setup header body to packed form; returns the modes' block flags.
        private static bool[] Setup(BitReader r, BitWriter s, int channels, List<byte[]> books)
        {
            // C copies k bits into the packed setup and returns their value, while r.Read drops
            // bits.
            Func<int, int> C = k => (int)s.Copy(r, k);
            // The book count minus one is copied and the loop runs once per book. Each book is
            // packed, matched by content against the shared list or appended to it, and written as
            // a 10-bit index.
            for (int i = C(8); i >= 0; i--)
            {
                byte[] b = Book(r);
                int at = books.FindIndex(x => x.SequenceEqual(b));
                if (at < 0) { at = books.Count; books.Add(b); }
                s.Write((uint)at, 10);
            }
            // Time-domain entries are read and dropped.
            for (int i = (int)r.Read(6); i >= 0; i--) r.Read(16);
            // For each floor the 16-bit type is dropped and the rest is copied.
            for (int i = C(6); i >= 0; i--)
            {
                r.Read(16);
                int parts = C(5), top = -1;
                var pc = new int[parts];
                for (int j = 0; j < parts; j++) top = Math.Max(top, pc[j] = C(4));
                var dims = new int[top + 1];
                for (int c = 0; c <= top; c++)
                {
                    dims[c] = C(3) + 1;
                    int sub = C(2);
                    // Starting j at −1 covers the class's master book, which is present only with
                    // subclasses, before its 1 << sub subclass books.
                    for (int j = sub > 0 ? -1 : 0; j < 1 << sub; j++) C(8);
                }
                C(2);
                int rb = C(4);
                // One X value of rb bits is read for each dimension of each partition's class.
                foreach (int x in pc) for (int j = 0; j < dims[x]; j++) C(rb);
            }
            for (int i = C(6); i >= 0; i--)
            {
                // The residue type shrinks from 16 bits to 2.
                s.Write(r.Read(16), 2);
                C(24); C(24); C(24);
                var cs = new int[C(6) + 1];
                C(8);
                // A cascade is 3 low bits, then a flag and, when the flag is set, 5 high bits;
                // each set bit then names an 8-bit book.
                for (int c = 0; c < cs.Length; c++) cs[c] = C(3) | (C(1) != 0 ? C(5) << 3 : 0);
                foreach (int x in cs) for (int j = 0; j < 8; j++) if ((x >> j & 1) != 0) C(8);
            }
            for (int i = C(6); i >= 0; i--)
            {
                r.Read(16);
                int subs = C(1) != 0 ? C(4) + 1 : 1;
                // Each coupling step holds a magnitude channel and an angle channel of
                // ilog(channels − 1) bits each, hence the doubled width.
                if (C(1) != 0) for (int j = C(8), cb = 2 * BitReader.ILog((uint)channels - 1); j >= 0; j--) C(cb);
                C(2);
                if (subs > 1) for (int c = 0; c < channels; c++) C(4);
                // Each submap has an 8-bit time, floor and residue number, 24 bits in all.
                for (int j = 0; j < subs; j++) C(24);
            }
            var flags = new bool[C(6) + 1];
            // For each mode the block flag and mapping are copied and the 16-bit window and
            // transform types are dropped; the flags are returned for packing the audio packets.
            for (int i = 0; i < flags.Length; i++) { flags[i] = C(1) != 0; r.Read(32); C(8); }
            return flags;
        }

        // One standard codebook to the packed form Codebooks.Validate walks.
        private static byte[] Book(BitReader r)
        {
            var b = new BitWriter();
            // The 24-bit sync pattern is dropped, and the 16-bit dimensions and 24-bit entry count
            // shrink to 4 and 14 bits.
            r.Read(24);
            int dim = (int)r.Read(16), ent = (int)r.Read(24);
            b.Write((uint)dim, 4); b.Write((uint)ent, 14);
            if (b.Copy(r, 1) != 0)
            {
                b.Copy(r, 5);
                // Ordered lengths are a 5-bit start, then for each length a count of ilog(entries
                // left) bits, until every entry is counted.
                for (int cur = 0; cur < ent; ) cur += (int)b.Copy(r, BitReader.ILog((uint)(ent - cur)));
            }
            else
            {
                bool sp = r.Flag();
                var len = new int[ent];
                // An unused entry of a sparse book gets −1 and writes no length.
                for (int i = 0; i < ent; i++) len[i] = !sp || r.Flag() ? (int)r.Read(5) : -1;
                // Lengths are rewritten at the width of the largest one, at least 1 bit: a largest
                // value of 9 takes ILog(9) = 4 bits instead of 5.
                int w = Math.Max(1, BitReader.ILog((uint)len.Max()));
                b.Write((uint)w, 3); b.Write(sp ? 1u : 0, 1);
                foreach (int l in len)
                {
                    if (sp) b.Write(l >= 0 ? 1u : 0, 1);
                    if (l >= 0) b.Write((uint)l, w);
                }
            }
            uint type = r.Read(4);
            // The 4-bit lookup type is kept as 1 bit.
            b.Write(type, 1);
            if (type != 0)
            {
                // Minimum and delta take 32 bits each, followed by the value width and the
                // sequence flag, then Quantvals(entries, dim) values of that width.
                b.Copy(r, 32); b.Copy(r, 32);
                int bits = (int)b.Copy(r, 4) + 1;
                b.Copy(r, 1);
                for (int i = Codebooks.Quantvals(ent, dim); i > 0; i--) b.Copy(r, bits);
            }
            return b.ToArray();
        }
    }
}
