#nullable disable
using System;
using System.Collections.Generic;

namespace NorteDor.AkPlayer
{
    public sealed class VorbisSetup
    {
    }

    public sealed class VorbisDecoder
    {
        public int Channels, SampleRate, TotalSamples;
        public VorbisDecoder(Wem w, List<byte[]> books) { throw new NotImplementedException(); }
        public void Reset() { throw new NotImplementedException(); }
        public int DecodePacket(float[] dst, int offset) { throw new NotImplementedException(); }
    }
}
