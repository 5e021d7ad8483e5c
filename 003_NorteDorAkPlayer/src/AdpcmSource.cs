#nullable disable
using System;

namespace NorteDor.AkPlayer
{
    public sealed class AdpcmSource : PcmSource
    {
        public AdpcmSource(Wem w) { throw new NotImplementedException(); }
        public override void Seek(int frame) { throw new NotImplementedException(); }
        public override int Read(float[] dst, int offset, int frames) { throw new NotImplementedException(); }
    }
}
