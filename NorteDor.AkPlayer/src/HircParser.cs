/*
 * Turns one hierarchy object of a loaded bank into the class the engine plays from, reading the
 * bytes after its type, size and id for bank versions 134 to 150. Nodes get their Type and Id,
 * the other classes their Id; kinds the engine has no use for give null.
 */
#nullable disable
using System.Collections.Generic;

namespace NorteDor.AkPlayer
{
    /// <summary>
    /// Each builder reads through one Reader passed by ref, so every read advances a single shared
    /// position; the reads in each method must match the bytes field for field, because one missing
    /// or extra read shifts every field that follows.
    /// </summary>
    public static class HircParser
    {
        /// <summary>
        /// Types outside the switch return null at once. Only a result that is a Node gets Type and
        /// Id here; the State, Event, Action and Attenuation builders set Id themselves.
        /// </summary>
        public static object Parse(HircObject o)
        {
            var r = new Reader(o.Data, o.Offset);
            uint v = o.Version, id = o.Id;
            object p;
            switch (o.Type)
            {
                case HircType.State: p = State(ref r, id); break;
                // In a sound, the source fields come before the shared node base.
                case HircType.Sound: { var s = new SoundNode(); Source(ref r, s); s.ReadBase(ref r, v); p = s; break; }
                case HircType.Action: p = Action(ref r, v, id); break;
                // An event is a Var count followed by that many 32-bit action ids, kept in bank
                // order.
                case HircType.Event: p = new EventObj { Id = id, Actions = Ids(ref r, (int)r.Var()) }; break;
                case HircType.RanSeqCntr: p = RanSeq(ref r, v); break;
                case HircType.SwitchCntr: p = Switch(ref r, v); break;
                case HircType.ActorMixer: { var n = new Node(); n.ReadBase(ref r, v); n.ReadChildren(ref r); p = n; break; }
                case HircType.AudioBus:
                case HircType.AuxBus: p = Bus(ref r, v); break;
                case HircType.LayerCntr: p = Layer(ref r, v); break;
                case HircType.MusicSegment: p = Segment(ref r, v); break;
                case HircType.MusicTrack: p = Track(ref r, v); break;
                case HircType.MusicSwitch: p = MusicSwitch(ref r, v); break;
                // The 32-bit value is the playlist item count, but only the root item is read
                // here, and Item pulls in its descendants itself; a count of 0 leaves Root null.
                case HircType.MusicRanSeq: { var m = new MusicRanSeqNode(); m.ReadTransBase(ref r, v); if (r.U32() > 0) m.Root = Item(ref r); p = m; break; }
                case HircType.Attenuation: p = Attenuation(ref r, v, id); break;
                default: return null;
            }
            var node = p as Node;
            if (node != null) { node.Type = o.Type; node.Id = id; }
            return p;
        }

        /// <summary>
        /// The callers cast the count from an unsigned read, so a value above int.MaxValue becomes
        /// negative and the array allocation throws.
        /// </summary>
        static uint[] Ids(ref Reader r, int n)
        {
            var a = new uint[n];
            for (int i = 0; i < n; i++) a[i] = r.U32();
            return a;
        }

        /// <summary>
        /// Appends to the caller's list rather than replacing it; the 16-bit count caps one list at
        /// 65535 curves.
        /// </summary>
        static void Curves(ref Reader r, uint v, List<RtpcCurve> list)
        {
            int n = r.U16();
            for (int i = 0; i < n; i++) list.Add(RtpcCurve.Read(ref r, v));
        }

        /// <summary>
        /// All property ids come first, then all values, paired by position: n=2 with ids 0 and 3
        /// followed by 0.5 and -6 stores Props[0]=0.5 and Props[3]=-6, and a repeated id keeps the
        /// later value.
        /// </summary>
        static StateObj State(ref Reader r, uint id)
        {
            var s = new StateObj { Id = id };
            int n = r.U16();
            var ids = new int[n];
            for (int i = 0; i < n; i++) ids[i] = r.U16();
            for (int i = 0; i < n; i++) s.Props[ids[i]] = r.F32();
            return s;
        }

