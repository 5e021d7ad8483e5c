/*
 * Holds the in-memory shapes of sound-bank hierarchy (HIRC) objects and decodes the fields they
 * share from a Reader passed by ref, so every read must follow wire order exactly. Node.ReadBase
 * walks effects, buses, the property bundle, positioning, aux sends, advanced settings, state
 * groups and RTPC curves in a fixed sequence, branching on the bank version.
 * MusicNode.ReadMusicBase wraps that with music flags, children, grid, tempo, meter and stingers,
 * and MusicTransNode adds transition rules after it. PropId remaps v150 property and parameter ids
 * into one id space so Props lookups and state maps agree, and Curve.Eval turns point arrays into
 * values.
 */
using System;
using System.Collections.Generic;

namespace NorteDor.AkPlayer {

/// <summary>AkPropID values (GetPropDef order) and their v150 wire bytes.</summary>
public static class PropId {
    /// <summary>
    /// Ids in this current space are what Props.Ids, RangedIds and the parameter maps hold after
    /// remapping.
    /// </summary>
    public const byte Volume = 0, Lfe = 1, Pitch = 2, Lpf = 3, Hpf = 4, BusVolume = 5, MakeUpGain = 6;
    public const byte HdrThreshold = 27, HdrRatio = 28, HdrRelease = 29;
    public const byte Priority = 7, PriorityDistanceOffset = 8;
    public const byte Delay = 15, TransitionTime = 16, Probability = 17;
    public const byte Loop = 58, InitialDelay = 59, AttenuationId = 70;

    /// <summary>v150 byte (HIRC) → current AkPropID. Unmapped ids get the high bit set.</summary>
    public static byte FromV150(byte id) {
        // Example: wire byte 0x01 becomes Pitch (2) and 0x55 becomes AttenuationId (70).
        switch (id) {
            case 0x00: return Volume;           case 0x01: return Pitch;            case 0x02: return Lpf;
            case 0x03: return Hpf;              case 0x04: return BusVolume;        case 0x05: return MakeUpGain;
            case 0x06: return Priority;         case 0x1B: return HdrThreshold;     case 0x1C: return HdrRatio;
            case 0x1D: return HdrRelease;       case 0x22: return InitialDelay;     case 0x38: return PriorityDistanceOffset;
            case 0x39: return Delay;            case 0x3A: return TransitionTime;   case 0x3B: return Probability;
            case 0x54: return Loop;             case 0x55: return AttenuationId;
        }
        // Every mapped id is below 0x80, so setting bit 7 keeps unmapped ids apart from them; 0x07
        // becomes 0x87, and 0x87 also becomes 0x87.
        return (byte)(0x80 + (id & 0x7F));
    }
    /// <summary>v150 RTPC ParamID word → effective enum. Unknown ids → 1000 + id sentinel (never matches).</summary>
    public static uint ParamFromV150(uint id) {
        // Wire ids 4 and 5 both become BusVolume. Any other id is pushed to 1000 + id (0x10
        // becomes 1016), which ReadStates drops because it keeps only ids below 1000.
        switch (id) {
            case 0x0000: return Volume;     case 0x0001: return Pitch;  case 0x0002: return Lpf;
            case 0x0003: return Hpf;        case 0x0004: case 0x0005: return BusVolume;
            default: return 1000 + id;
        }
    }
}

/// <summary>CAkRTPC::PropBundle: parallel id/value arrays + trailing 2D ranges.</summary>
public sealed class Props {
    /// <summary>
    /// Ids and Values are parallel lists filled together by Read, so index i in one pairs with
    /// index i in the other.
    /// </summary>
    public readonly List<byte> Ids = new List<byte>();
    public readonly List<uint> Values = new List<uint>();   // raw 32-bit (float props: reinterpret via BitConverter)
    /// <summary>
    /// RangedIds, Min and Max are a second parallel set, separate from Ids.
    /// </summary>
    public readonly List<byte> RangedIds = new List<byte>();
    public readonly List<float> Min = new List<float>();
    public readonly List<float> Max = new List<float>();

