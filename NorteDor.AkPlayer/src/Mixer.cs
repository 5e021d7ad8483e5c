/*
 * Feeds the engine's stereo output into Unity's audio path. Create builds one persistent object
 * whose looping silent AudioSource makes Unity call OnAudioFilterRead on its audio thread. Each
 * call renders a block through Mix into a stereo scratch buffer and maps it onto the output
 * channel count. Paused, the capture file and slowestMix are static fields shared between that
 * thread and the main thread, where Update logs long frames. StartCapture opens a recording and
 * StopCapture completes its WAV header.
 */
using System;
using System.IO;
using UnityEngine;

namespace NorteDor.AkPlayer
{
    // Pulls stereo blocks from the engine on Unity's audio thread through a
    // silent looping AudioSource, and can record what it plays to a 16-bit
    // WAV file.
    public sealed class Mixer : MonoBehaviour
    {
        /// <summary>
        /// Checked once per block; while it is set, output is zeroed and the engine is not asked to
        /// render.
        /// </summary>
        public static volatile bool Paused;
        static FileStream capture;
        /// <summary>
        /// Held by Capture while it writes a block and by StopCapture while it takes the file, so
        /// the file is never patched or closed in the middle of a block.
        /// </summary>
        static readonly object capLock = new object();
        /// <summary>
        /// Grows to the largest block seen and is then reused, at four bytes per stereo frame.
        /// </summary>
        static byte[] capBuf = new byte[0];
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Longest mix in milliseconds since start or since the last long frame; the audio thread
        /// raises it and Update resets it.
        /// </summary>
        static volatile int slowestMix;
        static GameObject host;
        Engine engine;
        float[] buf = new float[0];
        bool failed;
        /// <summary>
        /// Stays at -1 until the first Update, so the first frame is never counted as a stall.
        /// </summary>
        long lastFrame = -1;
        int lastGc;
        int stalls;

        public static void StartCapture(string path)
        {
            StopCapture();
            var file = new FileStream(path, FileMode.Create);
            int rate = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000;
            var w = new BinaryWriter(file);
            w.Write(0x46464952); // RIFF
            w.Write(0);          // size, written by StopCapture
            w.Write(0x45564157); // WAVE
            w.Write(0x20746d66); // fmt
            w.Write(16);
            w.Write((short)1);   // PCM
            w.Write((short)2);
            w.Write(rate);
            // The byte rate is rate * 4 for two 16-bit channels, so 48000 gives 192000, and the
            // block align that follows is 4.
            w.Write(rate * 4);
            w.Write((short)4);
            w.Write((short)16);
            w.Write(0x61746164); // data
            w.Write(0);          // size, written by StopCapture
            w.Flush();
            // Set only after the 44-byte header is flushed, so Capture never writes frames ahead
            // of it.
            capture = file;
        }

        public static void StopCapture()
        {
            FileStream file;
            // Cleared before patching so that the audio thread stops appending.
            lock (capLock) { file = capture; capture = null; }
            if (file == null) return;
            long length = file.Length;
            file.Position = 4;
            // Both sizes come from the final length: 1000 stereo frames make 4044 bytes, giving a
            // RIFF size of 4036 and a data size of 4000.
            file.Write(BitConverter.GetBytes((int)(length - 8)), 0, 4);
            file.Position = 40;
            file.Write(BitConverter.GetBytes((int)(length - 44)), 0, 4);
            file.Close();
        }

        static void Capture(float[] data, int channels)
        {
            var file = capture;
            if (file == null) return;
            int frames = data.Length / channels;
            if (capBuf.Length < frames * 4) capBuf = new byte[frames * 4];
            for (int i = 0; i < frames; i++)
            {
                for (int ch = 0; ch < 2; ch++)
                {
                    // The file is always stereo: a mono block is written to both sides, and
                    // channels past the second are dropped.
                    float v = data[i * channels + Math.Min(ch, channels - 1)];
                    // Samples are clamped to -1..1 and scaled, so 0.5 becomes 16383, then stored
                    // low byte first.
                    int s = (int)(Math.Max(-1f, Math.Min(1f, v)) * 32767f);
                    capBuf[i * 4 + ch * 2] = (byte)s;
                    capBuf[i * 4 + ch * 2 + 1] = (byte)(s >> 8);
                }
            }
            lock (capLock)
            {
                // A file that StopCapture has taken, or that a new recording has replaced, gets no
                // more blocks.
                if (capture != file) return;
                try
                {
                    file.Write(capBuf, 0, frames * 4);
                }
                catch (Exception ex)
                {
                    // A failed write ends the recording: StopCapture completes the header of what
                    // was written and closes the file.
                    Debug.LogError("NorteDor audio: capture failed: " + ex);
                    StopCapture();
                }
            }
        }