        // media source of a sound or a music track; plugin type 2 carries its parameter bytes
        static void Source(ref Reader r, SoundNode s)
        {
            s.PluginId = r.U32(); s.StreamType = r.U8(); s.SourceId = r.U32(); s.MediaSize = r.U32(); s.SourceBits = r.U8();
            // Only the low four bits are compared, so PluginId 0x12 also takes the skip; the byte
            // count to skip is the 32-bit value read just before those bytes.
            if ((s.PluginId & 0xF) == 2) r.Skip((int)r.U32());
        }

        static ActionObj Action(ref Reader r, uint v, uint id)
        {
            var a = new ActionObj { Id = id, ActionType = r.U16(), Target = r.U32(), TargetIsBus = r.U8() != 0 };
            a.Props = Props.Read(ref r, v);
            // Each case reads the tail its kind carries; a kind not listed reads nothing after
            // Props.
            switch (a.Kind)
            {
                case 4: case 5: a.FadeCurve = r.U8(); a.BankId = r.U32(); break;
                case 1: case 2: case 3: a.FadeCurve = r.U8(); a.SpecificBits = r.U8(); Except(ref r, a); break;
                case 8: case 9: case 10: case 11: case 12: case 13: case 14: case 15: a.FadeCurve = r.U8(); Value(ref r, a); break;
                // Kinds 19 and 20 have no fade curve byte before their value block, unlike 8 to
                // 15.
                case 19: case 20: a.SpecificBits = r.U8(); Value(ref r, a); break;
                case 18: case 25: a.Group = r.U32(); a.Value = r.U32(); break;
            }
            return a;
        }

        /// <summary>
        /// The value block ends with the same exception list that kinds 1 to 3 read.
        /// </summary>
        static void Value(ref Reader r, ActionObj a)
        {
            a.ValueMeasure = r.U8(); a.ValueBase = r.F32(); a.ValueMin = r.F32(); a.ValueMax = r.F32();
            Except(ref r, a);
        }

        static void Except(ref Reader r, ActionObj a)
        {
            // Only the ids are kept; the byte after each is read only to stay aligned.
            uint n = r.Var();
            for (uint i = 0; i < n; i++) { a.Except.Add(r.U32()); r.U8(); }   // id, is-bus
        }

        static RanSeqNode RanSeq(ref Reader r, uint v)
        {
            var n = new RanSeqNode();
            n.ReadBase(ref r, v);
            n.LoopCount = r.U16(); n.LoopModMin = r.U16(); n.LoopModMax = r.U16();
            n.TransitionTime = r.F32(); n.TransModMin = r.F32(); n.TransModMax = r.F32();
            n.AvoidRepeat = r.U16();
            n.TransitionMode = r.U8(); n.RandomMode = r.U8(); n.Mode = r.U8(); n.Bits = r.U8();
            n.ReadChildren(ref r);
            // PlayIds and Weights are parallel arrays sized by this 16-bit count, each entry an id
            // then a signed weight.
            int c = r.U16();
            n.PlayIds = new uint[c]; n.Weights = new int[c];
            for (int i = 0; i < c; i++) { n.PlayIds[i] = r.U32(); n.Weights[i] = r.S32(); }
            return n;
        }

        static SwitchNode Switch(ref Reader r, uint v)
        {
            var n = new SwitchNode();
            n.ReadBase(ref r, v);
            n.GroupType = r.U8(); n.GroupId = r.U32(); n.DefaultSwitch = r.U32(); n.ContinuousValidation = r.U8();
            n.ReadChildren(ref r);
            uint c = r.U32();
            // Each key maps to the child ids it selects; a key that appears twice keeps its later
            // list.
            for (uint i = 0; i < c; i++) { uint key = r.U32(); n.Assign[key] = Ids(ref r, (int)r.U32()); }
            // Settings run 14 bytes per child, so a count of 3 skips 42 bytes.
            r.Skip((int)r.U32() * 14);                                 // per-child settings
            return n;
        }

