/*
 * Mixes one playing instance of a source into an interleaved stereo buffer. Mix runs once per
 * block. It waits out StartAt and refreshes gains and filter coefficients on the first call and
 * every fourth block after. It then resamples linearly at ratio through sbuf, which Refill tops up
 * while handling loop and end points. Each frame is low- and high-pass filtered, multiplied by
 * ramped gain and fade, and added to the output. FadeIn, FadeTo and Stop set the fade ramp that
 * Mix advances, and Finished is set when the source runs dry or a stop fade reaches zero.
 */
#nullable disable
using System;

namespace NorteDor.AkPlayer
{
    public sealed class Voice
    {
        public readonly PcmSource Src;
        public readonly Node Node;
        public readonly Instance Inst;
        /// <summary>
        /// StartAt is measured in engine frames against e.Now; a SourceEnd of -1 means a
        /// non-looping voice plays to Src.Length.
        /// </summary>
        public long StartAt, SourceEnd = -1;
        /// <summary>
        /// A positive count is decremented at each wrap, and a negative count loops forever.
        /// </summary>
        public int LoopsLeft;
        public Action OnDone;
        public bool Paused, Finished;
        public float ExtraDb;
        public uint HdrBus; public float HdrLevel;

        private readonly int C;
        private float[] sbuf = new float[0];
        private int sLen;          // valid frames at sbuf[0]
        /// <summary>
        /// sp is the fractional read position in frames within sbuf, and it advances by ratio for
        /// each output frame.
        /// </summary>
        private double sp;         // source position as fraction into buffer
        private bool srcEnd;
        /// <summary>
        /// This is the source frame where the next read will start; it is compared with the loop
        /// and end points.
        /// </summary>
        private int srcPos;
        private float fade = 1, fadeTarget = 1, volRand, pitchRand, fadeStep;
        private bool stopping;
        /// <summary>
        /// A gainL of -1 means parameters have not yet been computed, so the first Mix sets gains
        /// without a ramp, and a Stop before that ends the voice at once.
        /// </summary>
        private float gainL = -1, gainR;
        private float lpfA, hpfA, ratio = 1;
        /// <summary>
        /// The per-channel filter state is: z for the low-pass output, hz for the high-pass output
        /// and hx for the previous high-pass input.
        /// </summary>
        private readonly float[] z, hz, hx;
        private int tick;

        public Voice(PcmSource src, Node node, Instance inst, Engine e)
        {
            Src = src; Node = node; Inst = inst; C = src.Channels;
            z = new float[C]; hz = new float[C]; hx = new float[C];
        }

        public string Describe(Engine e)
        {
            e.Params(Node.Id, Inst.Go, out float v, out float p, out _);
            // The delay is converted from frames to milliseconds, so 4800 frames at 48000 Hz shows
            // as 100ms.
            return Node.Id + (StartAt > e.Now ? " (starts in " + (StartAt - e.Now) * 1000 / e.Rate + "ms)" : "")
                 + " vol " + (v + volRand + ExtraDb).ToString("F1") + "dB fade " + fade.ToString("F2")
                 + (stopping ? " stopping" : "") + " pos " + srcPos;
        }

        /// <summary>
        /// Clearing sLen and sp discards buffered frames so that the next Mix refills from the new
        /// frame.
        /// </summary>
        public void SeekSource(int frame) { Src.Seek(frame); srcPos = frame; sLen = 0; sp = 0; srcEnd = false; }

        public void RandomizeFrom(Engine e, Random r)
        {
            // This walks up through ParentId for at most 32 levels; every ancestor with range 0 or
            // 2 adds a uniform draw to volRand or pitchRand, so lo -3 and hi 0 add between -3 and
            // 0.
            for (uint id = Node.Id, g = 0; id != 0 && g < 32; g++)
            {
                var n = e.Get<Node>(id); if (n == null) break;
                if (n.Props.Range(PropId.Volume, out float lo, out float hi)) volRand += lo + (float)r.NextDouble() * (hi - lo);
                if (n.Props.Range(PropId.Pitch, out lo, out hi)) pitchRand += lo + (float)r.NextDouble() * (hi - lo);
                id = n.ParentId;
            }
        }

        public void FadeIn(int frames)
        {
            if (frames <= 0) return;
            fade = 0; fadeTarget = 1; fadeStep = 1f / frames;
        }

