/*
 * Little-endian cursor: each read returns the value at P and advances P by its size, with no
 * bounds checks of its own; as a struct, a copy passed by value advances only its own P.
 */
using System;

namespace NorteDor.AkPlayer
{
    // Little-endian cursor over a byte array
    public struct Reader
    {
        public byte[] D;
        public int P;
        public Reader(byte[] d, int p) { D = d; P = p; }
        public byte U8() { return D[P++]; }
        public ushort U16() { ushort v = BitConverter.ToUInt16(D, P); P += 2; return v; }
        public short S16() { short v = BitConverter.ToInt16(D, P); P += 2; return v; }
        public uint U32() { uint v = BitConverter.ToUInt32(D, P); P += 4; return v; }
        public int S32() { int v = BitConverter.ToInt32(D, P); P += 4; return v; }
        public float F32() { float v = BitConverter.ToSingle(D, P); P += 4; return v; }
        public double F64() { double v = BitConverter.ToDouble(D, P); P += 8; return v; }
        public void Skip(int n) { P += n; }
        /// <summary>
        /// Most significant group first, stopping after 5 bytes even if bit 7 stays set; bytes 0x81
        /// 0x00 give 128.
        /// </summary>
        public uint Var()                       // packed value (7-bit groups, bit7 = more, max 5 bytes)
        {
            uint v = 0; byte b; int n = 0;
            do { b = D[P++]; v = (v << 7) | (uint)(b & 0x7F); } while ((b & 0x80) != 0 && ++n < 5);
            return v;
        }
        /// <summary>
        /// Advances P past the next zero byte, the terminator included.
        /// </summary>
        public void SkipStz() { while (D[P++] != 0) { } }
    }
}
