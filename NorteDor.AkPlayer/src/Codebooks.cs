/*
 * Locates a table of packed codebooks inside a 64-bit ELF or PE library and returns each book's
 * bytes. Both format readers collect relocated pointers as a sorted map from slot address to
 * target address, then scan it for runs of neighbouring slots with rising targets. Better keeps
 * the run with the most books, at least 100 pointers long, in which every gap between consecutive
 * targets maps to file bytes that pass Validate; each gap becomes one book. Validate walks a
 * book's bit fields with BitReader to check it parses within its bounds.
 */
using System;
using System.Collections.Generic;

namespace NorteDor.AkPlayer
{
    public static class Codebooks
    {
        // Entries are variable length in the library, located via relocated pointer arrays
        public static List<byte[]> FindInElf64(byte[] lib)
        {
            // Needs a 64-byte header, the ELF magic and class byte 2 (64-bit); header fields are
            // then read at their 64-bit little-endian offsets.
            if (lib.Length < 64 || BitConverter.ToUInt32(lib, 0) != 0x464C457Fu || lib[4] != 2)
                throw new FormatException("not a 64-bit ELF");
            long phoff = BitConverter.ToInt64(lib, 32);
            int phsz = BitConverter.ToUInt16(lib, 54), phnum = BitConverter.ToUInt16(lib, 56);
            long shoff = BitConverter.ToInt64(lib, 40);
            int shsz = BitConverter.ToUInt16(lib, 58), shnum = BitConverter.ToUInt16(lib, 60);
            var segs = new List<long[]>();
            // Only loadable program headers (type 1) are kept, as {virtual address, file offset,
            // file size}, so toFile maps only file-backed addresses and gives -1 otherwise.
            for (int i = 0; i < phnum; i++)
            {
                int p = (int)phoff + i * phsz;
                if (BitConverter.ToUInt32(lib, p) == 1)
                    segs.Add(new[] { BitConverter.ToInt64(lib, p + 16), BitConverter.ToInt64(lib, p + 8), BitConverter.ToInt64(lib, p + 32) });
            }
            Func<long, long> toFile = a =>
            {
                foreach (var s in segs) if (a >= s[0] && a < s[0] + s[2]) return a - s[0] + s[1];
                return -1;
            };
            var pointers = new SortedDictionary<long, long>();
            for (int i = 0; i < shnum; i++)
            {
                int p = (int)shoff + i * shsz;
                // Only sections of type 4 (relocations with addends) are scanned, in 24-byte
                // entries of offset, info and addend.
                if (BitConverter.ToUInt32(lib, p + 4) != 4) continue;
                long eo = BitConverter.ToInt64(lib, p + 24), es = BitConverter.ToInt64(lib, p + 32);
                for (long e = eo; e + 24 <= eo + es; e += 24)
                {
                    // Keeps entries whose relocation type, the low 32 bits of info, is 8, taking
                    // the addend as the pointer's target address.
                    if ((BitConverter.ToUInt64(lib, (int)e + 8) & 0xFFFFFFFFu) != 8) continue;
                    pointers[BitConverter.ToInt64(lib, (int)e)] = BitConverter.ToInt64(lib, (int)e + 16);
                }
            }
            // adjacent pointer slots with ascending targets: each gap between targets = one book
            List<byte[]> best = null; var run = new List<long>(); long prev = long.MinValue;
            foreach (var kv in pointers)
            {
                // The 8192 bound caps the size of any one book; prev starts at long.MinValue so
                // the first slot always opens a run, and Better ignores the empty run it flushes.
                if (kv.Key == prev + 8 && run.Count > 0 && kv.Value > run[run.Count - 1] && kv.Value - run[run.Count - 1] < 8192)
                    run.Add(kv.Value);
                else { best = Better(best, run, lib, toFile); run = new List<long> { kv.Value }; }
                prev = kv.Key;
            }
            // The final run is offered here, since the loop only flushes a run when a new one
            // begins.
            best = Better(best, run, lib, toFile);
            if (best == null) throw new FormatException("codebook table not found");
            return best;
        }