    public bool Has(byte id) => Ids.IndexOf(id) >= 0;
    /// <summary>
    /// Reinterprets the stored bits, so a raw value of 0x3F800000 yields 1.0f. The lookup is linear
    /// and the first matching id wins; an absent id returns def.
    /// </summary>
    public float F(byte id, float def) { int i = Ids.IndexOf(id); return i >= 0 ? BitConverter.ToSingle(BitConverter.GetBytes(Values[i]), 0) : def; }
    /// <summary>
    /// The raw uint is cast to int, so in the default unchecked context values above int.MaxValue
    /// come out negative.
    /// </summary>
    public int I(byte id, int def)     { int i = Ids.IndexOf(id); return i >= 0 ? (int)Values[i] : def; }
    /// <summary>
    /// Reports false with both outputs set to 0 when the id has no ranged entry.
    /// </summary>
    public bool Range(byte id, out float min, out float max) {
        int i = RangedIds.IndexOf(id);
        if (i < 0) { min = max = 0; return false; }
        min = Min[i]; max = Max[i]; return true;
    }

    /// <summary>
    /// Wire layout is a u8 count, that many id bytes, then that many u32 values; the ranged block
    /// repeats this with id bytes followed by Min/Max float pairs. Ids are remapped only for
    /// version 150 and later, and ranged=false stops after the first block.
    /// </summary>
    public static Props Read(ref Reader r, uint version, bool ranged = true) {
        var p = new Props();
        bool v150 = version >= 150;
        int n = r.U8();
        for (int i = 0; i < n; i++) { byte id = r.U8(); p.Ids.Add(v150 ? PropId.FromV150(id) : id); }
        for (int i = 0; i < n; i++) p.Values.Add(r.U32());
        if (!ranged) return p;
        n = r.U8();
        for (int i = 0; i < n; i++) { byte id = r.U8(); p.RangedIds.Add(v150 ? PropId.FromV150(id) : id); }
        // Min and Max are interleaved per entry on the wire, not stored as two runs.
        for (int i = 0; i < n; i++) { p.Min.Add(r.F32()); p.Max.Add(r.F32()); }
        return p;
    }
}

public sealed class RtpcCurve {
    public uint RtpcId;
    public byte RtpcType;
    public byte Accum;      // ERTPCAccum: 0=exclusive 1=additive 2=multiply
    public uint ParamId;
    public uint CurveId;
    public byte Scaling;    // ERTPCScaling: 0=none 1=dB
    public CurvePoint[] Points;