        static BusNode Bus(ref Reader r, uint v)
        {
            var b = new BusNode { ParentId = r.U32() };
            // The extra field is present only when the parent id is 0.
            if (b.ParentId == 0) r.U32();                              // device id
            b.Props = Props.Read(ref r, v, false);
            b.ReadPositioning(ref r, v);
            Node.ReadAux(ref r, v);
            r.U8(); b.MaxInstances = r.U16(); r.U32();                 // bits, max instances, channel configuration
            b.HdrBits = r.U8(); b.Recovery = r.S32(); b.MaxDuck = r.F32();
            uint n = r.U32();
            for (uint i = 0; i < n; i++)
                b.Ducks.Add(new Duck { Bus = r.U32(), Volume = r.F32(), FadeOut = r.S32(), FadeIn = r.S32(), Curve = r.U8(), Prop = r.U8() });
            Node.ReadEffects(ref r, v, true); r.U32(); r.U8();         // mixer id, shared
            // Banks of version 136 and below have no second effects list, and reading one there
            // would misalign every later field.
            if (v > 136) Node.ReadEffects(ref r, v, false);
            Curves(ref r, v, b.Rtpcs);
            Node.ReadStates(ref r, b.States, v);
            return b;
        }

        static LayerNode Layer(ref Reader r, uint v)
        {
            var n = new LayerNode();
            n.ReadBase(ref r, v);
            n.ReadChildren(ref r);
            uint c = r.U32();
            for (uint i = 0; i < c; i++)
            {
                var l = new LayerNode.Layer { Id = r.U32() };
                Curves(ref r, v, l.Rtpcs);
                l.RtpcId = r.U32(); l.RtpcType = r.U8();
                int a = (int)r.U32();
                l.Assoc = new uint[a]; l.AssocCurves = new CurvePoint[a][];
                // The point count is evaluated as the argument before ReadPoints consumes the
                // points, so Assoc[j] and AssocCurves[j] stay paired.
                for (int j = 0; j < a; j++) { l.Assoc[j] = r.U32(); l.AssocCurves[j] = RtpcCurve.ReadPoints(ref r, (int)r.U32()); }
                n.Layers.Add(l);
            }
            n.ContinuousValidation = r.U8();
            return n;
        }

        static MusicSegmentNode Segment(ref Reader r, uint v)
        {
            var s = new MusicSegmentNode();
            // A segment reads the music base first, then its duration and markers.
            s.ReadMusicBase(ref r, v);
            s.Duration = r.F64();
            int n = (int)r.U32();
            s.MarkerIds = new uint[n]; s.MarkerPos = new double[n];
            for (int i = 0; i < n; i++)
            {
                s.MarkerIds[i] = r.U32(); s.MarkerPos[i] = r.F64();
                // After version 136 the name is skipped with SkipStz; at 136 and below a 32-bit
                // length gives its size.
                if (v > 136) r.SkipStz(); else r.Skip((int)r.U32());   // marker name
            }
            return s;
        }

        static MusicTrackNode Track(ref Reader r, uint v)
        {
            var t = new MusicTrackNode { MusicFlags = r.U8() };
            uint n = r.U32();
            for (uint i = 0; i < n; i++) { var s = new SoundNode(); Source(ref r, s); t.Sources.Add(s); }
            n = r.U32();
            for (uint i = 0; i < n; i++)
                t.Clips.Add(new TrackClip { TrackId = r.U32(), SourceId = r.U32(), EventId = r.U32(),
                    PlayAt = r.F64(), BeginTrim = r.F64(), EndTrim = r.F64(), SrcDuration = r.F64() });
            // n still holds the clip count here; the subtrack count is stored only when there is
            // at least one clip.
            if (n > 0) t.NumSubTracks = r.U32();
            n = r.U32();
            for (uint i = 0; i < n; i++)
                t.Automation.Add(new ClipAutomation { ClipIndex = r.U32(), AutoType = r.U32(), Points = RtpcCurve.ReadPoints(ref r, (int)r.U32()) });
            // The node base comes after the sources, clips and automation.
            t.ReadBase(ref r, v);
            t.TrackType = r.U8();
            // Only track type 3 carries this switch block; the other types go straight to
            // LookAhead.
            if (t.TrackType == 3)
            {
                t.SwGroupType = r.U8(); t.SwGroupId = r.U32(); t.SwDefault = r.U32();
                t.SwAssoc = Ids(ref r, (int)r.U32());
                t.SwFadeOutTime = r.S32(); t.SwFadeOutCurve = r.U32(); t.SwFadeOutOffset = r.S32();
                t.SwSyncType = r.U32(); t.SwCue = r.U32();
                t.SwFadeInTime = r.S32(); t.SwFadeInCurve = r.U32(); t.SwFadeInOffset = r.S32();
            }
            t.LookAhead = r.S32();
            return t;
        }