        public void Stop(int fadeFrames)
        {
            if (fadeFrames <= 0 || gainL < 0) { Finished = true; return; }
            stopping = true; fadeTarget = 0;
            // The step brings the current fade to 0 in fadeFrames frames, and the floor keeps it
            // positive so that stopping still completes.
            fadeStep = Math.Max(fade / fadeFrames, 0.000001f);
        }

        public void FadeTo(float level, int frames)
        {
            fadeTarget = level;
            fadeStep = frames <= 0 ? 1f : Math.Abs(level - fade) / frames;
        }

        private void UpdateParams(Engine e, out float newL, out float newR)
        {
            e.Params(Node.Id, Inst.Go, out float db, out float pitch, out float lpfX,
                out uint hBus, out float hBase, out float hpfX);
            var spatial = e.SpatialFor(Node.Id, Inst.Go);
            float volDb = volRand + ExtraDb + spatial.VolDb;
            HdrBus = hBus;
            if (hBus != 0)
            {
                // The level sums the base, the voice dB, the fade in dB (0.5 gives about -6 dB,
                // and near-silence is floored at -60) and the source's level at srcPos.
                HdrLevel = hBase + volDb
                    + (fade > 0.001f ? 20f * (float)Math.Log10(fade) : -60f) + Src.HdrAt(srcPos);
                db += e.HdrGain(hBus);
            }
            db += volDb;
            pitch += pitchRand;
            lpfX += spatial.Lpf;
            // dB becomes linear gain, so -6 dB gives about 0.501; at -96 dB or below the voice is
            // muted.
            float g = db <= -96 ? 0 : (float)Math.Pow(10, db / 20.0);
            if (!spatial.Is3D)
            {
                // Not positioned: mono sits 3dB down in each channel.
                newL = newR = C == 1 ? g * 0.7071068f : g;
            }
            else
            {
                // L-R equal-power pan.
                double theta = (spatial.Pan + 1) * Math.PI / 4;
                float L = (float)Math.Cos(theta), R = (float)Math.Sin(theta);
                if (C == 1) { newL = g * L; newR = g * R; }
                else
                {
                    // Stereo is boosted by √2 and capped at 1, so at centre both channels keep
                    // full gain g.
                    newL = g * Math.Min(1f, L * 1.4142135f);
                    newR = g * Math.Min(1f, R * 1.4142135f);
                }
            }
            // Pitch in cents, applied on top of source rate / output rate.
            ratio = (float)((double)Src.Rate / e.Rate * Math.Pow(2, pitch / 1200.0));
            // LPF/HPF 0-100 map to a one-pole cutoff on a log scale.
            lpfX = Math.Max(0f, Math.Min(100f, lpfX));
            if (lpfX <= 0.5f) lpfA = 0;
            else { double fc = 20000 * Math.Pow(2, -lpfX / 10.0); lpfA = (float)Math.Exp(-6.283185307179586 * fc / e.Rate); }
            hpfX = Math.Max(0f, Math.Min(100f, hpfX));
            if (hpfX <= 0.5f) hpfA = 0;
            else { double fc = 20000 * Math.Pow(2, -(100 - hpfX) / 10.0); hpfA = (float)Math.Exp(-6.283185307179586 * fc / e.Rate); }
        }

        private bool Refill(int ip)
        {
            // Unread frames from ip onward move to the front of sbuf and sp is rebased by the same
            // amount before up to 1024 new frames are read.
            int keep = Math.Max(0, sLen - ip), need = 1024;
            if (sbuf.Length < (keep + need) * C) Array.Resize(ref sbuf, (keep + need) * C);
            if (keep > 0 && ip > 0) Array.Copy(sbuf, ip * C, sbuf, 0, keep * C);
            sp -= ip; sLen = keep;
            int got = 0, guard = 0;
            while (got < need && !srcEnd)
            {
                // The guard ends the source when repeated passes return nothing, such as a loop
                // that yields no frames; any read that yields frames resets it.
                if (guard++ > 2) { srcEnd = true; break; }
                // The end is the loop end while loops remain, otherwise SourceEnd clamped to
                // Length, otherwise Length; a non-positive end means no limit.
                int end = LoopsLeft != 0 ? Src.LoopEnd : (SourceEnd >= 0 ? (int)Math.Min(SourceEnd, Src.Length) : Src.Length);
                if (end <= 0) end = int.MaxValue;
                int want = Math.Min(need - got, end - srcPos);
                int r = want > 0 ? Src.Read(sbuf, (sLen + got) * C, want) : 0;
                got += r; srcPos += r;
                // A short read or reaching the end wraps to LoopStart when the loop is non-empty,
                // and otherwise marks the source ended.
                if (r < want || srcPos >= end)
                {
                    if (LoopsLeft != 0 && Src.LoopEnd > Src.LoopStart)
                    {
                        if (LoopsLeft > 0) LoopsLeft--;
                        Src.Seek(Src.LoopStart); srcPos = Src.LoopStart;
                        if (r == 0) guard++; else guard = 0;
                    }
                    else srcEnd = true;
                }
            }
            sLen += got;
            return got > 0;
        }

