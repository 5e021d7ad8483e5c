/*
 * Decodes one Vorbis media by handing NVorbis standard packets: first the three headers from
 * the shared VorbisSetup, then each audio packet of the data chunk with its packet-type bit put
 * back and, for a long block, the previous and next window flags, which are the block flags of
 * the neighbouring packets' modes (short at either end). DecodePacket reads frames out and stops
 * at the sample count the fmt chunk gives; Reset starts over from the first audio packet.
 */
#nullable disable
using System;
using System.Collections.Generic;
using NVorbis.Contracts;

namespace NorteDor.AkPlayer
{
    public sealed class VorbisDecoder
    {
        public int Channels, SampleRate, TotalSamples;
        private readonly Wem w;
        private NVorbis.StreamDecoder sd;
        private int pos;

        public VorbisDecoder(Wem w, List<byte[]> books)
        {
            if (w.Setup == null) w.Setup = new VorbisSetup(w, books);
            this.w = w;
            Channels = w.Channels;
            SampleRate = w.SampleRate;
            TotalSamples = BitConverter.ToInt32(w.Buf, w.FmtOffset + 0x18);
            Reset();
        }

        public void Reset()
        {
            sd?.Dispose();
            sd = new NVorbis.StreamDecoder(new Packets(w));
            pos = 0;
        }

        // Up to 4096 frames into dst at offset; -1 once TotalSamples frames are out or the
        // packets run out.
        public int DecodePacket(float[] dst, int offset)
        {
            int n = Math.Min(4096, TotalSamples - pos);
            if (n > 0) n = sd.Read(dst, offset, n * Channels) / Channels;
            if (n <= 0) return -1;
            pos += n;
            return n;
        }

        private sealed class Packets : IPacketProvider
        {
            private readonly VorbisSetup s;
            private readonly byte[] b;
            private readonly int end, modeBits;
            private int p, hdr;
            private bool prevLong;
            private IPacket next;

            public Packets(Wem w)
            {
                s = w.Setup;
                b = w.Buf;
                p = w.DataOffset + BitConverter.ToInt32(b, w.FmtOffset + 0x2C);
                end = w.DataOffset + w.DataSize;
                modeBits = BitReader.ILog((uint)s.BlockFlags.Length - 1);
            }

            public bool CanSeek => false;
            public int StreamSerial => 0;
            public long GetGranuleCount() { throw new NotSupportedException(); }
            public long SeekTo(long granulePos, int preRoll, GetPacketGranuleCount count) { throw new NotSupportedException(); }

            public IPacket PeekNextPacket() { return next ?? (next = Build()); }

            public IPacket GetNextPacket()
            {
                var r = PeekNextPacket();
                next = null;
                return r;
            }

            private IPacket Build()
            {
                if (hdr < 3) return new Packet(s.Headers[hdr++]);
                if (p + 2 > end) return null;
                int len = BitConverter.ToUInt16(b, p), q = p + 2 + len;
                var r = new BitReader(b, p + 2, len);
                var o = new BitWriter();
                o.Write(0, 1);
                bool lng = s.BlockFlags[o.Copy(r, modeBits)];
                if (lng)
                {
                    bool nextLong = q + 2 < end && s.BlockFlags[b[q + 2] & ((1 << modeBits) - 1)];
                    o.Write(prevLong ? 1u : 0, 1);
                    o.Write(nextLong ? 1u : 0, 1);
                }
                prevLong = lng;
                for (int n; (n = Math.Min(8, r.BitsLeft)) > 0; ) o.Copy(r, n);
                p = q;
                return new Packet(o.ToArray()) { IsEndOfStream = p + 2 > end };
            }
        }

        private sealed class Packet : NVorbis.DataPacket
        {
            private readonly byte[] d;
            private int i;
            public Packet(byte[] data) { d = data; }
            protected override int TotalBits => d.Length * 8;
            protected override int ReadNextByte() { return i < d.Length ? d[i++] : -1; }
            public override void Reset() { i = 0; base.Reset(); }
        }
    }
}
