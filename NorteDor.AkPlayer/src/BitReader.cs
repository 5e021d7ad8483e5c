/*
 * Reads bit fields least-significant first from a byte range, with an absolute bit cursor and a
 * sticky Overrun flag instead of exceptions.
 */
namespace NorteDor.AkPlayer
{
    // LSB-first bit reader used for Vorbis setup/codebook parsing
    public sealed class BitReader
    {
        private readonly byte[] d;
        private readonly int end;
        public long Bit;
        public bool Overrun;
        public BitReader(byte[] data, int offset, int length)
        {
            d = data; Bit = offset * 8L; end = offset + length;
        }
        /// <summary>
        /// The first bit read lands in bit 0 of the result; past the range it sets Overrun and
        /// returns 0, dropping bits already gathered.
        /// </summary>
        public uint Read(int n)
        {
            uint v = 0;
            for (int i = 0; i < n; i++)
            {
                int bp = (int)(Bit >> 3);
                if (bp >= end) { Overrun = true; return 0; }
                v |= (uint)(((d[bp] >> (int)(Bit & 7)) & 1) << i);
                Bit++;
            }
            return v;
        }
        public bool Flag() { return Read(1) != 0; }
        public int BytePos { get { return (int)((Bit + 7) >> 3); } }
        public int BitsLeft { get { return (int)(end * 8L - Bit); } }
        /// <summary>
        /// Bits needed to hold v: ILog(0)=0, ILog(5)=3.
        /// </summary>
        public static int ILog(uint v) { int n = 0; while (v != 0) { n++; v >>= 1; } return n; }
    }
}