    public static RtpcCurve Read(ref Reader r, uint version) {
        // Initializer assignments run in the order written, which matches the wire order of these
        // fields; ParamId is a variable-length value here.
        var c = new RtpcCurve { RtpcId = r.U32(), RtpcType = r.U8(), Accum = r.U8(), ParamId = r.Var() };
        // This remap applies after version 135, a lower threshold than the version 150 used for
        // Props ids; for example, a ParamId of 1 becomes Pitch (2).
        if (version > 135) c.ParamId = PropId.ParamFromV150(c.ParamId);
        c.CurveId = r.U32();
        c.Scaling = r.U8();
        // The u16 point count is read before any point, since the argument is evaluated before
        // ReadPoints runs.
        c.Points = ReadPoints(ref r, r.U16());
        return c;
    }
    public static CurvePoint[] ReadPoints(ref Reader r, int n) {
        var pts = new CurvePoint[n];
        // Each point takes 12 bytes: X float, Y float, then a u32 interpolation type.
        for (int i = 0; i < n; i++) { pts[i].X = r.F32(); pts[i].Y = r.F32(); pts[i].Interp = r.U32(); }
        return pts;
    }
    public float Eval(float x) => Curve.Eval(Points, x);
}

/// <summary>CAkKeyArray&lt;float,float,Linear&gt; math.</summary>
public static class Curve {
    /// <summary>
    /// Clamps to the first Y below the first X and to the last Y past the last X; otherwise it uses
    /// the first segment whose right X is at or beyond x. Example: points (0,0,Interp 4) and
    /// (10,100) at x=5 give t=0.5 and 50; with Interp 6 the shape gives 0.25 and 25.
    /// </summary>
    public static float Eval(CurvePoint[] p, float x) {
        // An empty curve evaluates to 0 rather than throwing.
        if (p.Length == 0) return 0;
        if (x <= p[0].X) return p[0].Y;
        for (int i = 0; i + 1 < p.Length; i++) {
            if (x <= p[i + 1].X) {
                // Math.Max keeps the divisor positive so a zero-width segment cannot divide by
                // zero.
                float t = (x - p[i].X) / Math.Max(1e-9f, p[i + 1].X - p[i].X);
                // The segment's shape comes from its left point, and type 9 holds that point's Y
                // across the whole segment, including at x equal to the right X.
                if (p[i].Interp == 9u) return p[i].Y;              // step
                return p[i].Y + (p[i + 1].Y - p[i].Y) * Shape(p[i].Interp, t);
            }
        }
        return p[p.Length - 1].Y;
    }
    // Full 10-value AkCurveInterpolation
    static float Shape(uint type, float t) {
        switch (type) {
            case 0: return 1 - (1 - t) * (1 - t) * (1 - t);                     // Log3
            case 1: return (float)Math.Sin(t * Math.PI / 2);                    // Sine
            case 2: return 1 - (1 - t) * (1 - t);                               // Log1
            // Mirrors the S-curve around the diagonal as 2t minus the S-curve, clamped to 0..1; at
            // t=0.25 it gives 0.5 - 0.146, about 0.354.
            case 3: float s = (float)(1 - Math.Cos(t * Math.PI)) / 2; return Math.Max(0, Math.Min(1, 2 * t - s)); // InvSCurve
            case 5: return (float)(1 - Math.Cos(t * Math.PI)) / 2;              // SCurve
            case 6: return t * t;                                               // Exp1
            case 7: return (float)(1 - Math.Cos(t * Math.PI / 2));              // SineR
            case 8: return t * t * t;                                           // Exp3
            // Type 9 never reaches here because Eval returns early for it, so only type 4 and
            // unknown types take this linear path.
            default: return t;                                                   // 4=Linear 9=Constant(step)
        }
    }
}

/// <summary>HIRC 0x13 — CAkAttenuation.</summary>
public sealed class AttenuationObj {
    public uint Id;
    public bool Cone;                // bit0 of ConeAndCurvesEnabled
    public CurvePoint[][] Curves;
    /// <summary>
    /// CurveFor indexes this by slot; a slot outside 0..6 throws, while an unused slot (-1) or an
    /// index past Curves yields null.
    /// </summary>
    public sbyte[] Use = new sbyte[7];   // RTPCType → curve index, -1 = none
    public byte[] Scaling;
    public float MaxDistance;

    public CurvePoint[] CurveFor(int slot) {
        int i = Use[slot];
        return i >= 0 && i < Curves.Length ? Curves[i] : null;
    }
}

/// <summary>Node state-group prelude. After v145 references carry an inline sparse RTPC point-set per state (ParamID + float[n]);
/// up to v145 each state references a state object.</summary>
public sealed class StateGroupRef {
    public uint GroupId;
    public byte SyncType;
    public uint[] States;
    /// <summary>
    /// Allocated for every version but filled only up to v145, so later banks leave it all zeros.
    /// </summary>
    public uint[] StateObjs;                 // v145-: CAkState HIRC id keyed by States[]
    /// <summary>
    /// Stays null up to v145.
    /// </summary>
    public Dictionary<int, float>[] Inline;  // [state] = sparse points (v146+); only ids below 1000 are kept
}

/// <summary>Common HIRC node fields: state groups, RTPCs, base params.</summary>
public class Node {
    public HircType Type;
    public uint Id, ParentId, BusId;
    public Props Props;
    public List<StateGroupRef> States = new List<StateGroupRef>();
    public List<RtpcCurve> Rtpcs = new List<RtpcCurve>();
    public byte AdvBits, VirtualBehavior, BelowThreshold, AdvBits2;
    public ushort MaxInstances;
    public bool OverrideParentPositioning, Is3D;
    public uint AttenuationId;
    /// <summary>
    /// Starts empty so nodes that never call ReadChildren still expose a non-null array.
    /// </summary>
    public uint[] Children = new uint[0];