        public void Mix(Engine e, float[] outBuf, int off, int n)
        {
            if (Finished || Paused) return;
            int skip = 0;
            if (StartAt > e.Now)
            {
                // If StartAt falls after this block, nothing plays; otherwise the leading frames
                // are skipped, so StartAt = Now+100 with n = 256 starts mixing at i = 100.
                if (StartAt >= e.Now + n) return;
                skip = (int)(StartAt - e.Now);
            }
            float tL, tR;
            if (gainL < 0 || (tick++ & 3) == 0)
            {
                UpdateParams(e, out tL, out tR);
                if (gainL < 0) { gainL = tL; gainR = tR; }
            }
            else { tL = gainL; tR = gainR; }
            // Ramp gains across the block instead of stepping.
            int bn = n - skip;
            // Since skip is less than n, bn is at least 1; the per-frame steps reach the target by
            // the block's end, and the final line snaps to it exactly.
            float dl = (tL - gainL) / bn, dr = (tR - gainR) / bn;
            for (int i = skip; i < n; i++)
            {
                int ip = (int)sp;
                // Interpolation needs both frame ip and frame ip+1, so a refill is triggered
                // before the second one runs out.
                if (ip + 1 >= sLen)
                {
                    if (!srcEnd) Refill(ip);
                    ip = (int)sp;
                    if (ip + 1 >= sLen) { Finished = true; break; }
                }
                float frac = (float)(sp - ip);
                float L, R;
                int s0 = ip * C, s1 = s0 + C;
                if (C == 1)
                {
                    // This is linear interpolation: samples 0.2 and 0.6 with frac 0.25 give 0.3.
                    float x = sbuf[s0] + (sbuf[s1] - sbuf[s0]) * frac;
                    if (lpfA > 0) { z[0] += (1 - lpfA) * (x - z[0]); x = z[0]; }
                    // This is a one-pole high-pass, y = a·(y + x − previous x).
                    if (hpfA > 0) { hz[0] = hpfA * (hz[0] + x - hx[0]); hx[0] = x; x = hz[0]; }
                    L = R = x;
                }
                else
                {
                    L = sbuf[s0] + (sbuf[s1] - sbuf[s0]) * frac;
                    R = sbuf[s0 + 1] + (sbuf[s1 + 1] - sbuf[s0 + 1]) * frac;
                    if (lpfA > 0) { z[0] += (1 - lpfA) * (L - z[0]); L = z[0]; z[1] += (1 - lpfA) * (R - z[1]); R = z[1]; }
                    if (hpfA > 0)
                    {
                        hz[0] = hpfA * (hz[0] + L - hx[0]); hx[0] = L; L = hz[0];
                        hz[1] = hpfA * (hz[1] + R - hx[1]); hx[1] = R; R = hz[1];
                    }
                }
                gainL += dl; gainR += dr;
                // Output is interleaved stereo and is added into, not overwritten, so voices sum.
                outBuf[(off + i) * 2] += L * gainL * fade;
                outBuf[(off + i) * 2 + 1] += R * gainR * fade;
                sp += ratio;
                if (fade != fadeTarget)
                {
                    if (fade < fadeTarget) { fade += fadeStep; if (fade > fadeTarget) fade = fadeTarget; }
                    else { fade -= fadeStep; if (fade < fadeTarget) fade = fadeTarget; }
                }
                // A stop fade reaching zero ends the voice in the middle of the block.
                if (stopping && fade <= 0) { Finished = true; break; }
            }
            gainL = tL; gainR = tR;
        }
    }
}
