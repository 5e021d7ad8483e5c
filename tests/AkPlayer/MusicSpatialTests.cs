/*
 * Music (playlist of segments with tracks, sync callbacks, a music switch moved by a state through its
 * transition rule), 3D level and balance from object and listener positions, and an HDR bus, each from a
 * bank file loaded and played through Native the way a game does. Clips are told apart by tone.
 */
using System;
using System.Linq;
using NorteDor.AkPlayer;
using Xunit;
using static NorteDor.Tests.AkPlayer.BankWriter;
using H = NorteDor.AkPlayer.HircType;

namespace NorteDor.Tests.AkPlayer;

public class MusicSpatialTests {
    const ulong Go = NativeHarness.Go;

    // event ev with one play action (id ev + 1) on target
    static void Ev(BankWriter w, uint ev, uint target) {
        w.Add(H.Action, ev + 1, Action(w.Version, 4, 3, target));
        w.Add(H.Event, ev, Event(ev + 1));
    }

    // a segment of ms under parent with one track (ids id*10+i) a tone
    static void Seg(BankWriter w, uint id, uint parent, double ms, params double[] hz) {
        var tracks = hz.Select((f, i) => {
            uint t = id * 10 + (uint)i;
            w.AddMedia(t, NativeHarness.AdpcmTone(ms / 1000, f));
            w.Add(H.MusicTrack, t, Track(w.Version, new Base { Parent = id }, 0, [new TrackClip { SourceId = t, SrcDuration = ms }]));
            return t;
        }).ToArray();
        w.Add(H.MusicSegment, id, Segment(w.Version, new Base { Parent = parent }, tracks, ms));
    }

    // amplitude of the hz tone in the left channel between t0 and t1 seconds of s
    static double Amp(float[] s, double hz, double t0, double t1) {
        double c = 0, q = 0;
        int a = (int)(t0 * 48000), b = (int)(t1 * 48000);
        for (int i = a; i < b; i++) {
            double p = 2 * Math.PI * hz * i / 48000;
            c += s[2 * i] * Math.Cos(p);
            q += s[2 * i] * Math.Sin(p);
        }
        return 2 * Math.Sqrt(c * c + q * q) / (b - a);
    }

    [Fact]
    public void PlaylistPlaysSegmentsInOrderWithAllTracksThenSyncCallbacksAndEnd() {
        string dir = NativeHarness.Start();
        var w = new BankWriter();
        Seg(w, 1, 3, 500, 300, 1200);
        Seg(w, 2, 3, 500, 700);
        var root = new PlaylistItem { Loop = 1, Children = { new PlaylistItem { SegmentId = 1, Loop = 1 }, new PlaylistItem { SegmentId = 2, Loop = 1 } } };
        w.Add(H.MusicRanSeq, 3, Playlist(w.Version, new Base(), [1, 2], root));
        Ev(w, 100, 3);
        NativeHarness.LoadBank(dir, w.Build());

        uint pid = Native.CSharp_PostEvent__SWIG_3(100, Go, Engine.CbEndOfEvent | Engine.CbMusicSyncEntry | Engine.CbMusicSyncExit, (IntPtr)1, (IntPtr)5);
        var s = NativeHarness.Render(0.9);
        var early = NativeHarness.Callbacks();
        var tail = NativeHarness.Render(0.3);
        var late = NativeHarness.Callbacks();

        // first segment: both its tracks, not the second's tone; then the second segment alone
        Assert.True(Amp(s, 300, 0.05, 0.45) > 0.1 && Amp(s, 1200, 0.05, 0.45) > 0.1 && Amp(s, 700, 0.05, 0.45) < 0.02);
        Assert.True(Amp(s, 700, 0.55, 0.85) > 0.1 && Amp(s, 300, 0.55, 0.85) < 0.02 && Amp(s, 1200, 0.55, 0.85) < 0.02);
        Assert.True(NativeHarness.Rms(tail, -1, 9600, 14336) < 0.001);
        // entry A, exit A, entry B while playing; exit B and the end only after the playlist
        Assert.Equal([0x400, 0x800, 0x400], early.Select(c => c.Type));
        Assert.Equal([0x800, 1], late.Select(c => c.Type));
        Assert.All(early.Concat(late), c => Assert.Equal((5, pid), (c.Cookie, c.PlayingId)));
    }