        public static void Create(Engine e)
        {
            // Only one host exists, so a later call with another engine is ignored.
            if (host != null) return;
            host = new GameObject("NorteDor Audio");
            UnityEngine.Object.DontDestroyOnLoad(host);
            int rate = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000;
            var src = host.AddComponent<AudioSource>();
            // any OnAudioFilterRead consumer pulls from a source that is
            // playing on an unpaused AudioListener, whatever its own volume.
            // bypassListenerEffects and bypassReverbZones keep reverb and
            // listener effects out of the signal.
            src.clip = AudioClip.Create("nortedor-silence", rate, 1, rate, false);
            // One second of silent mono at the output rate, looped so that the source, and with it
            // the filter callback, never stops.
            src.loop = true;
            src.spatialBlend = 0f;
            src.priority = 0;
            src.volume = 1f;
            src.playOnAwake = false;
            src.bypassListenerEffects = true;
            src.bypassReverbZones = true;
            // The engine is attached before Play so the first callback already sees it.
            host.AddComponent<Mixer>().engine = e;
            src.Play();
        }

        public static void Destroy()
        {
            if (host != null) UnityEngine.Object.Destroy(host);
            host = null;
        }

        void Update()
        {
            long now = clock.ElapsedMilliseconds;
            int gcs = GC.CollectionCount(0);
            // A gap over 250 ms between frames is logged with the gen-0 collections since the
            // previous frame and the heap size in MB.
            if (lastFrame >= 0 && now - lastFrame > 250 && stalls < 200)
            {
                stalls++;
                Debug.Log("NorteDor audio: frame took " + (now - lastFrame) + " ms, " + (gcs - lastGc)
                    + " GCs, slowest mix " + slowestMix + " ms, heap " + (GC.GetTotalMemory(false) >> 20) + " MB");
            }
            // Resetting only at start and after a long frame makes slowestMix cover all the frames
            // since the previous stall.
            if (lastFrame < 0 || now - lastFrame > 250) slowestMix = 0;
            lastFrame = now;
            lastGc = gcs;
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            long start = clock.ElapsedMilliseconds;
            try
            {
                Mix(data, channels);
            }
            finally
            {
                // Timing is recorded even when Mix throws.
                int took = (int)(clock.ElapsedMilliseconds - start);
                if (took > slowestMix) slowestMix = took;
                if (took > 250) Debug.Log("NorteDor audio: mix block took " + took + " ms");
            }
        }

        void Mix(float[] data, int channels)
        {
            var e = engine;
            if (e == null || failed || Paused)
            {
                Array.Clear(data, 0, data.Length);
                return;
            }
            var frames = data.Length / channels;
            // buf holds interleaved stereo, two floats per frame, whatever the output channel
            // count.
            if (buf.Length < frames * 2) buf = new float[frames * 2];
            try
            {
                e.Render(buf, frames);
            }
            catch (Exception ex)
            {
                // failed is never cleared, so every later block is silence.
                failed = true;
                Debug.LogError("NorteDor audio: render failed: " + ex);
                return;
            }
            if (channels == 2)
            {
                Array.Copy(buf, data, frames * 2);
                Capture(data, channels);
                return;
            }
            for (int i = 0; i < frames; i++)
            {
                if (channels == 1)
                {
                    // Mono takes the mean of both sides: 0.4 and 0.2 give 0.3.
                    data[i] = 0.5f * (buf[i * 2] + buf[i * 2 + 1]);
                    continue;
                }
                int o = i * channels;
                data[o] = buf[i * 2];
                data[o + 1] = buf[i * 2 + 1];
                // Wider layouts get left and right on the first two channels and silence
                // elsewhere, so 6 channels leave 4 zeros per frame.
                for (int c = 2; c < channels; c++) data[o + c] = 0f;
            }
            Capture(data, channels);
        }
    }
}
