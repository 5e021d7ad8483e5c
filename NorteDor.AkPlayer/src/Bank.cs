/*
 * Reads a sound bank laid out as a run of tagged, size-prefixed chunks, either from a byte array
 * (Parse) or streamed from disk (Load). Both walkers pass two chunk kinds to ReadHirc and
 * ReadStmg, which read from the Data field, so Load points Data at each chunk's buffer before
 * calling them. Hierarchy objects go into Objects by id as views into a shared buffer, and state
 * groups and parameter defaults fill their maps. The media index becomes id-to-(offset, length)
 * pairs, which ReadMedia serves either as a slice of Data or by a fresh file read.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NorteDor.AkPlayer
{
    /// <summary>
    /// View of one hierarchy entry inside a shared buffer: Offset and Length cover the body after
    /// the 4-byte id, and Data references the whole chunk or bank array rather than a copy.
    /// </summary>
    public sealed class HircObject
    {
        public HircType Type;
        public uint Id;
        public byte[] Data;
        public int Offset, Length;
        /// <summary>
        /// Copied from the bank as the object is read, so it reflects only a header chunk that came
        /// earlier in the file.
        /// </summary>
        public uint Version;
    }

    // One group of transition rates (TimeToTransitionMs): (Old, New) -> ms
    public sealed class StateGroupInfo
    {
        public uint Id, DefaultMs;
        /// <summary>
        /// Each entry is {from, to, ms} as read by ReadStmg.
        /// </summary>
        public readonly List<uint[]> Transitions = new List<uint[]>();
        /// <summary>
        /// Returns the time of the first transition, in list order, whose from and to each match or
        /// are 0 as a wildcard, else DefaultMs; with (0,5,300) listed before (2,5,100), TimeMs(2,5)
        /// gives 300.
        /// </summary>
        public uint TimeMs(uint from, uint to)
        {
            foreach (var t in Transitions)
                if ((t[0] == from || t[0] == 0) && (t[1] == to || t[1] == 0)) return t[2];
            return DefaultMs;
        }
    }

    public sealed class Bank
    {
        public uint Version, BankId;
        public byte[] Data;
        public readonly Dictionary<uint, HircObject> Objects = new Dictionary<uint, HircObject>();
        /// <summary>
        /// Media id -&gt; (absolute offset, length); the offset counts from the start of Data after
        /// Parse, or from the start of File after Load.
        /// </summary>
        public readonly Dictionary<uint, KeyValuePair<int, int>> Media = new Dictionary<uint, KeyValuePair<int, int>>();
        /// <summary>
        /// Keyed by parameter id, holding the first float of each parameter record read in
        /// ReadStmg.
        /// </summary>
        public readonly Dictionary<uint, float> ParamDefaults = new Dictionary<uint, float>();
        public readonly Dictionary<uint, StateGroupInfo> StateGroups = new Dictionary<uint, StateGroupInfo>();
        public string File;     // non-null when media is read from disk on demand

        // Streaming parse: walk BKHD/STMG/DIDX/HIRC chunks from disk, holding one
        // chunk at a time instead of the whole bank. DATA payloads are skipped;
        // its file offset is remembered so individual sounds can be read on demand.
        public static Bank Load(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // File is set first so ReadMedia later takes the disk path; Data is only borrowed
                // per chunk below.
                var b = new Bank { File = path };
                var hdr = new byte[8];
                byte[] didx = null;
                // dataStart stays -1 when no media payload chunk is found, which leaves Media
                // empty.
                long dataStart = -1, fileLen = fs.Length;
                long pos = 0;
                // Each chunk is an 8-byte header (little-endian tag, signed size) followed by size
                // bytes; the walk stops once fewer than 8 bytes remain for a header.
                while (pos + 8 <= fileLen)
                {
                    // Seeking on every chunk lets payloads that are never read, the media payload
                    // included, be skipped.
                    fs.Position = pos;
                    ReadFull(fs, hdr, 8);
                    uint tag = BitConverter.ToUInt32(hdr, 0);
                    int size = BitConverter.ToInt32(hdr, 4);
                    long next = pos + 8;
                    // For the media payload only its file position is recorded.
                    if (tag == 0x41544144u) { dataStart = next; }
                    else if (tag == 0x44484B42u || tag == 0x58444944u || tag == 0x43524948u ||
                        tag == 0x474D5453u)
                    {
                        var fchunk = new byte[size];
                        ReadFull(fs, fchunk, size);
                        // ReadHirc and ReadStmg read Data from offset 0, so Data must point at
                        // this buffer first; hierarchy objects keep a reference to it, keeping the
                        // buffer alive.
                        b.Data = fchunk;
                        // Version has to be set before later chunks are parsed, since ReadStmg
                        // branches on it and each HircObject copies it, so this relies on the
                        // header chunk coming first.
                        if (tag == 0x44484B42u) { b.Version = BitConverter.ToUInt32(fchunk,0); b.BankId = BitConverter.ToUInt32(fchunk,4); }
                        else if (tag == 0x58444944u) didx = fchunk;
                        else if (tag == 0x43524948u) b.ReadHirc(0);
                        else if (tag == 0x474D5453u) b.ReadStmg(0, size);
                    }
                    pos = next + size;
                }
                // Clearing Data leaves hierarchy objects on their own chunk buffers and sends
                // ReadMedia to the disk path.
                b.Data = null;
                // Index entries are 12 bytes (id, offset relative to the media payload, length);
                // adding dataStart makes the offset absolute in the file, and a repeated id keeps
                // the last entry.
                if (didx != null && dataStart >= 0)
                    for (int i = 0; i + 12 <= didx.Length; i += 12)
                        b.Media[BitConverter.ToUInt32(didx, i)] =
                            new KeyValuePair<int, int>((int)dataStart + BitConverter.ToInt32(didx, i + 4),
                                                       BitConverter.ToInt32(didx, i + 8));
                return b;
            }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; a return of 0 before n
        /// bytes throws EndOfStreamException.
        /// </summary>
        private static void ReadFull(Stream f, byte[] buf, int n)
        {
            int t = 0;
            while (t < n) { int r = f.Read(buf, t, n - t); if (r <= 0) throw new EndOfStreamException(); t += r; }
        }

        /// <summary>
        /// An unknown id throws KeyNotFoundException. Without File it returns the whole Data array
        /// plus the entry's offset; with File it reads just the entry's bytes and returns offset 0,
        /// so callers always add offset.
        /// </summary>
        public byte[] ReadMedia(uint id, out int offset)
        {
            var loc = Media[id];
            if (File == null) { offset = loc.Key; return Data; }
            offset = 0;
            var buf = new byte[loc.Value];
            using (var fs = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fs.Position = loc.Key;
                ReadFull(fs, buf, loc.Value);
            }
            return buf;
        }

        // In-memory parse: the whole bank stays in Data, media offsets point into it.
        public static Bank Parse(byte[] d)
        {
            // Objects and media offsets both reference d itself, so later changes to d show
            // through in Objects and ReadMedia.
            var b = new Bank { Data = d };
            int didx = -1, didxSize = 0, dataStart = -1;
            int pos = 0;
            while (pos + 8 <= d.Length)
            {
                uint tag = BitConverter.ToUInt32(d, pos);
                int size = BitConverter.ToInt32(d, pos + 4);
                int next = pos + 8;
                // Chunks are read in place without copying; as in Load, the header chunk must
                // precede the others for Version to be set in time.
                if (tag == 0x44484B42u) { b.Version = BitConverter.ToUInt32(d, next); b.BankId = BitConverter.ToUInt32(d, next + 4); }
                else if (tag == 0x58444944u) { didx = next; didxSize = size; }
                else if (tag == 0x41544144u) dataStart = next;
                else if (tag == 0x43524948u) b.ReadHirc(next);
                else if (tag == 0x474D5453u) b.ReadStmg(next, size);
                pos = next + size;
            }
            // Same 12-byte index entries as in Load, made absolute by adding the payload's array
            // position.
            if (didx >= 0 && dataStart >= 0)
                for (int i = 0; i + 12 <= didxSize; i += 12)
                    b.Media[BitConverter.ToUInt32(d, didx + i)] =
                        new KeyValuePair<int, int>(dataStart + BitConverter.ToInt32(d, didx + i + 4),
                                                   BitConverter.ToInt32(d, didx + i + 8));
            return b;
        }

        private void ReadStmg(int o, int size)
        {
            // Reader is a struct held in a local, so its cursor advances across all the reads
            // below.
            var r = new Reader(Data, o);
            // Above version 140 one extra 16-bit field comes first; it and the float and two
            // 16-bit fields after it are skipped.
            if (Version > 140) r.U16();
            r.F32(); r.U16(); r.U16();
            uint n = r.U32();
            for (uint i = 0; i < n; i++)
            {
                // Each group is id, default time, transition count, then that many triples; a
                // repeated group id replaces the earlier group.
                var g = new StateGroupInfo { Id = r.U32(), DefaultMs = r.U32() };
                uint m = r.U32();
                for (uint j = 0; j < m; j++)
                {
                    uint a = r.U32(), z = r.U32(), t = r.U32();
                    g.Transitions.Add(new uint[] { a, z, t });
                }
                StateGroups[g.Id] = g;
            }
            n = r.U32();
            // This list is skipped whole: per entry two u32 values, a byte, then a count c of
            // 12-byte items.
            for (uint i = 0; i < n; i++) { r.U32(); r.U32(); r.U8(); uint c = r.U32(); r.Skip((int)c * 12); }
            n = r.U32();
            // Each parameter record is 21 bytes: id, the float kept as default, then a u32, two
            // floats and a byte that are skipped.
            for (uint i = 0; i < n; i++)
            {
                uint id = r.U32(); float mn = r.F32();
                r.U32(); r.F32(); r.F32(); r.U8();
                ParamDefaults[id] = mn;
            }
        }

        private void ReadHirc(int o)
        {
            // Layout: a u32 object count, then per object a type byte, a u32 size covering the
            // 4-byte id plus body, the id, and the body.
            uint n = BitConverter.ToUInt32(Data, o);
            int p = o + 4;
            for (uint i = 0; i < n; i++)
            {
                var type = (HircType)Data[p];
                int size = BitConverter.ToInt32(Data, p + 1);
                var obj = new HircObject
                {
                    Type = type, Id = BitConverter.ToUInt32(Data, p + 5),
                    Data = Data, Offset = p + 9, Length = size - 4, Version = Version
                };
                // A later object with the same id replaces the earlier one.
                Objects[obj.Id] = obj;
                // Steps over the type byte, the size field and id-plus-body; size 20 gives a
                // 16-byte body and moves p by 25.
                p += 5 + size;
            }
        }

        /// <summary>
        /// Returns null rather than throwing for an unknown id.
        /// </summary>
        public HircObject Get(uint id) { HircObject o; return Objects.TryGetValue(id, out o) ? o : null; }
    }
}