        // PE (MZ) or ELF, by the file's magic
        public static List<byte[]> Find(byte[] lib)
        {
            // Anything not starting with the two MZ bytes goes to the ELF reader, which throws if
            // it is not ELF either.
            if (lib.Length > 2 && lib[0] == 0x4D && lib[1] == 0x5A) return FindInPe64(lib);
            return FindInElf64(lib);
        }

        // PE32+: read the base-relocation table and select the longest valid book array
        public static List<byte[]> FindInPe64(byte[] lib)
        {
            // Offset 60 holds the position of the PE signature; the optional header must carry the
            // 64-bit magic.
            int peo = BitConverter.ToInt32(lib, 60);
            if (BitConverter.ToUInt32(lib, peo) != 0x00004550u) throw new FormatException("not a PE file");
            int nsec = BitConverter.ToUInt16(lib, peo + 6);
            int optsz = BitConverter.ToUInt16(lib, peo + 20);
            int opt = peo + 24;
            if (BitConverter.ToUInt16(lib, opt) != 0x020B) throw new FormatException("not a 64-bit PE");
            // delta is the preferred image base; subtracting it turns stored absolute pointers
            // into RVAs.
            long delta = BitConverter.ToInt64(lib, opt + 24);
            // Data directory 5, the base relocation table, gives its RVA and size; directory
            // entries are 8 bytes each from offset 112.
            int relRva = BitConverter.ToInt32(lib, opt + 112 + 8 * 5), relSize = BitConverter.ToInt32(lib, opt + 112 + 8 * 5 + 4);
            var secs = new List<long[]>();
            for (int i = 0; i < nsec; i++)
            {
                int p = opt + optsz + i * 40;
                // Each section is {virtual address, virtual size, raw data offset, raw data size};
                // toFile accepts only RVAs inside the section's raw data.
                secs.Add(new long[] { BitConverter.ToUInt32(lib, p + 12), BitConverter.ToUInt32(lib, p + 8),
                                      BitConverter.ToUInt32(lib, p + 20), BitConverter.ToUInt32(lib, p + 16) });
            }
            Func<long, long> toFile = a =>
            {
                foreach (var s in secs) if (a >= s[0] && a < s[0] + Math.Max(s[1], s[3]) && a - s[0] < s[3]) return a - s[0] + s[2];
                return -1;
            };
            // relocated pointer slots: slot rva -> target rva
            var pointers = new SortedDictionary<long, long>();
            // PE base relocations: (pageRva u32, blockSize u32, {type:4,off:12} entries)
            long rp = toFile(relRva);
            if (rp < 0) throw new FormatException("no base relocations");
            for (long off = rp; off + 8 <= rp + relSize; )
            {
                uint page = BitConverter.ToUInt32(lib, (int)off);
                int blk = BitConverter.ToInt32(lib, (int)off + 4);
                // A block smaller than its own 8-byte header ends the scan, so off cannot stall.
                if (blk < 8) break;
                for (long e = off + 8; e + 2 <= off + blk; e += 2)
                {
                    int ent = BitConverter.ToUInt16(lib, (int)e);
                    // Only type 10 entries (64-bit pointers) count; the low 12 bits add to the
                    // page, so page 0x3000 with entry 0xA010 gives slot 0x3010.
                    if (ent >> 12 != 10) continue;
                    long va = page + (ent & 0xFFF), f = toFile(va);
                    // The 8-byte value stored in the slot is rebased, so keys and values are both
                    // RVAs.
                    if (f >= 0 && f + 8 <= lib.Length)
                        pointers[va] = BitConverter.ToInt64(lib, (int)f) - delta;
                }
                off += blk;
            }
            List<byte[]> best = null; var run = new List<long>(); long prev = long.MinValue;
            foreach (var kv in pointers)
            {
                if (kv.Key == prev + 8 && run.Count > 0 && kv.Value > run[run.Count - 1] && kv.Value - run[run.Count - 1] < 8192)
                    run.Add(kv.Value);
                else { best = Better(best, run, lib, toFile); run = new List<long> { kv.Value }; }
                prev = kv.Key;
            }
            best = Better(best, run, lib, toFile);
            if (best == null) throw new FormatException("codebook table not found");
            return best;
        }

