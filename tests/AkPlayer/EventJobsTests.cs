/*
 * Event jobs as a game drives them through Native, on one bank: containers picking children, the
 * node and bus chains, actions, states, switches and game parameters, stops, pauses and resumes.
 * Tones tell children apart (Tone: 1 = 500 Hz, 2 = 1000 Hz, 4 = 2000 Hz, 0 = silence).
 */
using System;
using System.Linq;
using NorteDor.AkPlayer;
using Xunit;
using static NorteDor.Tests.AkPlayer.NativeHarness;
using static NorteDor.Tests.AkPlayer.BankWriter;
using H = NorteDor.AkPlayer.HircType;

namespace NorteDor.Tests.AkPlayer;

public class EventJobsTests {
    const ulong Go2 = 8;
    const uint V = 135;
    static readonly byte[] Bnk = Build();

    // media 1-3: 0.25 s at 500, 1000, 2000 Hz, 4-5: 3 s at 500, 1000 Hz, played by sounds 11-15;
    // node n is played by event 100 + n; events 401-412 carry the other actions
    static byte[] Build() {
        var w = new BankWriter { Version = V };
        int[] hz = [500, 1000, 2000, 500, 1000];
        for (uint i = 1; i <= 5; i++) w.AddMedia(i, AdpcmTone(i < 4 ? 0.25 : 3, hz[i - 1]));
        var s14 = new Base();
        s14.Rtpcs.Add((900, PropId.Volume, Pts(0, 0, 4, 100, -20, 4)));
        s14.States.Add((800, 801, 850, null));
        w.StateGroups.Add((800, 0, [(0, 801, 500)]));
        w.Add(H.State, 850, State((0, -20)));
        for (uint i = 11; i <= 15; i++) w.Add(H.Sound, i, Sound(V, i == 14 ? s14 : new Base(), i - 10));
        w.Add(H.Sound, 16, Sound(V, new Base { Parent = 41 }.F(0, -6).F(2, 800), 4));
        w.Add(H.ActorMixer, 41, Mixer(V, new Base { Bus = 42 }.F(0, -6).F(2, 800), 16));
        w.Add(H.AudioBus, 42, Bus(V, new Base().F(0, -6).F(2, 800)));
        var b = new Base();
        w.Add(H.RanSeqCntr, 20, RanSeq(V, b, 0, 0, [11, 12], weights: [1000000, 1]));
        w.Add(H.RanSeqCntr, 21, RanSeq(V, b, 0, 0, [11, 12], avoid: 1));
        w.Add(H.RanSeqCntr, 22, RanSeq(V, b, 1, 0, [11, 12, 13]));
        w.Add(H.RanSeqCntr, 23, RanSeq(V, b, 1, 8, [11, 12], 2));
        w.Add(H.SwitchCntr, 24, Switch(V, b, 0, 700, 701, (701, [11]), (702, [12]), (703, [13])));
        w.Add(H.SwitchCntr, 25, Switch(V, b, 1, 810, 811, (811, [11]), (812, [13])));
        w.Add(H.LayerCntr, 26, Layer(V, b, [11, 13]));
        void Ev(uint ev, params byte[][] acts) =>
            w.Add(H.Event, ev, Event(acts.Select((a, i) => { w.Add(H.Action, ev * 10 + (uint)i, a); return ev * 10 + (uint)i; }).ToArray()));
        foreach (uint n in new uint[] { 11, 12, 13, 14, 15, 16, 20, 21, 22, 23, 24, 25, 26 }) Ev(100 + n, Action(V, 4, 3, n));
        Ev(401, Action(V, 4, 3, 15, new Base().I(PropId.Delay, 500)));
        Ev(402, Action(V, 4, 3, 11, new Base().F(PropId.Probability, 25)));
        Ev(403, Action(V, 1, 3, 15));                                    // stop 15 on the object
        Ev(404, Action(V, 1, 4, 0, except: 14));                         // stop all but 14
        Ev(405, Action(V, 2, 3, 15));                                    // pause 15 on the object
        Ev(406, Action(V, 3, 2, 15));                                    // resume 15 everywhere
        Ev(407, Action(V, 18, 0, 0, group: 810, value: 812), Action(V, 4, 3, 25));
        Ev(408, Action(V, 25, 0, 0, group: 700, value: 703), Action(V, 4, 3, 24));
        Ev(409, Action(V, 19, 2, 900, vBase: 100));
        Ev(410, Action(V, 20, 2, 900));
        Ev(411, Action(V, 10, 2, 14, new Base().I(PropId.TransitionTime, 1000), vBase: -20));
        Ev(412, Action(V, 8, 2, 15, vBase: 1200), Action(V, 14, 2, 15, vBase: 60));
        return w.Build();
    }

