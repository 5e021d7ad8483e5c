/*
 * Native as a game drives it: start and stop, the base folder (stream folder, codebooks), banks,
 * posted events and their end callbacks, cancelled callbacks, output capture and suspend.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NorteDor.AkPlayer;
using UnityEngine;
using Xunit;
using static NorteDor.Tests.AkPlayer.NativeHarness;

namespace NorteDor.Tests.AkPlayer
{
    /// <summary>
    /// Every test restarts the engine through Start or Term before using it, because Native keeps
    /// one engine, its callback list and its settings for the whole test process.
    /// </summary>
    public class NativeTests
    {
        const uint Src = 500;
        /// <summary>
        /// The event id is the hash of its name, so posting "Play_Tone" by name and posting Ev by
        /// id reach the same event.
        /// </summary>
        static readonly uint Ev = Engine.Hash("Play_Tone");
        /// <summary>
        /// AdpcmTone keeps only whole 65-frame blocks: 0.4 × 48000 / 65 gives 295 blocks, which is
        /// 19175 frames and ends just before 0.4 s.
        /// </summary>
        static readonly byte[] Tone = AdpcmTone(0.4, 440);
        // 103 books and a 0.4 s mono Vorbis clip (silent for its first third) that uses them
        static readonly Lazy<(List<byte[]> Books, byte[] Clip)> Vb = new(() =>
        {
            // Lazy builds this once, so every test sees the same list and the same book indices,
            // and the clip's packed setup names its books by those indices.
            var b = new List<byte[]>();
            byte[] clip = VorbisMedia.Make(1, 22050, 0.4, b, out _);
            // These two stereo media are thrown away. They only append more books, one at another
            // quality, so the clip's books are found by index among books it does not use.
            VorbisMedia.Make(2, 44100, 0.1, b, out _);
            VorbisMedia.Make(2, 44100, 0.1, b, out _, quality: 0.9f);
            return (b, clip);
        });

        // Event Ev plays sound 10 of source Src; media goes into the bank's DATA when given.
        static byte[] Bnk(uint id, byte[] media, byte stream = 0)
        {
            var w = new BankWriter { Id = id };
            // With media null the bank has no DATA entry for Src, so the engine must find the
            // source as a loose file.
            if (media != null) w.AddMedia(Src, media);
            w.Add(HircType.Sound, 10, BankWriter.Sound(135, new BankWriter.Base(), Src, stream));
            w.Add(HircType.Action, 20, BankWriter.Action(135, 4, 3, 10));
            w.Add(HircType.Event, Ev, BankWriter.Event(20));
            return w.Build();
        }

        /// <summary>
        /// Posts with only the end-of-event flag, 1 as the callback pointer and the cookie as the
        /// package, which comes back as Cb.Cookie; returns the playing id.
        /// </summary>
        static uint Post(uint ev, int cookie) => Native.CSharp_PostEvent__SWIG_3(ev, Go, Engine.CbEndOfEvent, (IntPtr)1, (IntPtr)cookie);

        [Fact]
        public void InitMixesAtTheOutputRateAndASecondInitKeepsTheEngine()
        {
            // Term comes first so that IsInitialized is seen false before Start's Init makes it
            // true.
            Native.CSharp_Term();
            Assert.False(Native.CSharp_IsInitialized());
            // Set before Start so that Init picks up 44100; Render also sizes its output from this
            // value, and finally restores the 48000 the other tests assume.
            AudioSettings.outputSampleRate = 44100;
            try
            {
                string dir = Start();
                Assert.True(Native.CSharp_IsInitialized());
                LoadBank(dir, Bnk(1, AdpcmTone(0.5, 440, rate: 44100)));
                // A second Init still returns 1 and keeps the loaded bank, since the post that
                // follows plays the tone.
                Assert.Equal(1, Native.CSharp_Init(IntPtr.Zero));
                Native.CSharp_PostEvent__SWIG_5(Ev, Go);
                var s = Render(0.6);
                // 339 blocks of 65 frames end at frame 22035 at 44100 Hz (at 48000 Hz: 23983)
                Assert.True(Rms(s, -1, 20000, 21900) > 0.1);
                // This window lies between the clip's end at 44100 Hz and its end in a 48000 Hz
                // mix, so it is silent only when the engine mixes at the output rate.
                Assert.True(Rms(s, -1, 22200, 23800) < 0.001);
            }
            finally { AudioSettings.outputSampleRate = 48000; }
            Native.CSharp_Term();
            Assert.False(Native.CSharp_IsInitialized());
        }

        [Theory]
        [InlineData("libAkSoundEngine.so", true)]
        [InlineData("AkSoundEngine.dll", false)]
        public void CodebooksAreScannedFromTheEngineLibraryThenCached(string lib, bool persistent)
        {
            // The ELF name is paired with a persistent data folder and the DLL name with an empty
            // one, so the cache must land in persist in one case and in dir in the other.
            string dir = Folder(), persist = persistent ? Folder() : "";
            var (books, clip) = Vb.Value;
            File.WriteAllBytes(Path.Combine(dir, lib), persistent ? EngineLibrary.Elf(books) : EngineLibrary.Pe(books));
            File.WriteAllBytes(Path.Combine(dir, "t.bnk"), Bnk(1, clip));
            // second run: the library is gone and a new engine reads the cache
            for (int run = 0; run < 2; run++)
            {
                // Start resets persistentDataPath to "" and points the engine at a new temp
                // folder, so both are set again after it.
                Start();
                Application.persistentDataPath = persist;
                Native.CSharp_SetBasePath(dir);
                Native.CSharp_LoadBank__SWIG_1("t", out _);
                Native.CSharp_PostEvent__SWIG_5(Ev, Go);
                Assert.True(Rms(Render(0.4)) > 0.05);
                // In run 0 the cache is written from the scanned library; in run 1 the library has
                // been deleted, so the tone can only come from the cache.
                Assert.True(File.Exists(Path.Combine(persistent ? persist : dir, "akcodebooks.bin")));
                File.Delete(Path.Combine(dir, lib));
            }
        }

        [Fact]
        public void BanksLoadByNameWithCookiesAndFromMemory()
        {
            string dir = Start();
            byte[] bank = Bnk(0xB1, Tone);
            File.WriteAllBytes(Path.Combine(dir, "a.bnk"), bank);
            // A name with or without ".bnk" loads the same file and reports the same bank id.
            Assert.Equal(1, Native.CSharp_LoadBank__SWIG_1("a", out uint id));
            Assert.Equal(1, Native.CSharp_LoadBank__SWIG_1("a.bnk", out uint id2));
            Assert.Equal((0xB1u, 0xB1u), (id, id2));
            Assert.Equal(66, Native.CSharp_LoadBank__SWIG_1("missing", out _));
            // known by name: the file is not read again
            File.Delete(Path.Combine(dir, "a.bnk"));
            // The file is gone, yet the name still loads and gives 0xB1.
            Assert.Equal(1, Native.CSharp_LoadBank__SWIG_1("a", out id));
            Assert.Equal(0xB1u, id);

            File.WriteAllBytes(Path.Combine(dir, "b.bnk"), Bnk(0xB2, Tone));
            // These overloads take a callback pointer and a cookie; each cookie must come back in
            // call order with the bank id and result, and the failed load of "c" reports bank id
            // 0.
            Assert.Equal(1, Native.CSharp_LoadBank__SWIG_7("b", (IntPtr)1, (IntPtr)0x3A, out id));
            Assert.Equal(66, Native.CSharp_LoadBank__SWIG_4("c", (IntPtr)1, (IntPtr)0x3B, 0, out _));
            Assert.Equal(1, Native.CSharp_UnloadBank__SWIG_5(0xB2, IntPtr.Zero, (IntPtr)1, (IntPtr)0x3C));
            var cbs = Callbacks();
            Assert.Equal(new[] { (0x3A, 0xB2u, 1), (0x3B, 0u, 66), (0x3C, 0xB2u, 1) }, cbs.Select(c => (c.Cookie, c.BankId, c.Result)));
            Assert.All(cbs, c => Assert.Equal(1 << 30, c.Type));

            // This is a fresh engine, so bank 0xB1 can only come from the memory block.
            Start();
            IntPtr mem = Marshal.AllocHGlobal(bank.Length);
            Marshal.Copy(bank, 0, mem, bank.Length);
            Assert.Equal(1, Native.CSharp_LoadBankMemoryView__SWIG_1(mem, (uint)bank.Length, out id, out _));
            // The block is freed before the post, and the tone must still play.
            Marshal.FreeHGlobal(mem);
            Assert.Equal(0xB1u, id);
            Native.CSharp_PostEvent__SWIG_5(Ev, Go);
            Assert.True(Rms(Render(0.2)) > 0.1);
        }

        [Theory]
        [InlineData(0)] // ADPCM in the bank file's DATA (stream type 2), read on demand, posted by name
        [InlineData(1)] // loose in the Media subfolder
        [InlineData(2)] // loose in the base folder
        [InlineData(3)] // Vorbis in DATA, codebooks from akcodebooks.bin beside the banks
        public void PostedEventPlaysThenEndsWithItsCallback(int how)
        {
            string dir = Folder(), media = how == 1 ? Directory.CreateDirectory(Path.Combine(dir, "Media")).FullName : dir;
            byte[] wem = how == 3 ? Vb.Value.Clip : Tone;
            // Loose files are named by source id plus ".wem", in Media for case 1 and in the base
            // folder for case 2.
            if (how == 1 || how == 2) File.WriteAllBytes(Path.Combine(media, Src + ".wem"), wem);
            if (how == 3)
            {
                var m = new MemoryStream();
                var w = new BinaryWriter(m);
                w.Write(Vb.Value.Books.Count);
                foreach (var b in Vb.Value.Books) { w.Write(b.Length); w.Write(b); }
                File.WriteAllBytes(Path.Combine(dir, "akcodebooks.bin"), m.ToArray());
            }
            Start(dir);
            // The loose cases pass null so the bank has no DATA entry; case 0 marks the sound with
            // stream byte 2.
            LoadBank(dir, Bnk(1, how == 1 || how == 2 ? null : wem, (byte)(how == 0 ? 2 : 0)));
            uint pid = how == 0 ? Native.CSharp_PostEvent__SWIG_9("Play_Tone", Go, Engine.CbEndOfEvent, (IntPtr)1, (IntPtr)0x44) : Post(Ev, 0x44);
            Assert.True(Rms(Render(0.3)) > 0.05);
            // Render(0.3) gives 14336 frames, about 0.299 s, which is before the 0.4 s sound ends,
            // so there is no end callback yet.
            Assert.Empty(Callbacks());
            // the sound ends near 0.4 s, within the next render
            Assert.True(Rms(Render(0.3), -1, 6000) < 0.001);
            var cb = Assert.Single(Callbacks());
            // Type 1 is the end-of-event callback, carrying the cookie, playing id and event id of
            // the post.
            Assert.Equal((1, 0x44, pid, Ev), (cb.Type, cb.Cookie, cb.PlayingId, cb.EventId));
        }

        [Fact]
        public void CancelledCallbacksAreDroppedAndHandlesDieAtUnlock()
        {
            Start();
            // unknown events end at once
            uint a = Post(0xDEAD, 0x5EED1), b = Post(0xDEAD, 0x5EED2), c = Post(0xDEAD, 0x5EED3);
            // a is dropped by its cookie and b by its playing id, which leaves only c's callback.
            Native.CSharp_CancelEventCallbackCookie((IntPtr)0x5EED1);
            Native.CSharp_CancelEventCallback(b);
            Render(0.03);
            // Read raw here: c's header is the only one, and its pNext is zero.
            IntPtr h = Native.CSharp_AkCallbackSerializer_Lock(), d = Native.CSharp_AkSerializedCallbackHeader_GetData(h);
            Assert.Equal((0x5EED3, c, IntPtr.Zero), ((int)Native.CSharp_AkSerializedCallbackHeader_pPackage_get(h),
                Native.CSharp_AkEventCallbackInfo_playingID_get(d), Native.CSharp_AkSerializedCallbackHeader_pNext_get(h)));
            Native.CSharp_AkCallbackSerializer_Unlock();
            // The same handles read as zeros after Unlock, so handles from Lock hold only until
            // Unlock.
            Assert.Equal((0, IntPtr.Zero, IntPtr.Zero, 0u, 0u), (Native.CSharp_AkSerializedCallbackHeader_eType_get(h),
                Native.CSharp_AkSerializedCallbackHeader_GetData(h), Native.CSharp_AkCallbackInfo_pCookie_get(d),
                Native.CSharp_AkEventCallbackInfo_playingID_get(d), Native.CSharp_AkEventCallbackInfo_eventID_get(d)));
            // cancelled ids outlive the engine while playing ids restart at 1: empty the set (past 4096 ids)
            for (uint i = 1; i <= 4096; i++) Native.CSharp_CancelEventCallback(~i);
        }

        [Fact]
        public void CaptureWritesWhatWasRenderedAndSuspendSilences()
        {
            string dir = Start(), wav = Path.Combine(dir, "out.wav");
            LoadBank(dir, Bnk(1, AdpcmTone(1, 440)));
            Native.CSharp_PostEvent__SWIG_5(Ev, Go);
            // Capture starts after the post, so the file holds exactly the 0.1 s render, which is
            // 4800 frames cut to 4096.
            Native.CSharp_StartOutputCapture(wav);
            var s = Render(0.1);
            Native.CSharp_StopOutputCapture();
            byte[] f = File.ReadAllBytes(wav);
            int I(int o) => BitConverter.ToInt32(f, o);
            // This is the standard 44-byte PCM WAV header: format 1 with 2 channels, 48000 Hz,
            // 192000 bytes a second (48000 × 2 × 2), block align 4 at 16 bits, and 2 data bytes
            // for each float.
            Assert.Equal((0x46464952, f.Length - 8, 0x45564157, 0x20746d66, 0x20001, 48000, 192000, 0x100004, 0x61746164, s.Length * 2),
                (I(0), I(4), I(8), I(12), I(20), I(24), I(28), I(32), I(36), I(40)));
            Assert.Equal(44 + s.Length * 2, f.Length);
            Assert.True(Rms(s) > 0.1);
            // Each 16-bit sample must be within 1 of the float scaled by 32767.
            for (int i = 0; i < s.Length; i++) Assert.InRange(BitConverter.ToInt16(f, 44 + 2 * i) - s[i] * 32767, -1, 1);

            Native.CSharp_Suspend__SWIG_0(false);
            // Suspend gives exact zeros, and waking up brings the still-playing 1 s tone back.
            Assert.Equal(0, Rms(Render(0.1)));
            Native.CSharp_WakeupFromSuspend();
            Assert.True(Rms(Render(0.1)) > 0.1);

            // Captures stopped and started while the audio thread writes blocks: each file is whole.
            bool done = false;
            // This thread runs the audio callback nonstop while 1000 captures are started, each
            // replacing the one before; done goes through Volatile so the loop sees the stop.
            var audio = new System.Threading.Thread(() => { var b = new float[2048]; while (!System.Threading.Volatile.Read(ref done)) EngineHost.AudioFilter(b, 2); });
            audio.Start();
            for (int i = 0; i < 1000; i++) Native.CSharp_StartOutputCapture(Path.Combine(dir, i + ".wav"));
            System.Threading.Volatile.Write(ref done, true);
            audio.Join();
            Native.CSharp_StopOutputCapture();
            for (int i = 0; i < 1000; i++)
            {
                f = File.ReadAllBytes(Path.Combine(dir, i + ".wav"));
                // Each file's RIFF and data sizes must match its length, and the length must be a
                // multiple of 4, which is whole 16-bit stereo frames.
                Assert.Equal((0x46464952, f.Length - 8, 0x45564157, 0x61746164, f.Length - 44, 0), (I(0), I(4), I(8), I(36), I(40), f.Length % 4));
            }
        }
    }
}
