/*
 * Writes bank bytes for tests; static builders lay out one object body per kind as the readers expect
 * for versions 134 to 150, mapping engine property ids to v150 bytes. Packed counts must stay below 128.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NorteDor.AkPlayer;

namespace NorteDor.Tests.AkPlayer;

/// <summary>
/// Collects state groups, parameter defaults, media and hierarchy objects, then Build lays them out
/// as five chunks, each made of a four-letter tag, a 32-bit body length and the body.
/// </summary>
public sealed class BankWriter {
    /// <summary>
    /// Version only shapes Build's own layout. The static builders take their version as an
    /// argument, so a caller must pass them the same value. Id follows the version in BKHD.
    /// </summary>
    public uint Version = 135, Id = 1;
    public readonly List<(uint Group, uint DefaultMs, (uint From, uint To, uint Ms)[] Transitions)> StateGroups = new();
    /// <summary>
    /// Each default is written as id and float, then three zero 32-bit words and a zero byte.
    /// </summary>
    public readonly List<(uint Id, float Value)> ParamDefaults = new();
    /// <summary>
    /// Media and objects are written in the order they were added, and media offsets are assigned
    /// in that order.
    /// </summary>
    readonly List<(uint Id, byte[] Data)> media = new();
    readonly List<(HircType Type, uint Id, byte[] Body)> objs = new();

    public void AddMedia(uint id, byte[] data) => media.Add((id, data));
    public void Add(HircType type, uint id, byte[] body) => objs.Add((type, id, body));

    public byte[] Build() {
        // Above version 140 a zero 16-bit field comes first, so version 141 gives a header two
        // bytes longer than version 140.
        var s = (Version > 140 ? new W().U16(0) : new W()).U32(0).U32(0).U32(StateGroups.Count);   // volume threshold, max voices
        foreach (var g in StateGroups) {
            s.U32(g.Group).U32(g.DefaultMs).U32(g.Transitions.Length);
            foreach (var t in g.Transitions) s.U32(t.From).U32(t.To).U32(t.Ms);
        }
        s.U32(0).U32(ParamDefaults.Count);   // no switch groups
        foreach (var p in ParamDefaults) s.U32(p.Id).F(p.Value).U32(0).U32(0).U32(0).U8(0);
        W idx = new W(), data = new W(), h = new W().U32(objs.Count), w = new W();
        // Each DIDX entry holds the id, the DATA size before the append as the offset, and the
        // length. Media of 10 and then 6 bytes get offsets 0 and 10, with no padding between them.
        foreach (var m in media) { idx.U32(m.Id).U32(data.Count).U32(m.Data.Length); data.AddRange(m.Data); }
        // The length counts the 4-byte id as well as the body, so a 20-byte body is written with
        // length 24.
        foreach (var o in objs) h.U8((byte)o.Type).U32(o.Body.Length + 4).U32(o.Id).AddRange(o.Body);
        // All five chunks are always written, even with empty bodies. The length counts only the
        // body, not the 8-byte tag and length.
        foreach (var (tag, body) in new[] { ("BKHD", new W().U32(Version).U32(Id)), ("STMG", s), ("DIDX", idx), ("DATA", data), ("HIRC", h) })
            w.AddRange(Encoding.ASCII.GetBytes(tag)).U32(body.Count).AddRange(body);
        return w.ToArray();
    }

    // Node base fields; Props and Ranges also serve actions, the music fields music nodes.
    public sealed class Base {
        /// <summary>
        /// Attenuation goes into the property list from version 150 on; below that, Pos writes it
        /// only for 3D nodes.
        /// </summary>
        public uint Parent, Bus, Attenuation;
        public bool Override, Is3D;
        /// <summary>
        /// Values are raw 32-bit words; F stores a float's bit pattern, so 1.0f becomes 0x3F800000.
        /// </summary>
        public readonly List<(byte Id, uint Value)> Props = new();
        public readonly List<(byte Id, float Min, float Max)> Ranges = new();
        // up to v145 a state names a state object, later it carries Inline (param, value) pairs
        public readonly List<(uint Group, uint State, uint Obj, (byte Param, float Value)[] Inline)> States = new();
        public readonly List<(uint Rtpc, byte Param, CurvePoint[] Points)> Rtpcs = new();
        public double Grid, GridOffset;
        public float Tempo = 120;
        public byte BeatsPerBar = 4, BeatValue = 4;
        public readonly List<TransRule> Rules = new();
        public Base F(byte id, float v) => I(id, (int)BitConverter.SingleToUInt32Bits(v));
        public Base I(byte id, int v) { Props.Add((id, (uint)v)); return this; }
        public Base R(byte id, float min, float max) { Ranges.Add((id, min, max)); return this; }
    }

    // points from (x, y, interp) triples
    public static CurvePoint[] Pts(params float[] a) =>
        a.Chunk(3).Select(p => new CurvePoint { X = p[0], Y = p[1], Interp = (uint)p[2] }).ToArray();

    /// <summary>
    /// The count comes first, then all ids, then all values, not interleaved: ((3, 0.5f), (7, 2f))
    /// gives 2, 3, 7, 0.5f, 2f.
    /// </summary>
    public static byte[] State(params (ushort Id, float Value)[] p) =>
        p.Aggregate(p.Aggregate(new W().U16(p.Length), (a, x) => a.U16(x.Id)), (a, x) => a.F(x.Value)).ToArray();

    public static byte[] Sound(uint v, Base b, uint source, byte stream = 0, uint plugin = 1) => Node(Src(new W(), plugin, stream, source), v, b).ToArray();

    public static byte[] Action(uint v, int kind, int scope, uint target, Base props = null, uint group = 0, uint value = 0,
        byte measure = 0, float vBase = 0, float vMin = 0, float vMax = 0, params uint[] except) {
        // Kind sits in the high byte of the first 16-bit field and scope in the low byte, so kind
        // 4 with scope 1 gives 0x0401.
        var w = Props(new W().U16(kind << 8 | scope).U32(target).U8(0), v, props ?? new Base(), true);
        // Kinds outside the listed ones end right after the properties. Kinds 1 to 3 get a zero
        // 16-bit field before the exception list, and the others in the list get a zero byte,
        // measure and three floats. Each exception id is followed by a zero byte.
        if (kind == 4 || kind == 5) w.U8(0).U32(0);
        else if (kind == 18 || kind == 25) w.U32(group).U32(value);
        else if (kind >= 1 && kind <= 3 || kind >= 8 && kind <= 15 || kind == 19 || kind == 20)
            except.Aggregate((kind > 3 ? w.U8(0).U8(measure).F(vBase).F(vMin).F(vMax) : w.U16(0)).U8(except.Length), (a, x) => a.U32(x).U8(0));
        return w.ToArray();
    }

    public static byte[] Event(params uint[] actions) => Ids(new W().U8(actions.Length), actions).ToArray();

    public static byte[] RanSeq(uint v, Base b, byte mode, byte bits, uint[] kids, ushort loops = 1, byte transMode = 0,
        float transTime = 0, byte randomMode = 0, ushort avoid = 0, int[] weights = null) {
        // The children are written twice: first as a counted id list, then as a 16-bit count of id
        // and weight pairs, with 50000 as the weight when none is given.
        var w = Kids(Node(new W(), v, b).U16(loops).U32(0).F(transTime).U32(0).U32(0).U16(avoid)
            .U8(transMode).U8(randomMode).U8(mode).U8(bits), kids).U16(kids.Length);
        for (int i = 0; i < kids.Length; i++) w.U32(kids[i]).U32(weights?[i] ?? 50000);
        return w.ToArray();
    }

    public static byte[] Switch(uint v, Base b, byte groupType, uint group, uint dflt, params (uint Value, uint[] Kids)[] assign) {
        // Children are the union of all assigned lists in first-appearance order, so (1, [10, 11])
        // and (2, [11, 12]) give 10, 11, 12. Each of them later gets 14 zero bytes.
        var kids = assign.SelectMany(a => a.Kids).Distinct().ToArray();
        var w = Kids(Node(new W(), v, b).U8(groupType).U32(group).U32(dflt).U8(0), kids).U32(assign.Length);
        return assign.Aggregate(w, (x, a) => Kids(x.U32(a.Value), a.Kids)).U32(kids.Length).AddRange(new byte[14 * kids.Length]).ToArray();
    }

    public static byte[] Mixer(uint v, Base b, params uint[] kids) => Kids(Node(new W(), v, b), kids).ToArray();

    // each layer gets a two-point curve per associated child
    public static byte[] Layer(uint v, Base b, uint[] kids, params (uint Id, uint Rtpc, uint[] Assoc)[] layers) =>
        layers.Aggregate(Kids(Node(new W(), v, b), kids).U32(layers.Length), (w, l) => l.Assoc.Aggregate(w.U32(l.Id).U16(0).U32(l.Rtpc).U8(0)
            .U32(l.Assoc.Length), (a, x) => Points(a.U32(x).U32(2), Pts(0, 0, 4, 100, 0, 4)))).U8(0).ToArray();

    // a bus with Parent 0 is a master bus; duckBuses get -6 dB ducks
    public static byte[] Bus(uint v, Base b, byte hdrBits = 0, params uint[] duckBuses) {
        // A master bus writes two zero words where other buses write one parent id.
        var w = b.Parent == 0 ? new W().U32(0).U32(0) : new W().U32(b.Parent);
        // Each ducked bus entry is the bus id, -6 as a float, two zero words, the byte 4 and a
        // zero byte.
        w = duckBuses.Aggregate(Aux(Pos(Props(w, v, b, false), v, b), v).U8(0).U16(0).U32(0).U8(hdrBits).U32(0).F(0).U32(duckBuses.Length),
            (a, d) => a.U32(d).F(-6).U32(0).U32(0).U8(4).U8(0)).U16(0).U32(0).U8(0);   // effects, mixer id, shared
        // Above version 136 a zero 16-bit field is inserted. RTPCs come before states here, the
        // reverse of Node.
        return States(Rtpcs(v > 136 ? w.U16(0) : w, v, b.Rtpcs), v, b).ToArray();
    }

    public static byte[] Segment(uint v, Base b, uint[] tracks, double duration, params (uint Id, double Pos, string Name)[] markers) {
        var w = Music(new W(), v, b, tracks).D(duration).U32(markers.Length);
        foreach (var m in markers) {
            var s = Encoding.ASCII.GetBytes(m.Name);
            w.U32(m.Id).D(m.Pos);
            // Above version 136 a name is zero-terminated, otherwise it carries a 32-bit length:
            // "A" gives 41 00 or 01 00 00 00 41.
            if (v > 136) w.AddRange(s).U8(0); else w.U32(s.Length).AddRange(s);
        }
        return w.ToArray();
    }

    // type 3 picks the lane by the group value's position in swAssoc; every clip's source is listed once
    public static byte[] Track(uint v, Base b, byte type, TrackClip[] clips, uint subTracks = 1,
        byte swGroupType = 0, uint swGroup = 0, uint swDefault = 0, params uint[] swAssoc) {
        // Each distinct source is written once, as plugin 1 and not streamed.
        var srcs = clips.Select(c => c.SourceId).Distinct().ToArray();
        var w = clips.Aggregate(srcs.Aggregate(new W().U8(0).U32(srcs.Length), (a, s) => Src(a, 1, 0, s)).U32(clips.Length),
            (a, c) => a.U32(c.TrackId).U32(c.SourceId).U32(c.EventId).D(c.PlayAt).D(c.BeginTrim).D(c.EndTrim).D(c.SrcDuration));
        // The sub-track count is written only when there is at least one clip.
        if (clips.Length > 0) w.U32(subTracks);
        Node(Points(w.U32(1).U32(0).U32(0).U32(2), Pts(0, 0, 4, 1000, 0, 4)), v, b).U8(type);   // one flat automation curve
        if (type == 3) Kids(w.U8(swGroupType).U32(swGroup).U32(swDefault), swAssoc).AddRange(new byte[32]);
        return w.U32(0).ToArray();
    }

    /// <summary>
    /// All group ids come first, then all type bytes. The tree size is 16 bytes per node, matching
    /// the six fields written for each node.
    /// </summary>
    public static byte[] MusicSwitch(uint v, Base b, uint[] kids, (uint Group, byte Type)[] groups, params MusicSwitchNode.TreeNode[] tree) {
        var w = Ids(Trans(new W(), v, b, kids).U8(0).U32(groups.Length), groups.Select(g => g.Group)).AddRange(groups.Select(g => g.Type))
            .U32(tree.Length * 16).U8(0);
        return tree.Aggregate(w, (a, t) => a.U32(t.Key).U16(t.ChildIndex).U16(t.ChildCount).U32(t.AudioNode).U16(t.Weight).U16(t.Probability)).ToArray();
    }

    /// <summary>
    /// The count covers the root and every descendant, so a root with two leaves gives 3. Item then
    /// writes them depth-first, parent before children.
    /// </summary>
    public static byte[] Playlist(uint v, Base b, uint[] kids, PlaylistItem root) => Item(Trans(new W(), v, b, kids).U32(Count(root)), root).ToArray();

    // with cone settings; use maps each curve slot to a curve index, -1 for none
    public static byte[] Attenuation(sbyte[] use, params (byte Scaling, CurvePoint[] Points)[] curves) =>
        curves.Aggregate(new W().U8(1).AddRange(new byte[20]).AddRange(use.Select(u => (byte)u)).U8(curves.Length),
            (a, c) => Points(a.U8(c.Scaling).U16(c.Points.Length), c.Points)).U16(0).ToArray();

    /// <summary>
    /// From version 150, this takes the first byte value under 128 that PropId.FromV150 maps to the
    /// engine id. If none maps, the id is written unchanged.
    /// </summary>
    static byte Prop(uint v, byte id) => v < 150 ? id : (byte)Enumerable.Range(0, 128).Where(x => PropId.FromV150((byte)x) == id).DefaultIfEmpty(id).First();

    /// <summary>
    /// Above version 135, the same reverse lookup searches only the values 0 to 5.
    /// </summary>
    static uint Param(uint v, uint id) => v <= 135 ? id : (uint)Enumerable.Range(0, 6).Where(x => PropId.ParamFromV150((uint)x) == id).DefaultIfEmpty((int)id).First();

    static W Src(W w, uint plugin, byte stream, uint id) {
        w.U32(plugin).U8(stream).U32(id).U32(0).U8(0);
        // A plugin whose low four bits are 2, such as 0x12, gets an extra 32-bit 2 and a zero
        // 16-bit field.
        return (plugin & 0xF) == 2 ? w.U32(2).U16(0) : w;
    }

    static W Node(W w, uint v, Base b) {
        w.U16(0);   // effects
        // Versions 137 to 145 get both the extra 16-bit field and the extra byte, newer versions
        // only the first and older ones only the second.
        if (v > 136) w.U16(0);
        if (v <= 145) w.U8(0);
        Aux(Pos(Props(w.U32(b.Bus).U32(b.Parent).U8(0), v, b, true), v, b), v).U32(0).U16(0);
        // States come before RTPCs here, the reverse of Bus.
        return Rtpcs(States(w, v, b), v, b.Rtpcs);
    }

    static W Props(W w, uint v, Base b, bool ranged) {
        var p = b.Props.ToList();
        if (v >= 150 && b.Attenuation != 0) p.Add((PropId.AttenuationId, b.Attenuation));
        // The count byte comes first, then all ids, then all values, each as a separate run.
        Ids(w.U8(p.Count).AddRange(p.Select(x => Prop(v, x.Id))), p.Select(x => x.Value));
        if (!ranged) return w;
        w.U8(b.Ranges.Count).AddRange(b.Ranges.Select(x => Prop(v, x.Id)));
        foreach (var x in b.Ranges) w.F(x.Min).F(x.Max);
        return w;
    }

    static W Pos(W w, uint v, Base b) {
        // From version 150, a 3D node writes 3 and 0, while any other node writes only the
        // override flag. Below 150, bit 0 is the override flag and bit 4 is 3D, so both together
        // give 0x11, and 3D nodes add a byte and the attenuation id.
        if (v >= 150) return b.Is3D ? w.U8(3).U8(0) : w.U8(b.Override ? 1 : 0);
        w.U8((b.Override ? 1 : 0) | (b.Is3D ? 0x10 : 0));
        return b.Is3D ? w.U8(0).U32(b.Attenuation) : w;
    }

    /// <summary>
    /// Above version 135, a zero 32-bit field follows the byte.
    /// </summary>
    static W Aux(W w, uint v) => v > 135 ? w.U8(0).U32(0) : w.U8(0);

    static W States(W w, uint v, Base b) {
        // GroupBy keeps the order in which groups first appear. Up to version 145 each state
        // carries an object id; later versions carry the mapped 16-bit params and then their
        // values.
        var groups = b.States.GroupBy(s => s.Group).ToList();
        w.U8(0).U8(groups.Count);
        foreach (var g in groups) {
            w.U32(g.Key).U8(0).U8(g.Count());
            foreach (var s in g) {
                w.U32(s.State);
                if (v <= 145) { w.U32(s.Obj); continue; }
                w.U16(s.Inline.Length);
                foreach (var x in s.Inline) w.U16((int)Param(v, x.Param));
                foreach (var x in s.Inline) w.F(x.Value);
            }
        }
        return w;
    }

    /// <summary>
    /// Each entry is the RTPC id, a zero 16-bit field, the mapped param byte, a zero word, a zero
    /// byte, then the point count and the points.
    /// </summary>
    static W Rtpcs(W w, uint v, IList<(uint Rtpc, byte Param, CurvePoint[] Points)> list) =>
        list.Aggregate(w.U16(list.Count), (a, c) => Points(a.U32(c.Rtpc).U16(0).U8((int)Param(v, c.Param)).U32(0).U8(0).U16(c.Points.Length), c.Points));

    /// <summary>
    /// Each point takes 12 bytes: x, y and the interpolation.
    /// </summary>
    static W Points(W w, CurvePoint[] p) => p.Aggregate(w, (a, x) => a.F(x.X).F(x.Y).U32(x.Interp));

    static W Ids(W w, IEnumerable<uint> ids) => ids.Aggregate(w, (a, x) => a.U32(x));

    static W Kids(W w, uint[] kids) => Ids(w.U32(kids.Length), kids);

    /// <summary>
    /// A zero byte comes before the node base; after the children come the grid, its offset, the
    /// tempo and the time signature.
    /// </summary>
    static W Music(W w, uint v, Base b, uint[] kids) =>
        Kids(Node(w.U8(0), v, b), kids).D(b.Grid).D(b.GridOffset).F(b.Tempo).U8(b.BeatsPerBar).U8(b.BeatValue).U8(0).U32(0);

    static W Trans(W w, uint v, Base b, uint[] kids) => b.Rules.Aggregate(Music(w, v, b, kids).U32(b.Rules.Count), (a, t) =>
        Ids(Ids(a.U32(t.Src.Length), t.Src.Select(x => (uint)x)).U32(t.Dst.Length), t.Dst.Select(x => (uint)x))
            .U32(t.SrcTime).U32(t.SrcCurve).U32(t.SrcFadeOffset).U32(t.SyncType).U32(t.SrcCue).U8(t.PlayPostExit)
            .U32(t.DstTime).U32(t.DstCurve).U32(t.DstFadeOffset).U32(t.DstCue).U32(t.JumpToId).U16(t.JumpType)
            .U16(t.EntryType).U8(t.PlayPreEntry).U8(t.MatchCue).U8(0));   // no transition object

    /// <summary>
    /// Counts the item itself plus all its descendants, recursively.
    /// </summary>
    static int Count(PlaylistItem i) => 1 + i.Children.Sum(Count);

    static W Item(W w, PlaylistItem i) => i.Children.Aggregate(w.U32(i.SegmentId).U32(i.ItemId).U32(i.Children.Count).U32(i.RsType)
        .U16(i.Loop).U16(i.LoopMin).U16(i.LoopMax).U32(i.Weight).U16(i.AvoidRepeat).U8(i.UseWeight).U8(i.Shuffle), Item);

    /// <summary>
    /// BitConverter writes in the machine's byte order, and U16 and U32 keep only the low 16 or 32
    /// bits of their argument. The new AddRange returns W so calls chain; it hides List's own
    /// AddRange only when called through a W reference.
    /// </summary>
    sealed class W : List<byte> {
        public W U8(int x) { Add((byte)x); return this; }
        public W U16(int x) => AddRange(BitConverter.GetBytes((ushort)x));
        public W U32(long x) => AddRange(BitConverter.GetBytes((uint)x));
        public W F(float x) => AddRange(BitConverter.GetBytes(x));
        public W D(double x) => AddRange(BitConverter.GetBytes(x));
        public new W AddRange(IEnumerable<byte> b) { base.AddRange(b); return this; }
    }
}
