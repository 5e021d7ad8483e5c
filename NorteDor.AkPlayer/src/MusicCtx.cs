/*
 * One playing music node: the node and instance it was started from, the switch choices and
 * playlist cursors that Resolve keeps, the current segment's timeline and voices, the follower
 * that MusicUpdate launches at the exit cue, and the flags that end it.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace NorteDor.AkPlayer
{
    public sealed class MusicCtx
    {
        public MusicNode Top;
        public Instance Inst;
        public Action Done;
        public readonly Dictionary<uint, uint> Choice = new Dictionary<uint, uint>();          // switch id -> chosen child
        public readonly Dictionary<uint, PlaylistCursor> Cursors = new Dictionary<uint, PlaylistCursor>();
        public bool SingleSegmentDone;
        public MusicSegmentNode Seg;
        /// <summary>
        /// Render frames: where the current segment's time 0 lies, and where its exit cue falls.
        /// </summary>
        public long SegStart, NextAt;
        public Instance SegInst;
        public readonly Dictionary<uint, int> SeqTrackPos = new Dictionary<uint, int>();
        public readonly List<Voice> Voices = new List<Voice>();
        public uint PendingSeg;
        public bool HavePending, Stopped, Ending, Ended;
    }
}