    /// <summary>
    /// The order of calls below is the wire order; changing it desynchronizes every later field.
    /// </summary>
    public void ReadBase(ref Reader r, uint v) {
        ReadEffects(ref r, v, true);                           // FxHeader: bIsOverrideParentEffects, u8 count, u8 bitsFXBypass
        if (v > 136) ReadEffects(ref r, v, false);            // second effect block: flag + its own count
        // Banks up to v145 carry one extra byte here, which is discarded.
        if (v <= 145) r.U8();
        BusId = r.U32();                                       // output bus
        ParentId = r.U32();
        r.U8();                                                // bOverrideParentMetering
        Props = Props.Read(ref r, v);
        // For pre-v150 3D nodes, ReadPositioning runs after this and overwrites AttenuationId with
        // its own value.
        if (Props.Has(PropId.AttenuationId)) AttenuationId = (uint)Props.I(PropId.AttenuationId, 0);
        ReadPositioning(ref r, v);
        ReadAux(ref r, v);
        AdvBits = r.U8(); VirtualBehavior = r.U8();
        MaxInstances = r.U16(); BelowThreshold = r.U8(); AdvBits2 = r.U8();
        ReadStates(ref r, States, v);
        // The RTPC count is a u16, unlike the variable-length counts in ReadStates.
        int nr = r.U16();
        for (int i = 0; i < nr; i++) Rtpcs.Add(RtpcCurve.Read(ref r, v));
    }
    /// <summary>
    /// Reads a flag byte and a u8 count and stops at zero; the fx block also has a bypass byte.
    /// Entries take 7 bytes up to v145 in the fx block and 6 otherwise, so two fx entries skip 14
    /// bytes at v140 and 12 at v150.
    /// </summary>
    public static void ReadEffects(ref Reader r, uint v, bool fx) { r.U8(); int n = r.U8(); if (n == 0) return; if (fx) r.U8(); r.Skip(n * (fx && v <= 145 ? 7 : 6)); }
    /// <summary>
    /// Bit 3 of the flag byte means 16 more bytes follow; after v135 a trailing u32 is always
    /// consumed.
    /// </summary>
    public static void ReadAux(ref Reader r, uint v) { if ((r.U8() & 8) != 0) r.Skip(16); if (v > 135) r.U32(); }

    /// <summary>State-group prelude. First loop is custom-state properties (count + {var, u8, u8}x), second is state groups.</summary>
    public static void ReadStates(ref Reader r, List<StateGroupRef> list, uint v) {
        {   // custom state property settings
            // Each custom-state entry is read as a variable-length value and two bytes, then
            // discarded.
            int n = (int)r.Var();
            for (int i = 0; i < n; i++) { r.Var(); r.U8(); r.U8(); }
        }
        // Group count, then per group a u32 id, a sync byte and a variable-length state count.
        int g = (int)r.Var();
        for (int i = 0; i < g; i++) {
            var s = new StateGroupRef { GroupId = r.U32(), SyncType = r.U8() };
            int st = (int)r.Var();
            s.States = new uint[st]; s.StateObjs = new uint[st];
            if (v > 145) s.Inline = new Dictionary<int, float>[st];
            for (int j = 0; j < st; j++) {
                s.States[j] = r.U32();
                if (v <= 145) s.StateObjs[j] = r.U32();
                else {   // v146+: u16 ParamID[n] + float[n]
                    // All u16 ParamIDs come first, then all floats, so ids must be buffered before
                    // the values can be matched to them.
                    int n = r.U16();
                    var ids = new int[n];
                    // ParamIDs here are u16 on the wire but go through the same remap as RTPC
                    // parameters.
                    for (int k = 0; k < n; k++) ids[k] = (int)PropId.ParamFromV150(r.U16());
                    var m = new Dictionary<int, float>();
                    // Values for sentinel ids are still read to keep the stream aligned, then
                    // dropped; a repeated id keeps its last value.
                    for (int k = 0; k < n; k++) { float y = r.F32(); if (ids[k] < 1000) m[ids[k]] = y; }
                    s.Inline[j] = m;
                }
            }
            list.Add(s);
        }
    }

