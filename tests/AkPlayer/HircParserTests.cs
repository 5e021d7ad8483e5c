/*
 * Loads banks holding every kind of object, at versions taking each reader branch, through Bank.Parse
 * and Engine.LoadBank, and checks the fields the engine reads come back.
 */
using System.Linq;
using NorteDor.AkPlayer;
using Xunit;
using static NorteDor.Tests.AkPlayer.BankWriter;
using H = NorteDor.AkPlayer.HircType;

namespace NorteDor.Tests.AkPlayer;

/// <summary>
/// Builds one bank holding every object kind, parses it with Bank.Parse, loads it into an Engine
/// and reads each object back by id, comparing the fields with what was written.
/// </summary>
public class HircParserTests {
    /// <summary>
    /// The four versions are run so that each version-dependent reader branch is taken; the state
    /// check below, for example, splits at version 145.
    /// </summary>
    [Theory]
    [InlineData(135u)]
    [InlineData(140u)]
    [InlineData(146u)]
    [InlineData(150u)]
    public void EveryKindComesBack(uint v) {
        var w = new BankWriter { Version = v, Id = 77 };
        w.AddMedia(500, [1, 2, 3]);
        // State group 60 has a default time of 200 and one explicit transition, 61 to 62, taking
        // 500. So TimeMs(61, 62) gives 500, while the reverse direction falls back to the default
        // and gives 200.
        w.StateGroups.Add((60, 200, [(61, 62, 500)]));
        w.ParamDefaults.Add((70, 0.5f));

        // Parent 20 and bus 30 refer to objects that are added further down, so a reference does
        // not need its target written first. Volume, InitialDelay and Loop come back as property
        // ids 0, 59 and 58.
        var sb = new Base { Parent = 20, Bus = 30, Attenuation = 90, Override = true, Is3D = true }
            .F(PropId.Volume, -3).F(PropId.InitialDelay, 0.25f).I(PropId.Loop, 2);
        // The pitch of 300 for state 61 is written twice: once as the separate State object 40 and
        // once inline. At version 145 and below it is read through StateObjs; above that it is
        // read from Inline.
        sb.States.Add((60, 61, 40, [(PropId.Pitch, 300)]));
        // RTPC 70 drives Lpf, which reads back as ParamId 3. The curve's second point has a Y of
        // 50.
        sb.Rtpcs.Add((70, PropId.Lpf, Pts(0, 0, 4, 1, 50, 4)));
        w.Add(H.Sound, 10, Sound(v, sb, 500, stream: 2, plugin: 2));
        w.Add(H.State, 40, State((2, 300)));
        // The positional arguments come back as IsSequence, IsContinuous, LoopCount 2,
        // TransitionMode 2, TransitionTime 50, RandomMode 1 and AvoidRepeat 1, with weights 3 and
        // 5 for children 10 and 12.
        w.Add(H.RanSeqCntr, 11, RanSeq(v, new Base { Parent = 20 }, 1, 8, [10, 12], 2, 2, 50, 1, 1, [3, 5]));
        w.Add(H.LayerCntr, 12, Layer(v, new Base { Parent = 11 }, [10], (1, 70, [10])));
        // Children is the union of the switch assignments, so 10 and 12, even though 10 appears
        // under both 61 and 62.
        w.Add(H.SwitchCntr, 13, Switch(v, new Base(), 1, 60, 61, (61, [10]), (62, [10, 12])));
        w.Add(H.ActorMixer, 20, Mixer(v, new Base { Bus = 30 }, 11, 13));
        var bb = new Base { Parent = 31 }.F(PropId.BusVolume, -2);
        bb.Rtpcs.Add((70, PropId.Volume, Pts(0, -10, 4, 1, 0, 4)));
        bb.States.Add((60, 62, 40, [(PropId.Volume, -4)]));
        // The third Bus argument comes back as HdrBits and the fourth as the first duck's bus.
        // Here 31 is both the duck target and the parent.
        w.Add(H.AuxBus, 30, Bus(v, bb, 0, 31));
        // HdrThreshold and HdrRatio come back as property ids 27 and 28.
        w.Add(H.AudioBus, 31, Bus(v, new Base().F(PropId.HdrThreshold, -12).F(PropId.HdrRatio, 4), 1));

        // A play action with scope 3 on sound 10. Its delay of 100 (id 15) is given a range of 0
        // to 50, and its probability (id 17) is 30.
        w.Add(H.Action, 100, Action(v, 4, 3, 10, new Base().I(PropId.Delay, 100).R(PropId.Delay, 0, 50).F(PropId.Probability, 30)));
        // The except list keeps the order it was written in, 13 and then 12.
        w.Add(H.Action, 101, Action(v, 1, 4, 10, except: [13, 12]));
        // The value fields come back as ValueMeasure 2, ValueBase -6, and ValueMin and ValueMax of
        // -1 and 1. A single except id is read back as a one-item list.
        w.Add(H.Action, 102, Action(v, 10, 1, 10, measure: 2, vBase: -6, vMin: -1, vMax: 1, except: 12));
        w.Add(H.Action, 103, Action(v, 19, 1, 70, vBase: 0.75f));
        w.Add(H.Action, 104, Action(v, 18, 0, 0, group: 60, value: 62));
        // The event's Actions keep this order, so their kinds read back as 4, 1, 10, 19, 18.
        w.Add(H.Event, 200, Event(100, 101, 102, 103, 104));

        // The trailing arguments come back as NumSubTracks 2, SwGroupType 0, SwGroupId 80,
        // SwDefault 81 and SwAssoc [81, 82]. The second clip's source, 502, is also returned as
        // the second entry of Sources.
        w.Add(H.MusicTrack, 50, Track(v, new Base { Parent = 51 }, 3, [new TrackClip { SourceId = 501 },
            new TrackClip { TrackId = 1, SourceId = 502, PlayAt = 20, BeginTrim = 5, EndTrim = -5, SrcDuration = 900 }], 2, 0, 80, 81, 81, 82));
        // A track with no clips still loads, and still reports its parent.
        w.Add(H.MusicTrack, 55, Track(v, new Base { Parent = 51 }, 0, []));
        // The markers give EntryCue 500 and ExitCue 7500, and the second marker's id is 2.
        w.Add(H.MusicSegment, 51, Segment(v, new Base { Parent = 52, Tempo = 90, BeatsPerBar = 3, BeatValue = 8, Grid = 1000, GridOffset = 250 }, [50], 8000, (1, 500, "entry"), (2, 7500, "exit")));
        var swb = new Base();
        // A Src of -1 appears as it stands in the rule, next to the destination 51.
        swb.Rules.Add(new TransRule { Src = [-1], Dst = [51], SyncType = 2, SrcTime = 300, SrcFadeOffset = 40, DstTime = 200, PlayPreEntry = 1 });
        // A flat decision tree of three entries: the root points at entries 1 and 2, key 81 leads
        // to segment 51 with weight 50, and the remaining entry leads to 53.
        w.Add(H.MusicSwitch, 52, MusicSwitch(v, swb, [51, 53], [(60, 1), (80, 0)], new() { ChildIndex = 1, ChildCount = 2 },
            new() { Key = 81, AudioNode = 51, Weight = 50 }, new() { AudioNode = 53 }));
        // The playlist nests two levels. The root holds a group with RsType 1, whose one child is
        // segment 51 with weight 7, and a leaf for segment 51 that loops 3 times.
        var group = new PlaylistItem { RsType = 1, Children = { new PlaylistItem { SegmentId = 51, Weight = 7 } } };
        w.Add(H.MusicRanSeq, 53, Playlist(v, new Base(), [51], new PlaylistItem { Children = { group, new PlaylistItem { SegmentId = 51, Loop = 3 } } }));

        // The entries of the use array pick a curve by its position in the list. Use[0] = 1 picks
        // the second curve, whose last X of 250 becomes MaxDistance. Use[3] = 0 picks the first
        // curve, so CurveFor(3)[1].Y is 50.
        w.Add(H.Attenuation, 90, Attenuation([1, -1, -1, 0, -1, -1, -1], (0, Pts(0, 0, 4, 100, 50, 4)), (2, Pts(0, 0, 4, 250, -1, 4))));
        // With Use[0] set to -1 no curve is picked, and MaxDistance reads back as 0.
        w.Add(H.Attenuation, 91, Attenuation([-1, -1, -1, 0, -1, -1, -1], (0, Pts(0, 0, 4, 100, 50, 4))));

        var bank = Bank.Parse(w.Build());
        var sg = bank.StateGroups[60];
        Assert.Equal((v, 77u, 3, 500u, 200u, 0.5f), (bank.Version, bank.BankId, bank.Media[500].Value, sg.TimeMs(61, 62), sg.TimeMs(62, 61), bank.ParamDefaults[70]));
        var e = new Engine(48000);
        e.LoadBank(bank);
        e.Render([], 0);

        var s = e.Get<SoundNode>(10);
        Assert.Equal((H.Sound, 10u, 500u, (byte)2), (s.Type, s.Id, s.SourceId, s.StreamType));
        Assert.Equal((20u, 30u, 90u, true, true), (s.ParentId, s.BusId, s.AttenuationId, s.Is3D, s.OverrideParentPositioning));
        Assert.Equal((-3f, 0.25f, 2), (s.Props.F(0, 0), s.Props.F(59, 0), s.Props.I(58, 0)));
        var st = s.States[0];
        Assert.Equal(300f, v <= 145 ? e.Get<StateObj>(st.StateObjs[0]).Props[2] : st.Inline[0][2]);
        Assert.Equal((60u, 61u, 70u, 3u, 50f), (st.GroupId, st.States[0], s.Rtpcs[0].RtpcId, s.Rtpcs[0].ParamId, s.Rtpcs[0].Points[1].Y));

        var rs = e.Get<RanSeqNode>(11);
        Assert.Equal([10, 12], rs.Children);
        Assert.Equal([10, 12], rs.PlayIds);
        Assert.Equal([3, 5], rs.Weights);
        Assert.Equal((true, true, 2, 2, 50f, 1, 1), (rs.IsSequence, rs.IsContinuous, rs.LoopCount, rs.TransitionMode, rs.TransitionTime, rs.RandomMode, rs.AvoidRepeat));
        var ly = e.Get<LayerNode>(12);
        Assert.Equal((11u, 10u, 70u, 10u, 100f), (ly.ParentId, ly.Children[0], ly.Layers[0].RtpcId, ly.Layers[0].Assoc[0], ly.Layers[0].AssocCurves[0][1].X));
        var sw = e.Get<SwitchNode>(13);
        Assert.Equal((1, 60u, 61u), (sw.GroupType, sw.GroupId, sw.DefaultSwitch));
        Assert.Equal([10, 12], sw.Assign[62]);
        Assert.Equal([10, 12], sw.Children);
        var mx = e.Get<Node>(20);
        Assert.Equal((H.ActorMixer, 30u, 13u), (mx.Type, mx.BusId, mx.Children[1]));

        var bus = e.Get<BusNode>(30);
        Assert.Equal((H.AuxBus, 31u, -2f, 31u), (bus.Type, bus.ParentId, bus.Props.F(5, 0), bus.Ducks[0].Bus));
        Assert.Equal((70u, 0u, -10f, 60u, 62u), (bus.Rtpcs[0].RtpcId, bus.Rtpcs[0].ParamId, bus.Rtpcs[0].Points[0].Y, bus.States[0].GroupId, bus.States[0].States[0]));
        var master = e.Get<BusNode>(31);
        Assert.Equal((0u, 1, -12f, 4f), (master.ParentId, master.HdrBits, master.Props.F(27, 0), master.Props.F(28, 0)));

        // An event stores only action ids, so each action is fetched through Get by its id.
        var a = e.Get<EventObj>(200).Actions.Select(e.Get<ActionObj>).ToArray();
        Assert.Equal([4, 1, 10, 19, 18], a.Select(x => x.Kind));
        Assert.Equal((3, 10u, 100, 30f), (a[0].Scope, a[0].Target, a[0].Props.I(15, 0), a[0].Props.F(17, 0)));
        // Range(15) reports the random range that was set on the delay, 0 to 50.
        Assert.True(a[0].Props.Range(15, out var lo, out var hi) && lo == 0 && hi == 50);
        Assert.Equal([13, 12], a[1].Except);
        Assert.Equal((4, 2, -6f, -1f, 1f, 12u), (a[1].Scope, a[2].ValueMeasure, a[2].ValueBase, a[2].ValueMin, a[2].ValueMax, a[2].Except[0]));
        Assert.Equal((70u, 0.75f, 60u, 62u), (a[3].Target, a[3].ValueBase, a[4].Group, a[4].Value));

        var tr = e.Get<MusicTrackNode>(50);
        Assert.Equal((51u, 3, 2u, 502u), (tr.ParentId, tr.TrackType, tr.NumSubTracks, tr.Sources[1].SourceId));
        var c = tr.Clips[1];
        Assert.Equal((1u, 502u, 20.0, 5.0, -5.0, 900.0), (c.TrackId, c.SourceId, c.PlayAt, c.BeginTrim, c.EndTrim, c.SrcDuration));
        Assert.Equal((0, 80u, 81u), (tr.SwGroupType, tr.SwGroupId, tr.SwDefault));
        Assert.Equal([81, 82], tr.SwAssoc);
        Assert.Equal(51u, e.Get<MusicTrackNode>(55).ParentId);
        var seg = e.Get<MusicSegmentNode>(51);
        Assert.Equal((52u, 50u, 8000.0, 500.0, 7500.0, 2u), (seg.ParentId, seg.Children[0], seg.Duration, seg.EntryCue, seg.ExitCue, seg.MarkerIds[1]));
        Assert.Equal((90f, 3, 8, 1000.0, 250.0), (seg.Tempo, seg.BeatsPerBar, seg.BeatValue, seg.GridPeriod, seg.GridOffset));
        var ms = e.Get<MusicSwitchNode>(52);
        Assert.Equal([60, 80], ms.GroupIds);
        Assert.Equal((1, 0, 3, 2, 81u, 51u, 50, 53u), (ms.GroupTypes[0], ms.GroupTypes[1], ms.Tree.Length, ms.Tree[0].ChildCount, ms.Tree[1].Key, ms.Tree[1].AudioNode, ms.Tree[1].Weight, ms.Tree[2].AudioNode));
        var r = ms.Rules[0];
        Assert.Equal((-1, 51, 2u, 300, 40, 200, 1), (r.Src[0], r.Dst[0], r.SyncType, r.SrcTime, r.SrcFadeOffset, r.DstTime, r.PlayPreEntry));
        Assert.Equal([51, 53], ms.Children);
        var pl = e.Get<MusicRanSeqNode>(53).Root;
        Assert.Equal((2, 1u, 51u, 7u), (pl.Children.Count, pl.Children[0].RsType, pl.Children[0].Children[0].SegmentId, pl.Children[0].Children[0].Weight));
        Assert.Equal((51u, 3), (pl.Children[1].SegmentId, pl.Children[1].Loop));

        var att = e.Get<AttenuationObj>(90);
        Assert.Equal((true, 1, 2, 250f, 50f), (att.Cone, att.Use[0], att.Scaling[1], att.MaxDistance, att.CurveFor(3)[1].Y));
        Assert.Equal(0f, e.Get<AttenuationObj>(91).MaxDistance);
    }
}
