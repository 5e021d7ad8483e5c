/*
 * Supplies decoded, interleaved float PCM frames to the mixer from two kinds of source.
 * VorbisSource decodes one packet at a time into a staging buffer and copies frames out as Read
 * asks for them. MemorySource serves frames from an array that has already been decoded. Both
 * track a frame position that Read advances and Seek resets, and both clamp their loop end to
 * Length.
 */
#nullable disable
using System;

namespace NorteDor.AkPlayer
{
    public sealed class VorbisSource : PcmSource
    {
        private readonly VorbisDecoder dec;
        private readonly float[] pkt;
        /// <summary>
        /// pktLen is the number of frames in the packet held in pkt, and pktPos is how many of them
        /// have been handed out; when the two are equal, the next Read decodes a fresh packet.
        /// </summary>
        private int pktLen, pktPos;
        private int pos;

        public VorbisSource(Wem w, System.Collections.Generic.List<byte[]> books)
        {
            dec = new VorbisDecoder(w, books);
            Channels = dec.Channels;
            Rate = dec.SampleRate;
            Length = dec.TotalSamples;
            LoopStart = w.LoopStart >= 0 ? w.LoopStart : 0;
            // A negative loop start becomes 0, and a loop end of 0 or less means the whole clip; a
            // larger loop end is clamped, so LoopEnd 50000 with Length 44100 gives 44100.
            LoopEnd = w.LoopEnd > 0 ? Math.Min(w.LoopEnd, Length) : Length;
            pkt = new float[4096 * Channels];
        }

        public override void Seek(int frame)
        {
            // Position 0 is set together with Reset, so every seek decodes forward from the start
            // of the stream up to the target frame.
            dec.Reset();
            pktLen = pktPos = 0;
            pos = 0;
            // Vorbis can't skip to an arbitrary frame without decoding, so
            // decode and discard straight through.
            var tmpBuf = new float[4096 * Channels];
            while (pos < frame) if (Read(tmpBuf, 0, Math.Min(4096, frame - pos)) == 0) break;
        }

        public override int Read(float[] dst, int offset, int frames)
        {
            int n = 0;
            while (n < frames)
            {
                if (pktPos == pktLen)
                {
                    int r = dec.DecodePacket(pkt, 0);
                    // A negative packet result ends the loop early, so Read returns fewer frames
                    // than requested, which callers treat as the end of the stream.
                    if (r < 0) break;
                    pktLen = r; pktPos = 0;
                    continue;
                }
                int t = Math.Min(frames - n, pktLen - pktPos);
                // Positions are counted in frames and scaled by Channels for the interleaved float
                // layout.
                Array.Copy(pkt, pktPos * Channels, dst, offset + n * Channels, t * Channels);
                n += t; pktPos += t; pos += t;
            }
            return n;
        }
    }

    public sealed class MemorySource : PcmSource
    {
        private readonly float[] pcm;
        private int pos;
        public MemorySource(float[] data, int ch, int rate, int loopStart, int loopEnd)
        {
            pcm = data; Channels = ch; Rate = rate;
            // For example, 88200 floats in stereo give 44100 frames.
            Length = data.Length / ch;
            LoopStart = loopStart;
            LoopEnd = loopEnd > 0 ? Math.Min(loopEnd, Length) : Length;
        }
        public override void Seek(int frame)
        {
            pos = Math.Max(0, Math.Min(frame, Length));
        }
        public override int Read(float[] dst, int offset, int frames)
        {
            // Near the end this reads only the remaining frames, and it reads 0 once the clip is
            // exhausted.
            int n = Math.Min(frames, Length - pos);
            Array.Copy(pcm, pos * Channels, dst, offset, n * Channels);
            pos += n;
            return n;
        }
    }
}