    /// <summary>Positioning params: bit0 = override parent; the 3D flag is bits 0-1 from v150, bit 4 before. Bits 5-6 select automated 3D paths.</summary>
    public void ReadPositioning(ref Reader r, uint v) {
        // Only this byte is consumed when the node is not 3D.
        byte b = r.U8();
        OverrideParentPositioning = (b & 1) != 0;
        if (v >= 150) {
            // From v150 both bits 0 and 1 must be set for 3D: b=0x01 only sets the override flag,
            // while b=0x23 is 3D with paths.
            if ((b & 3) != 3) return;
            r.U8();                                        // bits2 → runtime only
            Is3D = true;
            if (((b >> 5) & 3) != 0) {                       // 3D mode: playlist aux + paths
                r.U8();                                    // bits2 → runtime only
                r.U32();                                    // playlist aux/attenuation id (ignored at runtime)
                // Path and step counts are u32; each step consumes 8 + 12 = 20 bytes in total.
                int nPaths = (int)r.U32(); r.Skip(nPaths * 16);      // AkPanningPath = 4 floats
                int nSteps = (int)r.U32(); r.Skip(nSteps * 8);       // AkRandomRange (Min,Max)[3]
                r.Skip(nSteps * 12);                       // step times + 2 flag bitmasks
            }
        } else {
            // Before v150 bit 4 alone selects 3D, and only then is an attenuation id present.
            if ((b & 0x10) == 0) return;
            r.U8();                                        // bits2 → runtime only
            Is3D = true;
            AttenuationId = r.U32();                        // only in 3D mode
            if (((b >> 5) & 3) != 0) {
                r.U8();                                    // bits2 → runtime only
                r.U32();                                    // playlist aux (ignored at runtime)
                r.U32();                                    // attenuation id, read again (ignored)
                int nPaths = (int)r.U32(); r.Skip(nPaths * 16);      // AkPanningPath = 4 floats
                int nSteps = (int)r.U32(); r.Skip(nSteps * 8);       // AkRandomRange (Min,Max)[3]
                r.Skip(nSteps * 12);                       // step times + 2 flag bitmasks
            }
        }
    }

    /// <summary>
    /// A u32 count followed by that many u32 ids; the array is replaced, not appended to.
    /// </summary>
    public void ReadChildren(ref Reader r) { int n = (int)r.U32(); Children = new uint[n]; for (int i = 0; i < n; i++) Children[i] = r.U32(); }
}

public sealed class SoundNode : Node {
    public uint PluginId;
    public byte StreamType;
    public uint SourceId, MediaSize;
    public byte SourceBits;
}

public sealed class RanSeqNode : Node {
    public ushort LoopCount, LoopModMin, LoopModMax, AvoidRepeat;
    public float TransitionTime, TransModMin, TransModMax;
    public byte TransitionMode, RandomMode, Mode, Bits;
    public uint[] PlayIds;
    public int[] Weights;
    /// <summary>
    /// Mode 1 means sequence; any other value is treated as random.
    /// </summary>
    public bool IsSequence => Mode == 1;
    /// <summary>
    /// Continuous when bit 3 is set, e.g. Bits=0x08 or 0x0C.
    /// </summary>
    public bool IsContinuous => (Bits & 8) != 0;
}

public sealed class SwitchNode : Node {
    public byte GroupType;
    public uint GroupId, DefaultSwitch;
    public byte ContinuousValidation;
    /// <summary>
    /// Maps a u32 key to an array of u32 ids.
    /// </summary>
    public Dictionary<uint, uint[]> Assign = new Dictionary<uint, uint[]>();
}

public sealed class LayerNode : Node {
    public byte ContinuousValidation;
    public List<Layer> Layers = new List<Layer>();

