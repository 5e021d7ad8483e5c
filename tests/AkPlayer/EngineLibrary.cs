using System;
using System.Collections.Generic;
using System.IO;

namespace NorteDor.Tests.AkPlayer
{
    // A small x86-64 engine library, ELF or PE32+, whose data holds codebooks one after another
    // behind a run of relocated pointer slots (one slot a book, and one for the end).
    public static class EngineLibrary
    {
        const int Books = 0x100;

        // Books from 0x100, then the slots, then the relocations; address = file offset.
        public static byte[] Elf(List<byte[]> books)
        {
            var lib = new List<byte>(new byte[Books]);
            List<long> at = Append(lib, books, 0);
            int slots = lib.Count, rela = slots + at.Count * 8;
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(lib.ToArray());
            for (int j = 0; j < at.Count; j++) w.Write(0L);
            for (int j = 0; j < at.Count; j++) { w.Write((long)slots + 8 * j); w.Write(8L); w.Write(at[j]); } // R_X86_64_RELATIVE
            w.Write(0); w.Write(4); w.Write(new byte[16]); w.Write((long)rela); w.Write((long)at.Count * 24); w.Write(new byte[24]);
            byte[] d = m.ToArray();
            Put(d, 0, 0x464C457F); d[4] = 2;
            Put(d, 32, 64); Put(d, 40, d.Length - 64);
            Put(d, 54, 56 | 1 << 16); Put(d, 58, 64 | 1 << 16);
            Put(d, 64, 1); Put(d, 64 + 32, d.Length);                    // one PT_LOAD over the file
            return d;
        }

        // One section at rva 0x1000, file 0x200: books, slots holding base + target, then one
        // base-relocation block (DIR64) a slot.
        public static byte[] Pe(List<byte[]> books)
        {
            const long ImageBase = 0x180000000;
            var sec = new List<byte>();
            List<long> at = Append(sec, books, 0x1000);
            int slots = 0x1000 + sec.Count;
            foreach (long a in at) sec.AddRange(BitConverter.GetBytes(ImageBase + a));
            int reloc = 0x1000 + sec.Count;
            for (int j = 0; j < at.Count; j++)
            {
                int rva = slots + 8 * j;
                sec.AddRange(BitConverter.GetBytes(rva & ~0xFFF));
                sec.AddRange(BitConverter.GetBytes(12));
                sec.AddRange(BitConverter.GetBytes(10 << 12 | rva & 0xFFF));
            }
            var d = new byte[0x200 + sec.Count];
            sec.CopyTo(d, 0x200);
            d[0] = 0x4D; d[1] = 0x5A; Put(d, 60, 0x40);
            Put(d, 0x40, 0x4550); Put(d, 0x46, 1); Put(d, 0x54, 240);
            Put(d, 0x58, 0x20B); BitConverter.GetBytes(ImageBase).CopyTo(d, 0x58 + 24);
            Put(d, 0x58 + 152, reloc); Put(d, 0x58 + 156, at.Count * 12);
            int s = 0x58 + 240;
            Put(d, s + 8, sec.Count); Put(d, s + 12, 0x1000); Put(d, s + 16, sec.Count); Put(d, s + 20, 0x200);
            return d;
        }

        // Appends the books and pads to 8; returns each book's address and the end's.
        static List<long> Append(List<byte> to, List<byte[]> books, long base0)
        {
            var at = new List<long>();
            foreach (byte[] b in books) { at.Add(base0 + to.Count); to.AddRange(b); }
            at.Add(base0 + to.Count);
            while (to.Count % 8 != 0) to.Add(0);
            return at;
        }

        static void Put(byte[] d, int o, int v) { BitConverter.GetBytes(v).CopyTo(d, o); }
    }
}