    static void Boot() => LoadBank(Start(), Bnk);

    static uint Post(uint ev, ulong go = Go) => Native.CSharp_PostEvent__SWIG_5(ev, go);

    static float[] Play(uint ev, ulong go = Go) { Post(ev, go); return Render(0.3); }

    static double L(float[] s, double a = 0.05, double b = 0.19) => Rms(s, -1, (int)(a * 48000), (int)(b * 48000));

    // the tone heard over 0.15 s from t, by upward zero crossings
    static int Tone(float[] s, double t = 0.02) {
        int n = 0, a = (int)(t * 48000);
        for (int i = a + 1; i < a + 7200; i++) if (s[2 * i - 2] < 0 && s[2 * i] >= 0) n++;
        return (int)Math.Round(n / 75.0);
    }

    static void Near(double want, double got) => Assert.InRange(got, want * 0.8, want * 1.25);

    [Fact]
    public void RandomAndSequenceContainersPickTheirChildren() {
        Boot();
        int[] Tones(uint ev, int n) => Enumerable.Range(0, n).Select(_ => Tone(Play(ev))).ToArray();
        Assert.Equal([1, 1, 1, 1, 1, 1], Tones(120, 6));
        var avoid = Tones(121, 5);
        Assert.All(avoid.Zip(avoid.Skip(1)), p => Assert.NotEqual(p.First, p.Second));
        Assert.Equal([1, 2, 4, 1], Tones(122, 4));
        Post(123);   // continuous, two loops, then done
        var s = Render(1.2);
        Assert.Equal([1, 2, 1, 2, 0], new[] { 0.05, 0.31, 0.56, 0.82, 1.03 }.Select(t => Tone(s, t)));
    }

    [Fact]
    public void SwitchLayerAndChainsShapeWhatPlays() {
        Boot();
        Native.CSharp_SetSwitch__SWIG_0(700, 702, Go);
        // switch set by the game, the default, set by an action; state default, set by an action, global
        Assert.Equal([2, 1, 4], new[] { Tone(Play(124)), Tone(Play(124, Go2)), Tone(Play(408, Go2)) });
        Assert.Equal([1, 4, 4], new[] { Tone(Play(125)), Tone(Play(407)), Tone(Play(125, Go2)) });
        double one = L(Play(111));
        Near(1.41, L(Play(126)) / one);   // a layer plays both children
        var s = Play(116);                // -6 dB and +800 cents on the sound, its mixer and its bus
        Assert.Equal(4, Tone(s));
        Near(0.126, L(s) / one);
    }

    [Fact]
    public void PlayActionsHonourDelayAndProbability() {
        Boot();
        Post(401);
        var s = Render(1);
        Assert.Equal(0, L(s, 0, 0.49));
        Assert.True(L(s, 0.55, 0.9) > 0.2);
        // an event whose play is skipped ends at once; one that plays lasts its 0.25 s
        for (int i = 0; i < 80; i++) Native.CSharp_PostEvent__SWIG_3(402, Go, 1, 1, 1);
        Render(0.1);
        Assert.InRange(Callbacks().Count, 46, 74);
    }