        static MusicSwitchNode MusicSwitch(ref Reader r, uint v)
        {
            var m = new MusicSwitchNode();
            m.ReadTransBase(ref r, v);
            m.ContinuePlayback = r.U8();
            int d = (int)r.U32();
            // Group ids and their type bytes are stored as two runs of d entries each, read into
            // parallel arrays.
            m.GroupIds = Ids(ref r, d);
            m.GroupTypes = new byte[d];
            for (int i = 0; i < d; i++) m.GroupTypes[i] = r.U8();
            // The tree size is in bytes and each row is 16 (4+2+2+4+2+2), so 48 bytes give 3 rows;
            // the size comes before TreeMode, while the rows come after it.
            int rows = (int)r.U32() / 16;
            m.TreeMode = r.U8();
            m.Tree = new MusicSwitchNode.TreeNode[rows];
            for (int i = 0; i < rows; i++)
                m.Tree[i] = new MusicSwitchNode.TreeNode { Key = r.U32(), ChildIndex = r.U16(), ChildCount = r.U16(),
                    AudioNode = r.U32(), Weight = r.U16(), Probability = r.U16() };
            return m;
        }

        // playlist items come in pre-order, each followed by its children
        static PlaylistItem Item(ref Reader r)
        {
            // The child count is read before the item's own fields, but the children come after
            // them; a root with n=2 reads its fields and then two full subtrees, one after the
            // other.
            var it = new PlaylistItem { SegmentId = r.U32(), ItemId = r.U32() };
            int n = (int)r.U32();
            it.RsType = r.U32(); it.Loop = r.S16(); it.LoopMin = r.S16(); it.LoopMax = r.S16();
            it.Weight = r.U32(); it.AvoidRepeat = r.U16(); it.UseWeight = r.U8(); it.Shuffle = r.U8();
            for (int i = 0; i < n; i++) it.Children.Add(Item(ref r));
            return it;
        }

        static AttenuationObj Attenuation(ref Reader r, uint v, uint id)
        {
            // Bit 0 of the first byte turns on the cone, whose 20 bytes are skipped.
            var a = new AttenuationObj { Id = id, Cone = (r.U8() & 1) != 0 };
            if (a.Cone) r.Skip(20);                                    // 5 cone settings
            for (int i = 0; i < 7; i++) a.Use[i] = (sbyte)r.U8();
            int n = r.U8();
            a.Scaling = new byte[n]; a.Curves = new CurvePoint[n][];
            // Each curve has a scaling byte followed by a 16-bit point count and its points.
            for (int i = 0; i < n; i++) { a.Scaling[i] = r.U8(); a.Curves[i] = RtpcCurve.ReadPoints(ref r, r.U16()); }
            n = r.U16();
            // These curves are read only to move past them; none is kept.
            for (int i = 0; i < n; i++) RtpcCurve.Read(ref r, v);
            var vol = a.CurveFor(0);
            // MaxDistance is the X of the last point of the curve CurveFor(0) returns, so points
            // at X 0, 50 and 200 give 200; with no such curve it is 0.
            a.MaxDistance = vol != null ? vol[vol.Length - 1].X : 0;
            return a;
        }
    }
}