    public sealed class Layer {
        public uint Id, RtpcId;
        public byte RtpcType;
        public List<RtpcCurve> Rtpcs = new List<RtpcCurve>();
        public uint[] Assoc;
        public CurvePoint[][] AssocCurves;
    }
}

public sealed class Duck {
    public uint Bus;
    public float Volume;
    public int FadeOut, FadeIn;
    public byte Curve;        // AkCurveInterpolation
    public byte Prop;         // 0=Volume, 1=Lowpass
}

public sealed class BusNode : Node {
    public byte HdrBits;
    public float MaxDuck;
    public int Recovery;
    public List<Duck> Ducks = new List<Duck>();
}

public sealed class ActionObj {
    public uint Id;
    public ushort ActionType;     // high byte = category (Kind), low byte = scope (Scope)
    public uint Target;            // also SeekValue target
    public bool TargetIsBus;
    public Props Props;
    public uint BankId;
    public uint Group, Value;      // SetSwitch/SetState
    public float ValueBase, ValueMin, ValueMax;   // VolumeOffset (dB) or SeekValue
    public byte ValueMeasure;      // SeekValue only (ESlideMeasure)
    public List<uint> Except = new List<uint>();
    /// <summary>
    /// Example: ActionType 0x0403 gives Kind 4 and Scope 3.
    /// </summary>
    public int Kind => ActionType >> 8;
    public int Scope => ActionType & 0xFF;
    public byte FadeCurve;
    public byte SpecificBits;      // AkActionSpecificSettings byte
}

public sealed class EventObj {
    public uint Id;
    public uint[] Actions;
}

public sealed class StateObj {
    public uint Id;
    public Dictionary<int, float> Props = new Dictionary<int, float>();
}

public sealed class Stinger {
    public uint TriggerId, SegmentId, SyncPlayAt, CueFilter, LookAhead;
    public int DontRepeat;
}

/// <summary>Music node base — Node + children, grid period/offset, tempo, meter and stingers.</summary>
public class MusicNode : Node {
    public byte MusicFlags;
    public double GridPeriod, GridOffset;
    public float Tempo;
    public byte BeatsPerBar, BeatValue, MeterFlag;
    public List<Stinger> Stingers = new List<Stinger>();

    /// <summary>
    /// The music flags byte precedes the common base, then children, grid (two doubles), tempo,
    /// three meter bytes, and a u32 count of 24-byte stingers.
    /// </summary>
    public void ReadMusicBase(ref Reader r, uint v) { MusicFlags = r.U8(); ReadBase(ref r, v); ReadChildren(ref r); GridPeriod = r.F64(); GridOffset = r.F64(); Tempo = r.F32(); BeatsPerBar = r.U8(); BeatValue = r.U8(); MeterFlag = r.U8(); int ns = (int)r.U32(); for (int i = 0; i < ns; i++) Stingers.Add(new Stinger { TriggerId = r.U32(), SegmentId = r.U32(), SyncPlayAt = r.U32(), CueFilter = r.U32(), DontRepeat = r.S32(), LookAhead = r.U32() }); }
}

public sealed class TransRule {
    public int[] Src, Dst;
    public int SrcTime, SrcFadeOffset, DstTime, DstFadeOffset;
    public uint SrcCurve, DstCurve;
    public uint SyncType, SrcCue, DstCue, JumpToId;
    public ushort JumpType, EntryType;
    public byte PlayPostExit, PlayPreEntry, MatchCue;
    public uint TransSegment;                                   // 0 = none; CAkTransitionObject
    public int TOFadeInTime, TOFadeInOffset, TOFadeOutTime, TOFadeOutOffset;
    public byte TOPlayPreEntry, TOPlayPostExit;
    public bool HasTransObj;
}

/// <summary>Music switch and random/sequence containers: music node base, then CAkMusicTransNodeParams.</summary>
public class MusicTransNode : MusicNode {
    public List<TransRule> Rules = new List<TransRule>();