    [Fact]
    public void StopPauseAndResumeActionsPickTheirVoices() {
        Boot();
        Post(115); Post(115, Go2);
        double both = L(Render(0.2));
        Post(405);
        Near(0.5, L(Render(0.2)) / both);
        Post(406, Go2);   // paused 9216 frames, 192 whole periods, so the voices are in step again
        Near(1, L(Render(0.2)) / both);
        Post(403);
        Near(0.5, L(Render(0.2)) / both);
        Post(114); Post(404, Go2);
        Assert.Equal(1, Tone(Render(0.3)));
    }

    [Fact]
    public void OverrideActionsMoveVolumePitchAndLowPass() {
        Boot();
        double b = L(Play(115));
        var s = Play(412);   // +1200 cents, low-pass 60
        Assert.Equal(4, Tone(s));
        Assert.True(L(s) < 0.3 * b);
        Boot();
        double a = L(Play(114));
        Post(411);           // -20 dB over 1 s
        s = Render(1.2);
        Near(1, L(s, 0, 0.02) / a);
        Near(0.316, L(s, 0.45, 0.55) / a);
        Near(0.1, L(s, 1.05, 1.15) / a);
    }

    [Fact]
    public void StatesAndGameParametersChangeTheLevel() {
        Boot();
        Post(114); Post(114, Go2);
        double both = L(Render(0.2));
        double Step(Action call) { call(); return L(Render(0.2)) / both; }
        // 100 = -20 dB, 50 = -10 dB; a value on the object wins over the global one
        Near(0.55, Step(() => Native.CSharp_SetRTPCValue__SWIG_3(900, 100, Go)));
        Near(0.21, Step(() => Native.CSharp_SetRTPCValue__SWIG_4(900, 50)));
        Near(0.316, Step(() => Native.CSharp_ResetRTPCValue__SWIG_3(900, Go)));
        Near(1, Step(() => Native.CSharp_ResetRTPCValue__SWIG_4(900)));
        Near(0.1, Step(() => Post(409)));
        Near(1, Step(() => Post(410)));
        Native.CSharp_SetState__SWIG_0(800, 801);   // -20 dB over 500 ms
        var s = Render(0.6);
        Near(0.316, L(s, 0.22, 0.28) / both);
        Near(0.1, L(s, 0.5, 0.59) / both);
    }

    [Fact]
    public void StopAllStopPlayingIdAndActionsOnEvents() {
        Boot();
        Post(114); Post(115, Go2);
        Native.CSharp_StopAll__SWIG_0(Go2);
        Assert.Equal(1, Tone(Render(0.2)));
        Native.CSharp_StopAll__SWIG_1();
        Assert.Equal(0, L(Render(0.1), 0, 0.1));
        uint p = Native.CSharp_PostEvent__SWIG_3(115, Go, 1, 1, 5);
        double a = L(Render(0.2));
        Native.CSharp_StopPlayingID__SWIG_1(p, 500);
        var s = Render(0.6);
        Near(0.5, L(s, 0.2, 0.3) / a);
        Assert.Equal(0, L(s, 0.52, 0.59));
        Assert.Equal(p, Assert.Single(Callbacks()).PlayingId);
        p = Native.CSharp_PostEvent__SWIG_3(123, Go, 1, 1, 5);   // a continuous container ends too
        Render(0.1);
        Native.CSharp_StopPlayingID__SWIG_1(p, 0);
        Assert.Equal(0, L(Render(1.2), 0.02, 1.2));
        Assert.Equal(p, Assert.Single(Callbacks()).PlayingId);
        Post(115);
        a = L(Render(0.2));
        double Step(ulong go, int action, int ms = 0) { Native.CSharp_ExecuteActionOnEvent__SWIG_2(115, action, go, ms); return L(Render(0.2)) / a; }
        Near(1, Step(Go2, 1));   // pausing another object's
        Assert.Equal(0, Step(Go, 1));
        Near(1, Step(Go, 2));
        Near(0.5, Step(Go, 0, 200));
        Assert.Equal(0, L(Render(0.1), 0.02, 0.1));
    }
}
