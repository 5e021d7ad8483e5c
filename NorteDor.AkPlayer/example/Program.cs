/*
 * Does a game's and the engine's part for the sound engine: starts it, points it at a bank
 * folder, loads the named banks, records the output to a WAV file, posts the named events with
 * the end-of-event and music entry/exit callbacks, then runs the audio callback block by block
 * for the given seconds, walking and printing the callback list after each block.
 * Usage: <bank folder> <out.wav> <seconds> <bank>... <event>...; an argument that names a bank
 * file in the folder (with or without .bnk) is a bank, any other an event name.
 */
using System;
using System.Globalization;
using System.IO;
using NorteDor.AkPlayer;
using UnityEngine;

static class Program
{
    const ulong Go = 100;
    const int Block = 1024;
    const uint Flags = Engine.CbEndOfEvent | Engine.CbMusicSyncEntry | Engine.CbMusicSyncExit;

    static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: <bank folder> <out.wav> <seconds> <bank>... <event>...");
            return 2;
        }
        string folder = args[0];
        double seconds = double.Parse(args[2], CultureInfo.InvariantCulture);
        Native.CSharp_Init(IntPtr.Zero);
        Native.CSharp_SetBasePath(folder);
        Native.CSharp_RegisterGameObjInternal(Go);
        int cookie = 0;
        for (int i = 3; i < args.Length; i++)
        {
            string name = args[i];
            if (!File.Exists(Path.Combine(folder, name)) && !File.Exists(Path.Combine(folder, name + ".bnk"))) continue;
            int r = Native.CSharp_LoadBank__SWIG_1(name, out uint bankId);
            Console.WriteLine("load " + name + ": result " + r + ", bank id " + bankId);
        }
        Native.CSharp_StartOutputCapture(args[1]);
        for (int i = 3; i < args.Length; i++)
        {
            string name = args[i];
            if (File.Exists(Path.Combine(folder, name)) || File.Exists(Path.Combine(folder, name + ".bnk"))) continue;
            // Callbacks are asked for with a callback pointer and a cookie, as a game passes them.
            uint pid = Native.CSharp_PostEvent__SWIG_9(name, Go, Flags, (IntPtr)1, (IntPtr)(++cookie));
            Console.WriteLine("post " + name + " (id " + Engine.Hash(name) + "): playing id " + pid + ", cookie " + cookie);
        }
        int rate = AudioSettings.outputSampleRate;
        var data = new float[Block * 2];
        long blocks = (long)Math.Ceiling(seconds * rate / Block);
        double peak = 0;
        for (long b = 0; b < blocks; b++)
        {
            // The engine's audio thread asks the filter on the playing source for each block.
            EngineHost.AudioFilter(data, 2);
            foreach (float s in data) peak = Math.Max(peak, Math.Abs(s));
            PrintCallbacks((b + 1) * Block / (double)rate);
        }
        Native.CSharp_StopOutputCapture();
        Native.CSharp_Term();
        Console.WriteLine("rendered " + blocks * Block + " frames at " + rate + " Hz to " + args[1] + ", peak " + peak.ToString("F3", CultureInfo.InvariantCulture));
        return 0;
    }

    // The game's walk of one frame's callbacks: Lock, the list through its accessors, Unlock.
    static void PrintCallbacks(double time)
    {
        for (IntPtr h = Native.CSharp_AkCallbackSerializer_Lock(); h != IntPtr.Zero; h = Native.CSharp_AkSerializedCallbackHeader_pNext_get(h))
        {
            int type = Native.CSharp_AkSerializedCallbackHeader_eType_get(h);
            IntPtr info = Native.CSharp_AkSerializedCallbackHeader_GetData(h);
            Console.WriteLine(time.ToString("F2", CultureInfo.InvariantCulture) + "s callback " + Name(type)
                + " cookie " + Native.CSharp_AkSerializedCallbackHeader_pPackage_get(h)
                + " playing id " + Native.CSharp_AkEventCallbackInfo_playingID_get(info)
                + " event " + Native.CSharp_AkEventCallbackInfo_eventID_get(info)
                + " game object " + Native.CSharp_AkCallbackInfo_gameObjID_get(info));
        }
        Native.CSharp_AkCallbackSerializer_Unlock();
    }

    static string Name(int type)
    {
        switch ((uint)type)
        {
            case Engine.CbEndOfEvent: return "end of event";
            case Engine.CbMusicSyncEntry: return "music entry";
            case Engine.CbMusicSyncExit: return "music exit";
            default: return "type " + type;
        }
    }
}