    [Fact]
    public void MusicSwitchChangesChildOnSetStateAtTheRulesSyncPoint() {
        string dir = NativeHarness.Start();
        var w = new BankWriter();
        Seg(w, 1, 3, 1000, 400);
        Seg(w, 2, 3, 1000, 900);
        var b = new Base();   // tempo 120, 4/4: a beat is 500 ms
        b.Rules.Add(new TransRule { Src = [-1], Dst = [-1], SyncType = 3 });
        w.Add(H.MusicSwitch, 3, MusicSwitch(w.Version, b, [1, 2], [(90, 1)],
            new() { ChildIndex = 1, ChildCount = 2 }, new() { AudioNode = 1 }, new() { Key = 92, AudioNode = 2 }));
        Ev(w, 100, 3);
        NativeHarness.LoadBank(dir, w.Build());

        Native.CSharp_PostEvent__SWIG_3(100, Go);
        NativeHarness.Render(0.3);
        Native.CSharp_SetState__SWIG_0(90, 92);
        var s = NativeHarness.Render(0.7);   // starts at 0.299 s, the next beat is 0.201 s in

        Assert.True(Amp(s, 400, 0.02, 0.18) > 0.1 && Amp(s, 900, 0.02, 0.18) < 0.02);
        Assert.True(Amp(s, 900, 0.25, 0.65) > 0.1 && Amp(s, 400, 0.25, 0.65) < 0.02);
    }

    [Fact]
    public void ObjectAndListenerPositionsSetLevelAndBalance() {
        string dir = NativeHarness.Start();
        var w = new BankWriter { Version = 150 };
        w.AddMedia(1, NativeHarness.AdpcmTone(1, 500));
        w.Add(H.Sound, 10, Sound(150, new Base { Is3D = true, Attenuation = 80 }.I(PropId.Loop, 0), 1));
        w.Add(H.Attenuation, 80, Attenuation([0, -1, -1, -1, -1, -1, -1], (0, Pts(0, 0, 4, 100, -40, 4))));
        Ev(w, 100, 10);
        NativeHarness.LoadBank(dir, w.Build());

        // the listener stands at x 100 facing +x, so its right is -z
        Native.CSharp_AddDefaultListener(9);
        Native.CSharp_SetObjectPosition(9, 100, 0, 0, 1, 0, 0, 0, 1, 0);
        Native.CSharp_PostEvent__SWIG_3(100, Go);
        Func<float, (double L, double R)> at = z => {
            Native.CSharp_SetObjectPosition(Go, 100, 0, z, 0, 0, 1, 0, 1, 0);
            var s = NativeHarness.Render(0.2);
            return (NativeHarness.Rms(s, 0, 4096, 9216), NativeHarness.Rms(s, 1, 4096, 9216));
        };
        var right = at(-5);
        var left = at(5);
        var far = at(60);

        Assert.True(right.R > 0.15 && right.R > 5 * right.L);
        Assert.True(left.L > 0.15 && left.L > 5 * left.R);
        Assert.True(far.L < 0.3 * left.L);   // 60 away: -24 dB against -2 dB
    }

    [Fact]
    public void HdrBusLowersQuietVoiceWhileLoudOnePlaysAndReleases() {
        string dir = NativeHarness.Start();
        var w = new BankWriter { Version = 150 };
        w.Add(H.AudioBus, 30, Bus(150, new Base().F(PropId.HdrThreshold, -20).F(PropId.HdrRatio, 16).F(PropId.HdrRelease, 0.05f), 1));
        w.AddMedia(1, NativeHarness.AdpcmTone(2, 300));
        w.AddMedia(2, NativeHarness.AdpcmTone(0.4, 2000));
        w.Add(H.Sound, 10, Sound(150, new Base { Bus = 30 }.F(PropId.Volume, -26), 1));
        w.Add(H.Sound, 11, Sound(150, new Base { Bus = 30 }, 2));
        Ev(w, 100, 10);
        Ev(w, 110, 11);
        NativeHarness.LoadBank(dir, w.Build());

        Native.CSharp_PostEvent__SWIG_3(100, Go);
        var alone = NativeHarness.Render(0.5);
        Native.CSharp_PostEvent__SWIG_3(110, Go);
        var with = NativeHarness.Render(0.38);
        var after = NativeHarness.Render(0.4);

        // the loud voice peaks 20 dB over the threshold: 20 * 15/16 dB off the quiet one, back after release
        double q = Amp(alone, 300, 0.1, 0.45);
        Assert.True(q > 0.01);
        Assert.True(Amp(with, 300, 0.05, 0.35) < 0.3 * q);
        Assert.True(Amp(after, 300, 0.2, 0.35) > 0.8 * q);
    }
}
