/*
 * AdpcmSource decoding against hand-worked IMA ADPCM values, with the media built as a small
 * RIFF/WAVE file and opened through MediaLibrary as a loose file, as the engine opens it.
 */
using System.IO;
using NorteDor.AkPlayer;
using Xunit;

namespace NorteDor.Tests
{
    public class AdpcmSourceTests
    {
        static PcmSource Open(int ch, int align, params byte[] data)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write("RIFF"u8); w.Write(36 + data.Length); w.Write("WAVEfmt "u8); w.Write(16);
            w.Write((short)2); w.Write((short)ch); w.Write(48000); w.Write(0); w.Write((short)align); w.Write((short)4);
            w.Write("data"u8); w.Write(data.Length); w.Write(data);
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(dir, "7.wem"), m.ToArray());
            try { return new MediaLibrary { StreamFolder = dir }.Open(7); }
            finally { Directory.Delete(dir, true); }
        }

        static void Expect(float[] got, params int[] samples)
        {
            for (int i = 0; i < samples.Length; i++) Assert.Equal(samples[i] / 32768f, got[i]);
        }

        [Fact]
        public void MonoDecodesBlocksShortLastBlockAndSeeks()
        {
            // Block of 6 bytes: 1000 at step index 0, codes 4, 12, 7, 8 (+7, -10, +19, -2).
            // Short block of 5: -2 at index 88, codes 15 and 0 (clamped to -32768, then +4095).
            var s = Open(1, 6, 0xE8, 0x03, 0, 0, 0xC4, 0x87, 0xFE, 0xFF, 88, 0, 0x0F);
            Assert.Equal(8, s.Length);
            Assert.Equal(0, s.LoopStart);
            Assert.Equal(8, s.LoopEnd);
            var buf = new float[10];
            Assert.Equal(8, s.Read(buf, 0, 10));
            Expect(buf, 1000, 1007, 997, 1016, 1014, -2, -32768, -28673);
            s.Seek(6);
            Assert.Equal(2, s.Read(buf, 0, 10));
            Expect(buf, -32768, -28673);
        }

        [Fact]
        public void StereoSubBlocksFollowEachOtherAndInterleave()
        {
            var s = Open(2, 12, 100, 0, 0, 0, 0x04, 0, 0x9C, 0xFF, 0, 0, 0x0C, 0);
            Assert.Equal(5, s.Length);
            var buf = new float[10];
            Assert.Equal(5, s.Read(buf, 0, 5));
            Expect(buf, 100, -100, 107, -107);
        }
    }
}
