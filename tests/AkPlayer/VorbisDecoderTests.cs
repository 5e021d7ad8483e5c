/*
 * Vorbis media through MediaLibrary and VorbisSource must give NVorbis's decoding of the same
 * audio as Ogg, sample for sample, for TotalSamples frames, also after a seek; the smpl loop
 * region comes through on the opened source.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using NorteDor.AkPlayer;
using Xunit;

namespace NorteDor.Tests.AkPlayer
{
    public class VorbisDecoderTests
    {
        [Theory]
        [InlineData(1, 22050)]
        [InlineData(2, 44100)]
        public void DecodesLikeOgg(int channels, int rate)
        {
            var books = new List<byte[]>();
            // The loop points are 1000 and 5000 with an exclusive end; the smpl chunk stores 4999,
            // and the opened source must report 5000 again.
            byte[] wem = VorbisMedia.Make(channels, rate, 0.4, books, out byte[] ogg, 1000, 5000);
            // One second of floats holds the 0.4 s reference. Reading stops when ReadSamples
            // returns 0, and len counts floats, not frames.
            var want = new float[rate * channels];
            int len = 0;
            using (var vr = new NVorbis.VorbisReader(new MemoryStream(ogg), true))
                for (int r; (r = vr.ReadSamples(want, len, want.Length - len)) > 0; ) len += r;
            Array.Resize(ref want, len);
            int n = len / channels;
            // The encoder keeps a little less than the 0.4 s it was given, so n is checked only
            // against a range.
            Assert.InRange(n, rate * 0.3, rate * 0.4);

            foreach (var b in books) Assert.True(Codebooks.Validate(b, 0, b.Length) > 0);
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllBytes(Path.Combine(dir, "7.wem"), wem);
                // Open(7) finds "7.wem" in StreamFolder and decodes it with the shared books.
                var lib = new MediaLibrary { Codebooks = books, StreamFolder = dir };
                var src = lib.Open(7);
                Assert.Equal(n, src.Length);
                Assert.Equal(1000, src.LoopStart);
                Assert.Equal(5000, src.LoopEnd);
                var got = new float[(n + 100) * channels];
                // Asking for 100 frames more than exist must still return exactly n.
                Assert.Equal(n, src.Read(got, 0, n + 100));
                // The output is compared for exact equality, not within a tolerance.
                Assert.Equal(want, got[..(n * channels)]);
            }
            finally { Directory.Delete(dir, true); }

            // streamed: read in small pieces, then seek into the middle
            var vs = new VorbisSource(Wem.Parse(wem, 0, wem.Length), books);
            var part = new float[n * channels];
            // Each read of at most 1000 frames must make progress until all n frames are in.
            for (int at = 0, r; at < n; at += r) Assert.True((r = vs.Read(part, at * channels, Math.Min(1000, n - at))) > 0);
            Assert.Equal(want, part);
            Assert.Equal(0, vs.Read(part, 0, 1));
            int mid = n / 2 + 77;
            // After a seek to a frame that is not a round number, the rest must match the
            // reference from that frame on.
            vs.Seek(mid);
            Assert.Equal(n - mid, vs.Read(part, 0, n));
            Assert.Equal(want[(mid * channels)..], part[..((n - mid) * channels)]);
        }
    }
}
