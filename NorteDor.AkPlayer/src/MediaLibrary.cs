/*
 * Turns a source id into a playable PcmSource. AddBank records parsed headers for media embedded
 * in bank data, or only a mapping for file-backed banks, whose media is read and parsed on first
 * use; ids found in neither are looked for as loose files in StreamFolder. Parsed headers are
 * memoized in wems under its lock. Short Vorbis clips are decoded whole into cache, within a float
 * budget, and replayed as MemorySource; longer clips stream through VorbisSource, and ADPCM media
 * gets an AdpcmSource.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;

namespace NorteDor.AkPlayer
{
    // Media lookup keyed by source id.
    public sealed class MediaLibrary
    {
        private readonly Dictionary<uint, Wem> wems = new Dictionary<uint, Wem>();
        private readonly Dictionary<uint, float[]> cache = new Dictionary<uint, float[]>();
        /// <summary>
        /// These are ids whose bytes live in a bank's file; OpenRaw parses them lazily and moves
        /// them into wems.
        /// </summary>
        private readonly Dictionary<uint, Bank> inFile = new Dictionary<uint, Bank>();
        public List<byte[]> Codebooks;       // for Vorbis
        public string StreamFolder;          // loose .wem files
        private long cachedFloats;
        /// <summary>
        /// The limit counts floats: 24 &lt;&lt; 20 = 25,165,824 floats, about 100 MB. Nothing here
        /// removes entries, so once it is reached, further clips just stream.
        /// </summary>
        private const long CacheLimit = 24 << 20;

        public void AddBank(Bank b)
        {
            lock (wems)
                foreach (var m in b.Media)
                {
                    // A file-backed bank replaces any header parsed earlier for the same id, so
                    // the media is read from that bank on first Open.
                    if (b.File != null) { inFile[m.Key] = b; wems.Remove(m.Key); continue; }
                    // If parsing fails, the entry is skipped, and OpenRaw then falls back to a
                    // loose file for that id.
                    try { wems[m.Key] = Wem.Parse(b.Data, m.Value.Key, m.Value.Value); }
                    catch { }
                }
        }

        public PcmSource Open(uint sourceId)
        {
            var s = OpenRaw(sourceId);
            // The header fields are read under the wems lock because AddBank can write that
            // dictionary concurrently.
            if (s != null) lock (wems) if (wems.TryGetValue(sourceId, out var w)) { s.HdrPos = w.HdrPos; s.HdrDb = w.HdrDb; }
            return s;
        }

        private PcmSource OpenRaw(uint sourceId)
        {
            Wem w;
            lock (wems)
            {
                if (!wems.TryGetValue(sourceId, out w))
                {
                    if (inFile.TryGetValue(sourceId, out var b))
                    {
                        byte[] file = b.ReadMedia(sourceId, out int off);
                        var entry = b.Media[sourceId];
                        // The offset comes from ReadMedia and the length from the bank's media
                        // entry.
                        w = Wem.Parse(file, off, entry.Value);
                        wems[sourceId] = w;
                    }
                    else if (w == null)
                    {
                        // The file name is the decimal id, so id 1234 maps to
                        // StreamFolder/1234.wem; without a folder or file, Open returns null.
                        string p = StreamFolder == null ? null : Path.Combine(StreamFolder, sourceId + ".wem");
                        if (p == null || !File.Exists(p)) return null;
                        var file = File.ReadAllBytes(p);
                        w = Wem.Parse(file, 0, file.Length);
                        wems[sourceId] = w;
                    }
                }
            }
            if (w.Codec == WemCodec.Adpcm) return new AdpcmSource(w);
            // Other codecs, and Vorbis without codebooks, produce no source.
            if (w.Codec != WemCodec.Vorbis || Codebooks == null) return null;
            float[] pcm;
            lock (cache)
            {
                // Each hit wraps the shared array in a new MemorySource with its own position, so
                // several voices can play one clip at once.
                if (cache.TryGetValue(sourceId, out pcm))
                    return new MemorySource(pcm, w.Channels, w.SampleRate,
                        Math.Max(0, w.LoopStart), w.LoopEnd);
            }
            var vs = new VorbisSource(w, Codebooks);
            // Cache short one-shots; stream the long ones.
            if (vs.Length > 0 && vs.Length <= w.SampleRate * 3 &&
                cachedFloats + (long)vs.Length * vs.Channels < CacheLimit)
            {
                pcm = new float[vs.Length * vs.Channels];
                int n = vs.Read(pcm, 0, vs.Length);
                // If decoding stops early, the array is trimmed so that MemorySource's Length,
                // derived from the array size, matches the frames actually decoded.
                if (n < vs.Length) Array.Resize(ref pcm, n * vs.Channels);
                lock (cache) { cache[sourceId] = pcm; cachedFloats += pcm.Length; }
                return new MemorySource(pcm, w.Channels, w.SampleRate,
                    Math.Max(0, w.LoopStart), w.LoopEnd);
            }
            return vs;
        }
    }
}
