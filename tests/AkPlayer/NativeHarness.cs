using System;
using System.Collections.Generic;
using System.IO;
using NorteDor.AkPlayer;
using UnityEngine;

namespace NorteDor.Tests.AkPlayer
{
    // Plays the game's and the engine's part around Native: a bank folder, a fresh engine, the audio
    // callback run block by block, the callback list walked through Lock; and the media it plays.
    public static class NativeHarness
    {
        public const ulong Go = 7;

        public static string Folder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "nortedor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // A new engine pointed at folder (a new temp folder when null); returns the folder.
        public static string Start(string folder = null)
        {
            folder = folder ?? Folder();
            Native.CSharp_Term();
            Mixer.Paused = false;
            Application.persistentDataPath = "";
            Native.CSharp_Init(IntPtr.Zero);
            Native.CSharp_SetBasePath(folder);
            return folder;
        }

        // Writes the bank into the folder and loads it by name, as a game loads its banks.
        public static void LoadBank(string dir, byte[] bank)
        {
            File.WriteAllBytes(Path.Combine(dir, "t.bnk"), bank);
            Xunit.Assert.Equal(1, Native.CSharp_LoadBank__SWIG_1("t", out _));
        }

        // Interleaved stereo output of the given seconds, asked for in blocks of 1024 frames.
        public static float[] Render(double seconds)
        {
            int frames = (int)(seconds * AudioSettings.outputSampleRate) / 1024 * 1024;
            var all = new float[frames * 2];
            var block = new float[2048];
            for (int f = 0; f < frames; f += 1024)
            {
                EngineHost.AudioFilter(block, 2);
                Array.Copy(block, 0, all, f * 2, 2048);
            }
            return all;
        }

        // Root mean square of one channel (0 left, 1 right, -1 both) over a range of frames.
        public static double Rms(float[] s, int channel = -1, int from = 0, int to = int.MaxValue)
        {
            double sum = 0;
            int n = 0;
            for (int i = from * 2; i < Math.Min(s.Length / 2, to) * 2; i++)
            {
                if (channel >= 0 && i % 2 != channel) continue;
                sum += s[i] * s[i];
                n++;
            }
            return n == 0 ? 0 : Math.Sqrt(sum / n);
        }

        public struct Cb
        {
            public int Type, Cookie, Result;
            public uint PlayingId, EventId, BankId;
        }

        // One frame's callbacks, walked as the game walks them.
        public static List<Cb> Callbacks()
        {
            var list = new List<Cb>();
            for (IntPtr h = Native.CSharp_AkCallbackSerializer_Lock(); h != IntPtr.Zero; h = Native.CSharp_AkSerializedCallbackHeader_pNext_get(h))
            {
                IntPtr d = Native.CSharp_AkSerializedCallbackHeader_GetData(h);
                list.Add(new Cb
                {
                    Type = Native.CSharp_AkSerializedCallbackHeader_eType_get(h),
                    Cookie = (int)Native.CSharp_AkSerializedCallbackHeader_pPackage_get(h),
                    PlayingId = Native.CSharp_AkEventCallbackInfo_playingID_get(d),
                    EventId = Native.CSharp_AkEventCallbackInfo_eventID_get(d),
                    BankId = Native.CSharp_AkBankCallbackInfo_bankID_get(d),
                    Result = Native.CSharp_AkBankCallbackInfo_loadResult_get(d),
                });
            }
            Native.CSharp_AkCallbackSerializer_Unlock();
            return list;
        }

        static readonly int[] Steps = {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97, 107, 118,
            130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060,
            1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484,
            7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767 };
        static readonly int[] IndexShift = { -1, -1, -1, -1, 2, 4, 6, 8 };

        // A sine tone as IMA ADPCM media (format tag 2, 36-byte sub-blocks of 65 frames a channel).
        public static byte[] AdpcmTone(double seconds, double hz, double amp = 0.5, int channels = 1, int rate = 48000)
        {
            int blocks = (int)(seconds * rate / 65), sub = 36;
            var data = new byte[blocks * sub * channels];
            var idx = new int[channels];
            for (int b = 0; b < blocks; b++)
                for (int c = 0; c < channels; c++)
                {
                    int o = (b * channels + c) * sub, t = b * 65;
                    Func<int, int> x = i => (int)(amp * 32767 * Math.Sin(2 * Math.PI * hz * (t + i) / rate));
                    int pred = x(0);
                    BitConverter.GetBytes((short)pred).CopyTo(data, o);
                    data[o + 2] = (byte)idx[c];
                    for (int i = 1; i < 65; i++)
                    {
                        int diff = x(i) - pred, step = Steps[idx[c]], code = diff < 0 ? 8 : 0, delta = step >> 3;
                        diff = Math.Abs(diff);
                        for (int bit = 4; bit > 0; bit >>= 1, step >>= 1)
                            if (diff >= step) { code |= bit; diff -= step; delta += step; }
                        pred = Math.Max(-32768, Math.Min(32767, pred + ((code & 8) != 0 ? -delta : delta)));
                        idx[c] = Math.Max(0, Math.Min(88, idx[c] + IndexShift[code & 7]));
                        data[o + 4 + (i - 1) / 2] |= (byte)((i - 1) % 2 == 0 ? code : code << 4);
                    }
                }
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(0x46464952); w.Write(36 + data.Length); w.Write(0x45564157);
            w.Write(0x20746d66); w.Write(16); w.Write((short)2); w.Write((short)channels); w.Write(rate);
            w.Write(rate * sub * channels / 65); w.Write((short)(sub * channels)); w.Write((short)4);
            w.Write(0x61746164); w.Write(data.Length); w.Write(data);
            return m.ToArray();
        }
    }
}