        private static List<byte[]> Better(List<byte[]> best, List<long> run, byte[] lib, Func<long, long> toFile)
        {
            // A run of n pointers gives n-1 books, the last target only closing the previous book;
            // with best at 120 books, a 121-pointer run is skipped and a 122-pointer run is tried.
            if (run.Count < 100 || (best != null && run.Count - 1 <= best.Count)) return best;
            var bs = new List<byte[]>();
            for (int i = 0; i + 1 < run.Count; i++)
            {
                long a = toFile(run[i]), b = toFile(run[i + 1]);
                // One unmappable target or invalid book rejects the whole run and keeps the
                // previous best; trailing bytes in a gap after a valid book are allowed and copied
                // with it.
                if (a < 0 || b < 0 || Validate(lib, (int)a, (int)(b - a)) < 0) return best;
                byte[] e = new byte[b - a]; Buffer.BlockCopy(lib, (int)a, e, 0, e.Length); bs.Add(e);
            }
            return bs;
        }

        // Bit-exact consume of one packed Vorbis codebook; returns the end bit position or -1.
        public static long Validate(byte[] d, int off, int len)
        {
            var br = new BitReader(d, off, len);
            // A 4-bit dimension count and a 14-bit entry count, both non-zero, then the ordered
            // flag.
            int dim = (int)br.Read(4), entries = (int)br.Read(14);
            if (dim == 0 || entries == 0) return -1;
            if (br.Flag())               // ordered
            {
                // Start length is 5 bits plus 1; each step reads a count in ILog(remaining) bits
                // and raises the length, so zero counts still end the loop; length over 32,
                // overshooting entries, or overrun fails.
                int cur = 0, l = (int)br.Read(5) + 1;
                while (cur < entries)
                {
                    int n = (int)br.Read(BitReader.ILog((uint)(entries - cur)));
                    cur += n; l++;
                    if (l > 32 || cur > entries || br.Overrun) return -1;
                }
            }
            else
            {
                // Unordered: a 3-bit codeword width from 1 to 5, a sparse flag, then per entry
                // (after a present flag when sparse) a length of that width; at least one entry
                // must be present.
                int cl = (int)br.Read(3);
                if (cl == 0 || cl > 5) return -1;
                bool sp = br.Flag();
                int used = 0;
                for (int i = 0; i < entries; i++)
                    if (!sp || br.Flag()) { br.Read(cl); used++; }
                if (br.Overrun || used == 0) return -1;
            }
            // A set lookup flag is followed by two 32-bit values, a 4-bit value width plus 1, one
            // more bit, then Quantvals(entries, dim) values of that width, skipped by moving Bit
            // directly.
            if (br.Flag())
            {
                br.Read(32); br.Read(32);
                int bits = (int)br.Read(4) + 1;
                br.Read(1);
                long qv = Quantvals(entries, dim);
                if (qv <= 0 || qv > 65536) return -1;
                br.Bit += qv * bits;
            }
            // Moving Bit directly never sets Overrun, so the end is also checked against the
            // book's bounds; the result is an absolute bit position in d.
            if (br.Overrun || br.Bit > (off + (long)len) * 8) return -1;
            return br.Bit;
        }

        /// <summary>
        /// Largest r with r^dims &lt;= entries, the floating estimate corrected both ways; entries
        /// 100 with dims 2 gives 10, entries 99 gives 9.
        /// </summary>
        public static int Quantvals(int entries, int dims)
        {
            int r = (int)Math.Floor(Math.Exp(Math.Log(entries) / dims));
            while (Pow(r + 1, dims) <= entries) r++;
            while (r > 0 && Pow(r, dims) > entries) r--;
            return r;
        }
        /// <summary>
        /// Stops multiplying once past int.MaxValue, which suffices for the comparisons and keeps
        /// the long from overflowing.
        /// </summary>
        private static long Pow(long b, int e) { long r = 1; for (int i = 0; i < e; i++) { r *= b; if (r > int.MaxValue) return r; } return r; }
    }
}