    public void ReadTransBase(ref Reader r, uint v) {
        ReadMusicBase(ref r, v);
        // Rule count is u32, and Src/Dst are read as signed 32-bit values.
        int rules = (int)r.U32();
        for (int i = 0; i < rules; i++) {
            var t = new TransRule();
            int nSrc = (int)r.U32(); t.Src = new int[nSrc]; for (int j = 0; j < nSrc; j++) t.Src[j] = r.S32();
            int nDst = (int)r.U32(); t.Dst = new int[nDst]; for (int j = 0; j < nDst; j++) t.Dst[j] = r.S32();
            t.SrcTime = r.S32(); t.SrcCurve = r.U32(); t.SrcFadeOffset = r.S32();
            t.SyncType = r.U32(); t.SrcCue = r.U32(); t.PlayPostExit = r.U8();
            t.DstTime = r.S32(); t.DstCurve = r.U32(); t.DstFadeOffset = r.S32();
            t.DstCue = r.U32(); t.JumpToId = r.U32();
            // JumpType exists only after v132, so older banks leave it 0.
            if (v > 132) t.JumpType = r.U16();
            t.EntryType = r.U16(); t.PlayPreEntry = r.U8(); t.MatchCue = r.U8();
            // The assignment stores the flag inside the condition; the transition-object block is
            // present only when the flag byte is nonzero.
            if ((t.HasTransObj = r.U8() != 0)) {
                t.TransSegment = r.U32();
                // A u32 sits between each time and its offset and is read but discarded.
                t.TOFadeInTime = r.S32(); r.U32(); t.TOFadeInOffset = r.S32();
                t.TOFadeOutTime = r.S32(); r.U32(); t.TOFadeOutOffset = r.S32();
                t.TOPlayPreEntry = r.U8(); t.TOPlayPostExit = r.U8();
            }
            Rules.Add(t);
        }
    }
}

public sealed class MusicSegmentNode : MusicNode {
    public double Duration;
    public uint[] MarkerIds;
    public double[] MarkerPos;

    // EntryCue — first marker, else segment start (0); ExitCue — last marker when there are at least two, else segment end.
    public double EntryCue => MarkerPos.Length > 0 ? MarkerPos[0] : 0;
    /// <summary>
    /// Markers at 0, 1.5 and 8 with Duration 10 give EntryCue 0 and ExitCue 8; a single marker at 2
    /// gives EntryCue 2 and ExitCue 10.
    /// </summary>
    public double ExitCue => MarkerPos.Length > 1 ? MarkerPos[MarkerPos.Length - 1] : Duration;
}

public sealed class TrackClip {
    public uint TrackId, SourceId, EventId;
    public double PlayAt, BeginTrim, EndTrim, SrcDuration;
}

public sealed class ClipAutomation {
    public uint ClipIndex, AutoType;
    public CurvePoint[] Points;
}

public sealed class MusicTrackNode : Node {
    public byte MusicFlags;
    public List<SoundNode> Sources = new List<SoundNode>();
    public uint NumSubTracks, SwGroupId, SwDefault, SwFadeOutCurve, SwFadeInCurve, SwSyncType, SwCue;
    public byte TrackType, SwGroupType;
    public int LookAhead, SwFadeOutTime, SwFadeInTime, SwFadeOutOffset, SwFadeInOffset;
    public List<TrackClip> Clips = new List<TrackClip>();
    public uint[] SwAssoc;
    public List<ClipAutomation> Automation = new List<ClipAutomation>();
}

public sealed class MusicSwitchNode : MusicTransNode {
    public byte ContinuePlayback, TreeMode;
    public byte[] GroupTypes;
    public uint[] GroupIds;
    /// <summary>One decision-tree node per 16-byte row: state key, child range, leaf→audio node, leaf weight/probability.</summary>
    public TreeNode[] Tree;
    /// <summary>
    /// Two u32 and four u16 fields total 16 bytes, matching one row.
    /// </summary>
    public struct TreeNode {
        public uint Key, AudioNode;
        public ushort ChildIndex, ChildCount, Weight, Probability;
    }
}

public sealed class PlaylistItem {
    public uint SegmentId, ItemId, RsType, Weight;
    public short Loop, LoopMin, LoopMax;
    public ushort AvoidRepeat;
    public byte UseWeight, Shuffle;
    /// <summary>
    /// Nested items form a tree whose top is MusicRanSeqNode.Root.
    /// </summary>
    public List<PlaylistItem> Children = new List<PlaylistItem>();
}

public sealed class MusicRanSeqNode : MusicTransNode {
    public PlaylistItem Root;
}
}
