/*
 * Runs a sound-bank playback engine that is driven from two sides: game-facing methods only
 * enqueue closures under a lock, and Render drains that queue and then advances time in 256-frame
 * sub-blocks. In each sub-block it fires scheduled actions, steps music contexts, updates HDR
 * levels and mixes voices into an interleaved stereo buffer, with a soft limiter at the end.
 * Posting an event creates a Playing record whose Active count is raised by every delayed action,
 * container, voice and music context and lowered as each finishes; EndCheck retires the record
 * once the count reaches zero. Play turns the object tree into voices, and voices call Params and
 * SpatialFor back to resolve volume, pitch, filters and pan.
 */
using System;
using System.Collections.Generic;

namespace NorteDor.AkPlayer {
    public sealed class Engine {
        /// <summary>
        /// Output sample rate; Ms, fade lengths and Now all convert milliseconds to frames through
        /// it.
        /// </summary>
        public readonly int Rate;
        public static Action<string> Logger;
        /// <summary>
        /// Bit flags tested against the flags given to PostEvent; a callback of a type is queued
        /// only when its bit was set.
        /// </summary>
        public const uint CbEndOfEvent = 1, CbMarker = 4, CbDuration = 8;
        public const uint CbMusicSyncBeat = 0x100, CbMusicSyncBar = 0x200,
            CbMusicSyncEntry = 0x400, CbMusicSyncExit = 0x800,
            CbMusicSyncGrid = 0x1000, CbMusicSyncUserCue = 0x2000, CbMusicSyncPoint = 0x4000;

        /// <summary>
        /// Filled at once in LoadBank on the caller's thread, unlike the object tables, which are
        /// filled inside Render.
        /// </summary>
        public readonly MediaLibrary Media = new MediaLibrary();
        /// <summary>
        /// Parsed hierarchy objects keyed by id; Get casts from here and returns null for a missing
        /// id or a wrong type.
        /// </summary>
        readonly Dictionary<uint, object> objs = new Dictionary<uint, object>();
        /// <summary>
        /// Current state per state group; a group never set reads as state 0.
        /// </summary>
        readonly Dictionary<uint, uint> states = new Dictionary<uint, uint>();
        readonly Dictionary<uint, float> globalRtpc = new Dictionary<uint, float>();
        readonly Dictionary<uint, float> paramDefaults = new Dictionary<uint, float>();
        readonly Dictionary<uint, StateGroupInfo> stateGroups = new Dictionary<uint, StateGroupInfo>();
        /// <summary>
        /// Running state crossfades per group; Dynamic reads them to blend the old and new state's
        /// properties and removes each one once its time is up.
        /// </summary>
        readonly Dictionary<uint, StateFade> stateFades = new Dictionary<uint, StateFade>();
        /// <summary>
        /// Game objects created on demand by Go.
        /// </summary>
        readonly Dictionary<ulong, GameObj> gos = new Dictionary<ulong, GameObj>();
        readonly List<Voice> voices = new List<Voice>();
        /// <summary>
        /// Unsorted list of (frame time, action) pairs; RunScheduled scans the whole list for the
        /// earliest due entry.
        /// </summary>
        readonly List<KeyValuePair<long, Action>> sched = new List<KeyValuePair<long, Action>>();
        /// <summary>
        /// Touched only under its own lock, which also guards nextPlayingId; this queue hands game
        /// calls over to the thread that calls Render.
        /// </summary>
        readonly Queue<Action> commands = new Queue<Action>();
        readonly Queue<Callback> callbacks = new Queue<Callback>();
        /// <summary>
        /// Playing records keyed by playing id, removed in EndCheck.
        /// </summary>
        readonly Dictionary<uint, Playing> playing = new Dictionary<uint, Playing>();
        readonly Random rnd = new Random();
        /// <summary>
        /// Continuous random/sequence containers that are still stepping, so StopMatching can mark
        /// them Stopped and they end at their next step.
        /// </summary>
        readonly List<Instance> liveInstances = new List<Instance>();
        /// <summary>
        /// Action overrides keyed by action kind, then target node id, then game object id, where
        /// ulong.MaxValue holds the entry that applies to all objects.
        /// </summary>
        readonly Dictionary<int, Dictionary<uint, Dictionary<ulong, Override>>> overrides = new Dictionary<int, Dictionary<uint, Dictionary<ulong, Override>>>();
        readonly List<MusicCtx> music = new List<MusicCtx>();
        float[] mixTmp = new float[0];
        uint nextPlayingId = 1;
        /// <summary>
        /// Frame clock advanced by each sub-block in Render; scheduled times, voice start times and
        /// fades are all measured against it.
        /// </summary>
        public long Now;
        /// <summary>
        /// Applied to every output sample just before the soft limiter.
        /// </summary>
        public float MasterGain = 1f;

        public Engine(int rate) { Rate = rate; }

        /// <summary>
        /// Parses every object on the calling thread and drops any whose parse throws or returns
        /// null. Installing the objects, the parameter defaults and the state-group info is
        /// deferred to the next Render, so these tables change between blocks. An id that is
        /// already loaded is overwritten by the later bank.
        /// </summary>
        public void LoadBank(Bank b) {
            Media.AddBank(b);
            var parsed = new List<KeyValuePair<uint, object>>();
            foreach (var o in b.Objects.Values) {
                object p;
                try { p = HircParser.Parse(o); } catch { continue; }
                if (p != null) parsed.Add(new KeyValuePair<uint, object>(o.Id, p));
            }
            Enqueue(() => {
                foreach (var e in parsed) objs[e.Key] = e.Value;
                foreach (var kv in b.ParamDefaults) paramDefaults[kv.Key] = kv.Value;
                foreach (var kv in b.StateGroups) stateGroups[kv.Key] = kv.Value;
            });
        }

        /// <summary>
        /// 32-bit FNV-1 hash (multiply by the prime, then xor) over the lowercased name, using only
        /// the low byte of each character, so names that differ only in case give the same id.
        /// </summary>
        public static uint Hash(string name) {
            uint h = 2166136261;
            foreach (char c in name.ToLowerInvariant()) { h = h * 16777619u ^ (byte)c; }
            return h;
        }

        /// <summary>
        /// The id is taken under the commands lock, so concurrent callers get distinct ids, and it
        /// is returned at once. The event itself starts at the next Render; because the queue is
        /// FIFO, a StopPlayingId for this id issued afterwards still runs after it.
        /// </summary>
        public uint PostEvent(uint eventId, ulong go, uint flags, int cookie) {
            uint pid;
            lock (commands) pid = nextPlayingId++;
            Enqueue(() => DoPostEvent(eventId, go, flags, cookie, pid));
            return pid;
        }

        public void SetState(uint group, uint state) {
            Enqueue(() => DoSetState(group, state));
        }

        public void SetSwitch(uint group, uint value, ulong go) {
            Enqueue(() => Go(go).Switches[group] = value);
        }

        /// <summary>
        /// Game object 0 and ulong.MaxValue both address the global value; any other id stores the
        /// value on that object, and Dynamic prefers the object's value over the global one.
        /// </summary>
        public void SetRtpc(uint id, float value, ulong go) {
            Enqueue(() => {
                if (go == 0 || go == ulong.MaxValue) globalRtpc[id] = value;
                else Go(go).Rtpcs[id] = value;
            });
        }

        public void ResetRtpc(uint id, ulong go) {
            Enqueue(() => {
                if (go == 0 || go == ulong.MaxValue) globalRtpc.Remove(id);
                else Go(go).Rtpcs.Remove(id);
            });
        }

        public void SetPosition(ulong go, float x, float y, float z) {
            Enqueue(() => { var o = Go(go); o.X = x; o.Y = y; o.Z = z; });
        }

        /// <summary>
        /// Discards the object's position, switches, RTPCs and random history; a later call that
        /// names the id creates a fresh object.
        /// </summary>
        public void UnregisterGameObj(ulong go) {
            Enqueue(() => gos.Remove(go));
        }

        /// <summary>
        /// ulong.MaxValue stops on every game object; any other id limits the stop to that object's
        /// voices, live containers and music. No fade is applied.
        /// </summary>
        public void StopAll(ulong go) {
            Enqueue(() => StopMatching(null, go, go != ulong.MaxValue, 0));
        }

        /// <summary>
        /// Fades this id's voices over fadeMs converted to frames and marks its running continuous
        /// containers and music contexts stopped; the Playing record then ends through its Active
        /// count as those voices finish.
        /// </summary>
        public void StopPlayingId(uint pid, int fadeMs) {
            Enqueue(() => {
                foreach (var v in voices) if (v.Inst.Owner.Id == pid) v.Stop(fadeMs * Rate / 1000);
                foreach (var li in liveInstances) if (li.Owner.Id == pid) li.Stopped = true;
                MusicStopPlaying(pid, fadeMs);
            });
        }

        /// <summary>
        /// Acts only on the targets of the event's play actions (kind 4): 0 stops them with the
        /// fade, 1 pauses and 2 resumes. ulong.MaxValue means every game object.
        /// </summary>
        public void ExecuteActionOnEvent(uint eventId, int action, ulong go, int fadeMs) {
            Enqueue(() => {
                object o;
                if (!objs.TryGetValue(eventId, out o) || !(o is EventObj)) return;
                foreach (var aid in ((EventObj)o).Actions) {
                    var a = Get<ActionObj>(aid);
                    if (a == null || a.Kind != 4) continue;
                    if (action == 0) StopMatching(a.Target, go, go != ulong.MaxValue, fadeMs);
                    else if (action == 1 || action == 2)
                        PauseMatching(a.Target, go == ulong.MaxValue ? (ulong?)null : go, action == 1);
                }
            });
        }

        /// <summary>
        /// Non-blocking poll for the game side; returns false and a default Callback when the queue
        /// is empty.
        /// </summary>
        public bool TryGetCallback(out Callback cb) {
            lock (callbacks) {
                if (callbacks.Count > 0) { cb = callbacks.Dequeue(); return true; }
            }
            cb = default(Callback);
            return false;
        }
        public void QueueCallback(Callback cb) { lock (callbacks) callbacks.Enqueue(cb); }

        void Enqueue(Action a) { lock (commands) commands.Enqueue(a); }

        /// <summary>
        /// Commands run first, in the order they were enqueued, so a state, RTPC or event posted
        /// before this call affects the whole block. A command that throws is logged and skipped.
        /// </summary>
        public void Render(float[] outBuf, int frames) {
            Action cmd;
            for (;;) {
                lock (commands) {
                    if (commands.Count == 0) break;
                    cmd = commands.Dequeue();
                }
                try { cmd(); } catch (Exception e) { Log("command failed: " + e); }
            }
            // The buffer is interleaved stereo, so frames*2 samples are cleared here and limited
            // at the end.
            Array.Clear(outBuf, 0, frames * 2);
            // Scheduled actions, music sync and HDR levels are updated once per sub-block. For
            // example, frames = 600 gives sub-blocks of 256, 256 and 88.
            const int SubBlock = 256;
            int done = 0;
            while (done < frames) {
                int n = Math.Min(SubBlock, frames - done);
                // Runs every action due before the end of this sub-block, including actions those
                // actions schedule, before the sub-block is mixed.
                RunScheduled(Now + n);
                MusicUpdate();
                UpdateHdr(n);
                for (int i = 0; i < voices.Count; i++) {
                    var v = voices[i];
                    // A voice that throws is logged and marked finished, so it is removed below
                    // instead of failing again on every block.
                    try { v.Mix(this, outBuf, done, n); }
                    catch (Exception e) { Log("voice failed: " + e.Message); v.Finished = true; }
                }
                // Removal walks backwards so RemoveAt does not skip the next voice; VoiceEnded
                // runs after the removal.
                for (int i = voices.Count - 1; i >= 0; i--) {
                    if (voices[i].Finished) {
                        var v = voices[i];
                        voices.RemoveAt(i);
                        VoiceEnded(v);
                    }
                }
                Now += n; done += n;
            }
            // soft limit
            for (int i = 0; i < frames * 2; i++) {
                float x = outBuf[i] * MasterGain, a = Math.Abs(x);
                if (a > 0.85f) {
                    // Above 0.85 the excess o is squeezed by o/(o+0.15), so the output approaches
                    // 1.0 but never reaches it. An input of 1.0 gives o = 0.15 and an output of
                    // 0.925; an input of 2.0 gives about 0.983. The sign is restored afterwards.
                    float o = a - 0.85f, lim = 0.85f + 0.15f * o / (o + 0.15f);
                    x = x < 0f ? -lim : lim;
                }
                outBuf[i] = x;
            }
        }

        /// <summary>
        /// For each HDR bus: the held peak level, which decays over time, and the loudest voice
        /// level in the current sub-block.
        /// </summary>
        readonly Dictionary<uint, float> hdrTop = new Dictionary<uint, float>();
        readonly Dictionary<uint, float> hdrLoudest = new Dictionary<uint, float>();

        /// <summary>
        /// The loudest audible voice raises a bus's peak at once. Otherwise the peak decays
        /// exponentially toward the current level with the bus's release time (property 29, in
        /// seconds, at least 0.01), but never below the threshold (property 27) minus one. With a
        /// 0.5 s release, a 256-frame sub-block at 48000 Hz gives decay = exp(-256/48000/0.5) ≈
        /// 0.989.
        /// </summary>
        void UpdateHdr(int frames) {
            hdrLoudest.Clear();
            for (int i = 0; i < voices.Count; i++) {
                var v = voices[i];
                // Unstarted, paused and finished voices don't count, so a delayed voice does not
                // duck its bus ahead of time.
                if (v.HdrBus == 0 || v.Finished || v.Paused || v.StartAt > Now) continue;
                float cur;
                if (!hdrLoudest.TryGetValue(v.HdrBus, out cur) || v.HdrLevel > cur) hdrLoudest[v.HdrBus] = v.HdrLevel;
            }
            // A bus seen for the first time starts at -200, so its first level is taken directly.
            foreach (var kv in hdrLoudest) if (!hdrTop.ContainsKey(kv.Key)) hdrTop[kv.Key] = -200f;
            foreach (var id in new List<uint>(hdrTop.Keys)) {
                var b = Get<BusNode>(id);
                if (b == null) continue;
                float lvl, top = hdrTop[id];
                // A bus with no audible voice in this sub-block gets -200, so its peak releases
                // down to the floor.
                if (!hdrLoudest.TryGetValue(id, out lvl)) lvl = -200f;
                if (lvl >= top) top = lvl;
                else {
                    float release = Math.Max(0.01f, b.Props.F(PropId.HdrRelease, 0.5f));
                    float decay = (float)Math.Exp(-frames / (double)Rate / release);
                    float floor = b.Props.F(PropId.HdrThreshold, 0f) - 1f;
                    top = Math.Max(lvl, Math.Max(floor, lvl + (top - lvl) * decay));
                }
                hdrTop[id] = top;
            }
        }

        // attenuation owed by voices under this HDR bus (0 when nothing exceeds the threshold)
        public float HdrGain(uint bus) {
            // Returns the amount above the threshold times (1 - 1/ratio), negated. With threshold
            // 0, ratio 16 and a peak of 6, the result is -6 × 15/16 = -5.625. The ratio is clamped
            // to at least 1, and at 1 nothing is removed.
            float top;
            if (bus == 0 || !hdrTop.TryGetValue(bus, out top)) return 0f;
            var b = Get<BusNode>(bus);
            if (b == null) return 0f;
            float th = b.Props.F(PropId.HdrThreshold, 0f), ratio = Math.Max(1f, b.Props.F(PropId.HdrRatio, 16f));
            return top <= th ? 0f : -(top - th) * (1f - 1f / ratio);
        }

        /// <summary>
        /// Repeatedly takes the earliest action due before until. Among equal times the action
        /// added first wins, because the scan compares strictly and RemoveAt keeps the order. The
        /// guard caps each call at 1000 actions; anything left stays in sched for the next call.
        /// </summary>
        void RunScheduled(long until) {
            for (int guard = 0; guard < 1000; guard++) {
                int next = -1;
                for (int i = 0; i < sched.Count; i++) {
                    if (sched[i].Key >= until) continue;
                    if (next < 0 || sched[i].Key < sched[next].Key) next = i;
                }
                if (next < 0) return;
                var a = sched[next].Value;
                sched.RemoveAt(next);
                try { a(); } catch (Exception e) { Log("scheduled failed: " + e); }
            }
        }

        /// <summary>
        /// time is in render frames, on the same clock as Now.
        /// </summary>
        public void At(long time, Action a) { sched.Add(new KeyValuePair<long, Action>(time, a)); }
        /// <summary>
        /// Converts milliseconds to frames, truncating: Ms(10) at 48000 Hz is 480.
        /// </summary>
        public long Ms(double ms) { return (long)(ms * Rate / 1000.0); }

        public static void Log(string s) { var l = Logger; if (l != null) l(s); }

        public GameObj Go(ulong id) {
            GameObj o;
            if (!gos.TryGetValue(id, out o)) { o = new GameObj { Id = id }; gos[id] = o; }
            return o;
        }

        public string DebugVoices() {
            var sb = new System.Text.StringBuilder();
            foreach (var v in voices) sb.Append(v.Describe(this)).Append("; ");
            return voices.Count + " voices: " + sb;
        }

        public T Get<T>(uint id) where T : class {
            object o;
            if (!objs.TryGetValue(id, out o)) return null;
            return o as T;
        }

        /// <summary>
        /// The Playing record is registered before any action runs, so stops and EndCheck can find
        /// it. An unknown event ends at once and still queues its end callback if one was
        /// requested.
        /// </summary>
        void DoPostEvent(uint eventId, ulong go, uint flags, int cookie, uint pid) {
            var ev = Get<EventObj>(eventId);
            var p = new Playing { Id = pid, EventId = eventId, Go = go, Flags = flags, Cookie = cookie };
            playing[pid] = p;
            if (ev == null) { Log("unknown event " + eventId); EndCheck(p); return; }
            foreach (var aid in ev.Actions) {
                var a = Get<ActionObj>(aid);
                if (a == null) continue;
                // The base delay comes from property 15 in milliseconds, plus a random amount
                // inside its range when one exists. A base of 100 with a range of 0..50 at 48000
                // Hz gives 4800 to 7200 frames.
                long d = Ms(a.Props.I(PropId.Delay, 0));
                float lo, hi;
                if (a.Props.Range(PropId.Delay, out lo, out hi)) d += Ms(lo + rnd.NextDouble() * (hi - lo));
                if (d <= 0) { RunAction(a, p); continue; }
                // Each delayed action holds the record open through Active until it has run. The
                // final EndCheck ends the record at once if nothing was delayed or started.
                p.Active++;
                At(Now + d, delegate { p.Active--; RunAction(a, p); EndCheck(p); });
            }
            EndCheck(p);
        }

        void RunAction(ActionObj a, Playing p) {
            // The fade comes from property 16 in ms; scope bit 0 limits the action to the posting
            // game object.
            int fade = a.Props.I(PropId.TransitionTime, 0);
            bool objScope = (a.Scope & 1) != 0;
            switch (a.Kind) {
            case 4: case 5: { // play
                float pct = a.Props.F(PropId.Probability, 100f);
                // A probability below 100 skips the play with a chance of (100 - pct)%; with pct
                // 30 the sound plays only when the roll lands under 30.
                if (pct < 100f && rnd.NextDouble() * 100.0 >= pct) return;
                // The root instance has NodeId 0 and no parent; it carries the owner and the game
                // object down the tree.
                Play(a.Target, new Instance { NodeId = 0, Owner = p, Go = Go(p.Go) }, null, Now, fade);
                break;
            }
            // Scope 4 and above stops everything in the chosen scope except what lies under the
            // Except nodes; lower scopes stop only what lies under the target.
            case 1: // stop
                if (a.Scope >= 4) StopMatching(null, p.Go, objScope, fade, a.Except);
                else StopMatching(a.Target, p.Go, objScope, fade);
                break;
            case 2: // pause
            case 3: // resume
                if (a.Scope >= 4) PauseMatching(null, objScope ? (ulong?)p.Go : null, a.Kind == 2);
                else PauseMatching(a.Target, objScope ? (ulong?)p.Go : null, a.Kind == 2);
                break;
            // Goes through the same path as SetState, so state fades and music transitions follow.
            case 18: DoSetState(a.Group, a.Value); break;
            case 25: Go(p.Go).Switches[a.Group] = a.Value; break;
            case 19:
                // Kind 19 sets an RTPC to ValueBase and kind 20 removes it, either on the posting
                // object or globally, depending on the scope bit.
                if (objScope) Go(p.Go).Rtpcs[a.Target] = a.ValueBase;
                else globalRtpc[a.Target] = a.ValueBase;
                break;
            case 20:
                if (objScope) Go(p.Go).Rtpcs.Remove(a.Target);
                else globalRtpc.Remove(a.Target);
                break;
            case 8:
            case 10:
            case 12:
            case 14: {
                float v = a.ValueBase;
                // A random amount in [ValueMin, ValueMax] is added when that range is not empty.
                // ValueMeasure 2 makes the result an offset on the current override; otherwise it
                // replaces it.
                if (a.ValueMax > a.ValueMin) v += a.ValueMin + (float)rnd.NextDouble() * (a.ValueMax - a.ValueMin);
                SetOverride(a.Kind, a.Target, objScope ? p.Go : ulong.MaxValue, v, a.ValueMeasure == 2, fade);
                break;
            }
            case 9:
            case 11:
            case 13:
            case 15: // reset the matching override
                // Each reset kind is one above its set kind, so kind - 1 addresses the same
                // override, which then fades back to 0.
                SetOverride(a.Kind - 1, a.Target, objScope ? p.Go : ulong.MaxValue, 0f, false, fade);
                break;
            default: break;
            }
        }

        /// <summary>
        /// Setting the current state again does nothing, so no fade starts and music is not
        /// re-evaluated. The crossfade length is the group's transition time from prev to the new
        /// state, converted from ms to frames. A time of zero clears any running fade, so the new
        /// state applies fully at once.
        /// </summary>
        void DoSetState(uint group, uint state) {
            uint prev;
            states.TryGetValue(group, out prev);
            if (prev == state) return;
            states[group] = state;
            StateGroupInfo info;
            uint t = stateGroups.TryGetValue(group, out info) ? info.TimeMs(prev, state) : 0;
            if (t > 0) stateFades[group] = new StateFade { From = prev, Start = Now, Len = (long)t * Rate / 1000 };
            else stateFades.Remove(group);
            // Runs after states is updated, so ChooseSwitchChild sees the new value.
            MusicOnGroupChanged(group);
        }

        public uint StateOf(uint group) { uint s; return states.TryGetValue(group, out s) ? s : 0; }

        /// <summary>
        /// Covers voices, running continuous containers and music contexts. objScope limits the
        /// stop to one game object, and target limits it to the subtree under that node; voices
        /// under any Except node are spared. Containers are not faded but marked Stopped, so they
        /// finish instead of starting their next child.
        /// </summary>
        void StopMatching(uint? target, ulong go, bool objScope, int fadeMs, List<uint> except = null) {
            int fade = fadeMs * Rate / 1000;
            foreach (var v in voices) {
                if (objScope && v.Inst.Go.Id != go) continue;
                if (target != null && !v.Inst.Under(target.Value)) continue;
                if (except != null && except.Exists(x => v.Inst.Under(x))) continue;
                v.Stop(fade);
            }
            foreach (var li in liveInstances) {
                if (objScope && li.Go.Id != go) continue;
                if (target != null && !li.Under(target.Value)) continue;
                li.Stopped = true;
            }
            MusicStop(target, objScope ? go : (ulong?)null, fadeMs);
        }

        /// <summary>
        /// Affects voices only; a null go means all game objects, and a null target means every
        /// voice.
        /// </summary>
        void PauseMatching(uint? target, ulong? go, bool pause) {
            foreach (var v in voices) {
                if (go != null && v.Inst.Go.Id != go.Value) continue;
                if (target != null && !v.Inst.Under(target.Value)) continue;
                v.Paused = pause;
            }
        }

        /// <summary>
        /// Ended makes this run once: the record is removed and the end-of-event callback is queued
        /// only when no delayed action, voice, container or music context still holds it.
        /// </summary>
        void EndCheck(Playing p) {
            if (p.Ended || p.Active > 0) return;
            p.Ended = true;
            playing.Remove(p.Id);
            if ((p.Flags & CbEndOfEvent) != 0)
                QueueCallback(new Callback { Type = CbEndOfEvent, PlayingId = p.Id, EventId = p.EventId, Go = p.Go, Cookie = p.Cookie });
        }

        /// <summary>
        /// Balances the Active++ from StartSound or StartSegment. OnDone is cleared before it is
        /// invoked, so it cannot run twice, and it runs before EndCheck, so anything it starts is
        /// counted before the event can end.
        /// </summary>
        void VoiceEnded(Voice v) {
            var p = v.Inst.Owner;
            p.Active--;
            var d = v.OnDone;
            v.OnDone = null;
            if (d != null) d();
            EndCheck(p);
        }

        // onDone runs exactly once, after this node and every child stopped
        public void Play(uint id, Instance parent, Action onDone, long at, int fadeInMs) {
            object o;
            objs.TryGetValue(id, out o);
            var inst = new Instance { NodeId = id, Parent = parent, Owner = parent.Owner, Go = parent.Go };
            var done = onDone ?? delegate { };
            // A stopped parent, such as a continuous container hit by a stop, starts nothing and
            // reports done at once.
            if (parent.Stopped) { done(); return; }

            var sound = o as SoundNode;
            if (sound != null) { StartSound(sound, inst, done, at, fadeInMs); return; }

            var ranSeq = o as RanSeqNode;
            if (ranSeq != null) { PlayRanSeq(ranSeq, inst, done, at, fadeInMs); return; }

            var sw = o as SwitchNode;
            if (sw != null) {
                // GroupType 1 reads a global state; any other value reads the game object's
                // switch, falling back to the node's default. If neither the value nor the default
                // has children, the node completes at once.
                uint swv = sw.GroupType == 1 ? StateOf(sw.GroupId) : SwitchOf(inst.Go, sw.GroupId, sw.DefaultSwitch);
                uint[] kids;
                if (!sw.Assign.TryGetValue(swv, out kids) && !sw.Assign.TryGetValue(sw.DefaultSwitch, out kids)) { done(); return; }
                PlayAll(kids, inst, done, at, fadeInMs);
                return;
            }

            var ly = o as LayerNode;
            if (ly != null) {
                PlayAll(ly.Children, inst, done, at, fadeInMs);
                return;
            }

            var msn = o as MusicNode;
            if (msn != null) {
                MusicPlay(msn, inst, done, at, fadeInMs);
                return;
            }

            // Missing or unhandled ids complete immediately, so the caller's counters still
            // balance.
            done();
        }

        public uint SwitchOf(GameObj go, uint group, uint def) {
            uint v;
            return go.Switches.TryGetValue(group, out v) ? v : def;
        }

        /// <summary>
        /// Fans out to every child with a shared counter. Active holds the event open until the
        /// last child reports, then done fires once; with three children, done runs on the third
        /// callback.
        /// </summary>
        void PlayAll(uint[] ids, Instance inst, Action done, long at, int fadeInMs) {
            if (ids.Length == 0) { done(); return; }
            int left = ids.Length;
            inst.Owner.Active++;
            Action one = () => { if (--left == 0) { inst.Owner.Active--; done(); EndCheck(inst.Owner); } };
            foreach (uint cid in ids) Play(cid, inst, one, at, fadeInMs);
        }

        /// <summary>
        /// Makes a weighted pick, with each weight counted as at least 1, among the children not in
        /// the per-object recent list. Normally that list keeps the last AvoidRepeat picks, capped
        /// at count - 1 so one candidate always remains; with 4 children and AvoidRepeat 2, the two
        /// previous picks are excluded. RandomMode 1 keeps every pick until all children have
        /// played, then clears the list, giving a shuffle without repeats.
        /// </summary>
        int PickRandom(RanSeqNode n, GameObj go) {
            int count = n.PlayIds.Length;
            List<int> recent;
            if (!go.Recent.TryGetValue(n.Id, out recent)) { recent = new List<int>(); go.Recent[n.Id] = recent; }
            int avoid = Math.Min(n.AvoidRepeat, count - 1);
            if (n.RandomMode == 1 && recent.Count >= count) recent.Clear();
            double total = 0;
            for (int i = 0; i < count; i++) if (!recent.Contains(i)) total += Math.Max(1, n.Weights[i]);
            double pick = rnd.NextDouble() * total;
            int chosen = 0;
            for (int i = 0; i < count; i++) {
                if (recent.Contains(i)) continue;
                // If rounding leaves pick above zero, the last eligible index stays chosen.
                pick -= Math.Max(1, n.Weights[i]); chosen = i;
                if (pick <= 0) break;
            }
            recent.Add(chosen);
            int keep = n.RandomMode == 1 ? count : avoid;
            while (recent.Count > keep) recent.RemoveAt(0);
            return chosen;
        }

        /// <summary>
        /// The sequence position is stored per game object and node and wraps to 0 after the last
        /// child.
        /// </summary>
        int PickNext(RanSeqNode n, GameObj go) {
            if (!n.IsSequence) return PickRandom(n, go);
            int pos; go.SeqPos.TryGetValue(n.Id, out pos);
            if (pos >= n.PlayIds.Length) pos = 0;
            go.SeqPos[n.Id] = pos + 1;
            return pos;
        }

        void PlayRanSeq(RanSeqNode n, Instance inst, Action done, long at, int fadeInMs) {
            if (n.PlayIds.Length == 0) { done(); return; }
            // Non-continuous mode plays one child per trigger and passes done straight through.
            if (!n.IsContinuous) { Play(n.PlayIds[PickNext(n, inst.Go)], inst, done, at, fadeInMs); return; }
            liveInstances.Add(inst);
            inst.Owner.Active++;
            // LoopCount 2 with 3 children plays 0, 1, 2, 0, 1, 2 and then finishes; -1 never
            // reaches the finish test.
            int loopsLeft = n.LoopCount != 0 ? n.LoopCount : -1; // 0 = infinite
            int index = 0;
            // A continuous sequence is driven by index, not by SeqPos; the stored position is
            // reset to 0 here.
            if (n.IsSequence) inst.Go.SeqPos[n.Id] = 0;
            // Undoes the liveInstances entry and the Active hold taken above, then reports done.
            Action finish = () => {
                liveInstances.Remove(inst);
                inst.Owner.Active--;
                done();
                EndCheck(inst.Owner);
            };
            Action next = null;
            next = () => {
                // A stop sets Stopped, so the container ends at its next step instead of playing
                // on.
                if (inst.Stopped) { finish(); return; }
                if (index >= n.PlayIds.Length) {
                    if (loopsLeft > 0 && --loopsLeft == 0) { finish(); return; }
                    index = 0;
                }
                int pick = n.IsSequence ? index : PickRandom(n, inst.Go);
                index++;
                // TransitionMode 2 waits TransitionTime ms after a child ends. Mode 4 starts the
                // next child TransitionTime after the previous one started, at least 10 ms later,
                // without waiting for it to end. Other modes chain immediately.
                long gap = n.TransitionMode == 2 || n.TransitionMode == 4 ? Ms(n.TransitionTime) : 0;
                if (n.TransitionMode == 4) { // overlap: start the next one and advance on its own delay
                    Play(n.PlayIds[pick], inst, null, Now, 0);
                    At(Now + Math.Max(gap, Ms(10)), next);
                } else
                    Play(n.PlayIds[pick], inst, () => { if (gap > 0) At(Now + gap, next); else next(); }, Now, 0);
            };
            // Only the first step honours at; later children start at the Now of the step that
            // launches them.
            if (at > Now) At(at, next);
            else next();
        }

        void StartSound(SoundNode s, Instance inst, Action done, long at, int fadeInMs) {
            var src = Media.Open(s.SourceId);
            if (src == null) { Log("no media " + s.SourceId + " for sound " + s.Id); done(); return; }
            float delay = 0;
            // Delay property 59 is summed up the parent chain (at most 32 levels) and scaled by
            // Rate, so it is in seconds: 0.25 on the sound plus 0.5 on its parent at 48000 Hz
            // delays the voice by 36000 frames.
            for (uint cur = s.Id, depth = 0; cur != 0 && depth < 32; depth++) {
                var node = Get<Node>(cur);
                if (node == null) break;
                delay += node.Props.F(PropId.InitialDelay, 0f);
                cur = node.ParentId;
            }
            var v = new Voice(src, s, inst, this) { OnDone = done, StartAt = at + (long)(delay * Rate) };
            // Loop property 58: when absent the sound plays once, 0 loops forever (LoopsLeft -1),
            // and n gives n - 1 repeats after the first play.
            int loop = s.Props.Has(PropId.Loop) ? s.Props.I(PropId.Loop, 1) : 1;
            v.LoopsLeft = loop == 0 ? -1 : loop - 1;
            v.RandomizeFrom(this, rnd);
            if (fadeInMs > 0) v.FadeIn(fadeInMs * Rate / 1000);
            // Released by VoiceEnded when the voice is removed.
            inst.Owner.Active++;
            voices.Add(v);
        }

        // resolve the value of every modulator on this instance's node chain
        public void Params(uint nodeId, GameObj go, out float volDb, out float pitch, out float lpf) {
            // Convenience overload that discards the bus, HDR and high-pass outputs.
            uint bus; float pre, hpf;
            Params(nodeId, go, out volDb, out pitch, out lpf, out bus, out pre, out hpf);
        }

        /// <summary>
        /// Sums from the node up through its ancestors (at most 32), then through the output bus
        /// chain (at most 16). Each level adds its static properties, its state and RTPC
        /// contributions and its action overrides. The first BusId met on the way up is the output
        /// bus. preHdrDb is the volume accumulated before the first HDR bus adds its own.
        /// </summary>
        public void Params(uint nodeId, GameObj go, out float volDb, out float pitch, out float lpf,
                           out uint hdrBus, out float preHdrDb, out float hpf) {
            // hpfAcc is a field because Apply has no ref slot for high-pass; it is reset on each
            // call and copied to hpf at the end, so two calls must not run at the same time.
            volDb = 0f; pitch = 0f; lpf = 0f; hdrBus = 0; preHdrDb = 0f; hpfAcc = 0f;
            uint bus = 0;
            for (int depth = 0; nodeId != 0 && depth < 32; depth++) {
                var n = Get<Node>(nodeId);
                if (n == null) break;
                volDb += n.Props.F(PropId.Volume, 0f) + n.Props.F(PropId.MakeUpGain, 0f); // volume + make-up gain both apply on this bus
                pitch += n.Props.F(PropId.Pitch, 0f);
                lpf += n.Props.F(PropId.Lpf, 0f);
                hpfAcc += n.Props.F(PropId.Hpf, 0f);
                Dynamic(n, go, ref volDb, ref pitch, ref lpf);
                ActionOverrides(n.Id, go, ref volDb, ref pitch, ref lpf);
                if (bus == 0 && n.BusId != 0) bus = n.BusId;
                nodeId = n.ParentId;
            }
            // The audio bus chain adds after the node chain; the first HDR bus records the level reaching it.
            for (int depth = 0; bus != 0 && depth < 16; depth++) {
                var bn = Get<BusNode>(bus);
                if (bn == null) break;
                if (hdrBus == 0 && (bn.HdrBits & 0x1) != 0) { hdrBus = bn.Id; preHdrDb = volDb; }
                volDb += bn.Props.F(PropId.Volume, 0f) + bn.Props.F(PropId.BusVolume, 0f); // volume + bus volume
                pitch += bn.Props.F(PropId.Pitch, 0f);
                lpf += bn.Props.F(PropId.Lpf, 0f);
                hpfAcc += bn.Props.F(PropId.Hpf, 0f);
                Dynamic(bn, go, ref volDb, ref pitch, ref lpf);
                ActionOverrides(bn.Id, go, ref volDb, ref pitch, ref lpf);
                bus = bn.ParentId;
            }
            hpf = hpfAcc;
        }

        /// <summary>
        /// During a state fade of length L, the new state's properties apply with weight (Now -
        /// Start)/L and the old state's with the rest. With L = 4800 frames and 1200 elapsed, that
        /// is 25% new and 75% old. RTPC values come from the game object, else the global value,
        /// else the bank default; an RTPC with none of these is skipped.
        /// </summary>
        void Dynamic(Node n, GameObj go, ref float vol, ref float pitch, ref float lpf) {
            foreach (var sg in n.States) {
                StateFade fade;
                float w = 1f;
                if (stateFades.TryGetValue(sg.GroupId, out fade)) {
                    if (Now >= fade.Start + fade.Len) stateFades.Remove(sg.GroupId);
                    else w = (float)(Now - fade.Start) / fade.Len;
                }
                StateProps(sg, StateOf(sg.GroupId), w, ref vol, ref pitch, ref lpf);
                if (w < 1f) StateProps(sg, fade.From, 1f - w, ref vol, ref pitch, ref lpf);
            }
            foreach (var c in n.Rtpcs) {
                float v;
                if (!go.Rtpcs.TryGetValue(c.RtpcId, out v) &&
                    !globalRtpc.TryGetValue(c.RtpcId, out v) &&
                    !paramDefaults.TryGetValue(c.RtpcId, out v)) continue;
                // The curve maps the RTPC value to a property change, which is added through
                // Apply.
                Apply((int)c.ParamId, c.Eval(v), ref vol, ref pitch, ref lpf);
            }
        }

        sealed class Override {
            public float From, To; public long Start, Len;
            /// <summary>
            /// Ramps linearly from From to To over Len frames: From -6, To 0, Len 4800 and 2400
            /// elapsed give -3. A Len of 0 jumps straight to To.
            /// </summary>
            public float At(long now) {
                if (Len <= 0 || now >= Start + Len) return To;
                return From + (To - From) * (now - Start) / Len;
            }
        }

        /// <summary>
        /// The previous state and the timing of a state crossfade, in render frames.
        /// </summary>
        struct StateFade {
            public uint From; public long Start, Len;
        }

        // go == ulong.MaxValue means all game objects
        void SetOverride(int kind, uint target, ulong go, float value, bool offset, int fadeMs) {
            // Starting from the current interpolated value keeps a new override continuous even in
            // the middle of a fade; with offset, the target is that value plus value. The fade
            // length is converted from ms to frames.
            Dictionary<uint, Dictionary<ulong, Override>> byTarget;
            if (!overrides.TryGetValue(kind, out byTarget)) overrides[kind] = byTarget = new Dictionary<uint, Dictionary<ulong, Override>>();
            Dictionary<ulong, Override> byGo;
            if (!byTarget.TryGetValue(target, out byGo)) byTarget[target] = byGo = new Dictionary<ulong, Override>();
            Override prev; float from = byGo.TryGetValue(go, out prev) ? prev.At(Now) : 0f;
            byGo[go] = new Override { From = from, To = offset ? from + value : value, Start = Now, Len = (long)fadeMs * Rate / 1000 };
        }

        /// <summary>
        /// Sums the per-object entry and the all-objects entry, so both apply; returns 0 when
        /// neither exists.
        /// </summary>
        float OverrideOf(int kind, uint target, ulong go) {
            Dictionary<uint, Dictionary<ulong, Override>> byTarget;
            Dictionary<ulong, Override> byGo;
            if (!overrides.TryGetValue(kind, out byTarget) || !byTarget.TryGetValue(target, out byGo)) return 0f;
            Override o; float v = 0f;
            if (byGo.TryGetValue(go, out o)) v += o.At(Now);
            if (go != ulong.MaxValue && byGo.TryGetValue(ulong.MaxValue, out o)) v += o.At(Now);
            return v;
        }

        void ActionOverrides(uint id, GameObj go, ref float vol, ref float pitch, ref float lpf) {
            // Kinds 10 and 12 add to volume, 8 to pitch and 14 to the low-pass value.
            if (overrides.Count == 0) return;
            vol += OverrideOf(10, id, go.Id) + OverrideOf(12, id, go.Id);
            pitch += OverrideOf(8, id, go.Id);
            lpf += OverrideOf(14, id, go.Id);
        }

        /// <summary>
        /// Uses the first slot that matches state. Inline properties win over those of the
        /// referenced state object, and every value is scaled by weight for crossfades. A state
        /// that is not listed contributes nothing.
        /// </summary>
        void StateProps(StateGroupRef sg, uint state, float weight, ref float vol, ref float pitch, ref float lpf) {
            for (int i = 0; i < sg.States.Length; i++) {
                if (sg.States[i] != state) continue;
                var derived = sg.Inline != null ? sg.Inline[i] : null;
                if (derived == null) { var so = Get<StateObj>(sg.StateObjs[i]); if (so != null) derived = so.Props; }
                if (derived != null) foreach (var kv in derived) Apply(kv.Key, kv.Value * weight, ref vol, ref pitch, ref lpf);
                return;
            }
        }

        /// <summary>
        /// Property ids: 0, 5 and 6 go to volume, 2 to pitch, 3 to low-pass and 4 to high-pass via
        /// hpfAcc; other ids are ignored.
        /// </summary>
        void Apply(int param, float v, ref float vol, ref float pitch, ref float lpf) {
            switch (param) {
            case PropId.Volume: vol += v; break;
            case PropId.Pitch: pitch += v; break;
            case PropId.Lpf: lpf += v; break;
            case PropId.Hpf: hpfAcc += v; break;
            case PropId.BusVolume: case PropId.MakeUpGain: vol += v; break; // bus volume and make-up gain both land on this bus
            }
        }
        float hpfAcc;

        /// <summary>
        /// A music context holds the event open until EndMusic. If the tree resolves to no segment,
        /// the context ends at once, unless a switch choice was recorded; then it waits for a group
        /// change. The segment timeline is anchored at max(at, Now), so audio from the entry cue on
        /// is heard EntryCue ms later.
        /// </summary>
        void MusicPlay(MusicNode node, Instance inst, Action done, long at, int fadeInMs) {
            var ctx = new MusicCtx { Top = node, Inst = inst, Done = done };
            inst.Owner.Active++;
            music.Add(ctx);
            uint first = NextSegment(ctx);
            if (first == 0) { if (ctx.Choice.Count == 0) EndMusic(ctx); return; }
            StartSegment(ctx, first, Math.Max(at, Now) + Ms(Get<MusicSegmentNode>(first) != null ? Get<MusicSegmentNode>(first).EntryCue : 0), fadeInMs, false);
        }

        // which segment follows ctx.Seg, or 0 when the playlist has nothing more to play
        uint NextSegment(MusicCtx ctx) { return Resolve(ctx, ctx.Top.Id, 0); }

        /// <summary>
        /// A segment reached directly as the top node is returned once; a segment under a switch is
        /// returned on every call, so it repeats until a transition. Switch picks are recorded in
        /// Choice for later group-change checks. Playlists keep one cursor per container for the
        /// life of the context. Recursion depth is capped at 16.
        /// </summary>
        uint Resolve(MusicCtx ctx, uint id, int depth) {
            if (depth > 16) return 0;
            object o;
            objs.TryGetValue(id, out o);
            var seg = o as MusicSegmentNode;
            if (seg != null) {
                if (id == ctx.Top.Id) { if (ctx.SingleSegmentDone) return 0; ctx.SingleSegmentDone = true; }
                return id;
            }
            var sw = o as MusicSwitchNode;
            if (sw != null) {
                uint pick = ChooseSwitchChild(ctx, sw);
                ctx.Choice[sw.Id] = pick;
                return pick != 0 ? Resolve(ctx, pick, depth + 1) : 0;
            }
            var rs = o as MusicRanSeqNode;
            if (rs != null) {
                PlaylistCursor c;
                if (!ctx.Cursors.TryGetValue(rs.Id, out c)) { c = new PlaylistCursor(rs.Root, rnd); ctx.Cursors[rs.Id] = c; }
                return c.Next();
            }
            return 0;
        }

        // decision tree: walk depth by depth, falling back to the default node each level
        uint ChooseSwitchChild(MusicCtx ctx, MusicSwitchNode sw) {
            // Each level reads its group's state (type 1) or switch (default 0) and picks the
            // child with that key within the node's child range, else the first child keyed 0; no
            // match at any level yields 0. With two groups, the root's children are keyed by the
            // first group's value and theirs by the second's; the leaf's AudioNode is returned.
            if (sw.Tree == null || sw.Tree.Length == 0) return 0;
            int node = 0;
            for (int depth = 0; depth < sw.GroupIds.Length; depth++) {
                var t = sw.Tree[node];
                uint v = sw.GroupTypes[depth] == 1 ? StateOf(sw.GroupIds[depth]) : SwitchOf(ctx.Inst.Go, sw.GroupIds[depth], 0);
                int match = -1, dflt = -1;
                for (int i = t.ChildIndex; i < t.ChildIndex + t.ChildCount && i < sw.Tree.Length; i++) {
                    if (sw.Tree[i].Key == v) { match = i; break; }
                    if (sw.Tree[i].Key == 0 && dflt < 0) dflt = i;
                }
                node = match >= 0 ? match : dflt;
                if (node < 0) return 0;
            }
            return sw.Tree[node].AudioNode;
        }

        /// <summary>
        /// Anchors the segment timeline so its entry cue falls on entryTime, and sets NextAt to its
        /// exit cue. Each track picks a lane: type 1 at random, type 2 in turn per context, and
        /// type 3 by the switch or state value's position in SwAssoc; a type 3 track is skipped
        /// when neither that value nor the default is listed. Type 0 plays all its clips. Without
        /// preEntry, clip audio before the entry cue is cut.
        /// </summary>
        void StartSegment(MusicCtx ctx, uint segId, long entryTime, int fadeInMs, bool preEntry) {
            var seg = Get<MusicSegmentNode>(segId);
            if (seg == null) return;
            ctx.Seg = seg;
            ctx.SegStart = entryTime - Ms(seg.EntryCue); // the bar it would have entered at
            ctx.NextAt = ctx.SegStart + Ms(seg.ExitCue);
            ctx.SegInst = new Instance { NodeId = seg.Id, Parent = ctx.Inst, Owner = ctx.Inst.Owner, Go = ctx.Inst.Go };
            foreach (var tid in seg.Children) {
                var tr = Get<MusicTrackNode>(tid);
                if (tr == null) continue;
                int laneIndex = 0, laneCount = Math.Max(1, (int)tr.NumSubTracks);
                if (tr.TrackType == 1) laneIndex = rnd.Next(laneCount);
                else if (tr.TrackType == 2) { int pos; ctx.SeqTrackPos.TryGetValue(tr.Id, out pos); laneIndex = pos % laneCount; ctx.SeqTrackPos[tr.Id] = pos + 1; }
                else if (tr.TrackType == 3 && tr.SwAssoc != null) {
                    uint v = tr.SwGroupType == 1 ? StateOf(tr.SwGroupId) : SwitchOf(ctx.Inst.Go, tr.SwGroupId, tr.SwDefault);
                    laneIndex = Array.IndexOf(tr.SwAssoc, v); if (laneIndex < 0) laneIndex = Array.IndexOf(tr.SwAssoc, tr.SwDefault);
                    if (laneIndex < 0) continue;
                }
                var trInst = new Instance { NodeId = tr.Id, Parent = ctx.SegInst, Owner = ctx.Inst.Owner, Go = ctx.Inst.Go };
                foreach (var cl in tr.Clips) {
                    if (tr.TrackType != 0 && cl.TrackId != laneIndex) continue;
                    // Clip window in segment ms. For example, PlayAt 0, BeginTrim 0, EntryCue 500
                    // and no preEntry give start 500, a source seek of 500 ms (24000 samples at
                    // 48000 Hz) and a voice that starts exactly at entryTime.
                    double on = cl.PlayAt + cl.BeginTrim, off = cl.PlayAt + cl.SrcDuration + cl.EndTrim;
                    double start = preEntry ? on : Math.Max(on, seg.EntryCue);
                    if (start >= off) continue;
                    var src = Media.Open(cl.SourceId);
                    if (src == null) { Log("no music media " + cl.SourceId); continue; }
                    var v = new Voice(src, tr, trInst, this) { StartAt = ctx.SegStart + Ms(start) };
                    v.SeekSource((int)((start - cl.PlayAt) * src.Rate / 1000.0));
                    v.SourceEnd = (long)((cl.SrcDuration + cl.EndTrim) * src.Rate / 1000.0);
                    if (fadeInMs > 0) v.FadeIn(fadeInMs * Rate / 1000);
                    // Each clip voice raises Active, which VoiceEnded releases; music voices carry
                    // no OnDone.
                    ctx.Inst.Owner.Active++;
                    voices.Add(v);
                    ctx.Voices.Add(v);
                }
            }
            // The entry callback is scheduled on the render clock at the cue itself.
            if ((ctx.Inst.Owner.Flags & CbMusicSyncEntry) != 0)
                At(entryTime, delegate { QueueCallback(new Callback { Type = CbMusicSyncEntry, PlayingId = ctx.Inst.Owner.Id,
                    EventId = ctx.Inst.Owner.EventId, Go = ctx.Inst.Go.Id, Cookie = ctx.Inst.Owner.Cookie }); });
            // The follower is resolved now, which advances playlist cursors, so MusicUpdate knows
            // its entry cue in advance.
            ctx.PendingSeg = NextSegment(ctx);
            ctx.HavePending = true;
        }

        // queues are released once their voices rang out; the next segment goes out at its exit cue
        void MusicUpdate() {
            // The next segment is launched so that its entry cue lands on the current exit cue.
            // With exit cue 8000 ms and next entry cue 1000 ms, it is due 7000 ms into the current
            // segment and is launched once within 512 frames of that time. Old voices are not
            // stopped here and play out their tails. With no follower, the context is marked
            // Ending and released once its voices finish.
            for (int i = music.Count - 1; i >= 0; i--) {
                var ctx = music[i];
                ctx.Voices.RemoveAll(v => v.Finished);
                if (ctx.Stopped || ctx.Ending) {
                    if (ctx.Voices.Count == 0) EndMusic(ctx);
                    continue;
                }
                if (!ctx.HavePending) continue;
                var next = ctx.PendingSeg == 0 ? null : Get<MusicSegmentNode>(ctx.PendingSeg);
                long switchBy = ctx.NextAt - (next != null ? Ms(next.EntryCue) : 0);
                const int LookAheadFrames = 512;
                if (Now + LookAheadFrames >= switchBy) {
                    if ((ctx.Inst.Owner.Flags & CbMusicSyncExit) != 0)
                        QueueCallback(new Callback { Type = CbMusicSyncExit, PlayingId = ctx.Inst.Owner.Id,
                            EventId = ctx.Inst.Owner.EventId, Go = ctx.Inst.Go.Id, Cookie = ctx.Inst.Owner.Cookie });
                    if (next == null) { ctx.Ending = true; ctx.HavePending = false; }
                    else StartSegment(ctx, next.Id, ctx.NextAt, 0, true);
                }
            }
        }

        /// <summary>
        /// Runs once per context: it releases the Active hold from MusicPlay, invokes Done once and
        /// lets the event end.
        /// </summary>
        void EndMusic(MusicCtx ctx) {
            if (ctx.Ended) return;
            ctx.Ended = true;
            music.Remove(ctx);
            ctx.Inst.Owner.Active--;
            var d = ctx.Done;
            ctx.Done = null;
            if (d != null) d();
            EndCheck(ctx.Inst.Owner);
        }

        // a group change re-evaluates the switch containers that depend on it and transitions the first that changed
        void MusicOnGroupChanged(uint group) {
            // Iterates over copies because Transition rewrites Choice. Per context, only the first
            // affected switch that now resolves differently transitions; contexts that are
            // stopping or ending are left alone.
            foreach (var ctx in music.ToArray()) {
                if (ctx.Stopped || ctx.Ending) continue;
                foreach (var e in new List<KeyValuePair<uint, uint>>(ctx.Choice)) {
                    var sw = Get<MusicSwitchNode>(e.Key);
                    if (sw == null || Array.IndexOf(sw.GroupIds, group) < 0) continue;
                    uint now = ChooseSwitchChild(ctx, sw);
                    if (now == e.Value) continue;
                    Transition(ctx, sw, e.Value, now);
                    break;
                }
            }
        }

        /// <summary>
        /// A rule matches when src and dst appear in its lists or the lists hold -1 (any). A
        /// specific source scores 2 and a specific destination 1, so exact rules beat source-only,
        /// which beat destination-only, which beat any-to-any. Ties keep the earlier rule.
        /// </summary>
        TransRule FindRule(MusicTransNode n, uint src, uint dst) {
            TransRule best = null;
            int bestScore = -1;
            foreach (var r in n.Rules) {
                bool sMatch = Array.IndexOf(r.Src, (int)src) >= 0, sAny = Array.IndexOf(r.Src, -1) >= 0;
                bool dMatch = Array.IndexOf(r.Dst, (int)dst) >= 0, dAny = Array.IndexOf(r.Dst, -1) >= 0;
                if (!(sMatch || sAny) || !(dMatch || dAny)) continue;
                int score = (sMatch ? 2 : 0) + (dMatch ? 1 : 0);
                if (score > bestScore) { best = r; bestScore = score; }
            }
            return best;
        }
        // where a transition should be scheduled, expressed as a player-time tick
        long SyncPoint(MusicCtx ctx, uint syncType) {
            // Times are computed in ms within the current segment, with tempo 0 treated as 120.
            // beat = 60000/tempo × 4/BeatValue and bar = beat × BeatsPerBar; at tempo 120 in 4/4,
            // that gives a 500 ms beat and a 2000 ms bar. next rounds up to the next multiple of
            // period from origin, so at tNow 2300 with entry cue 0 the next bar is at 4000, and a
            // time exactly on a boundary is used as is. Past results become Now.
            var seg = ctx.Seg;
            if (seg == null) return Now;
            double tNow = (Now - ctx.SegStart) * 1000.0 / Rate;
            double tempo = seg.Tempo > 0 ? seg.Tempo : 120;
            double beat = 60000.0 / tempo * (4.0 / Math.Max(1, (int)seg.BeatValue));
            double bar = beat * Math.Max(1, (int)seg.BeatsPerBar);
            Func<double, double, double> next = (period, origin) =>
                period <= 0 ? tNow : origin + Math.Ceiling((tNow - origin) / period) * period;
            double atMs;
            switch (syncType) {
            case 0: return Now;                              // immediate
            case 1: atMs = next(seg.GridPeriod > 0 ? seg.GridPeriod : bar, seg.EntryCue + seg.GridOffset); break; // grid
            case 2: atMs = next(bar, seg.EntryCue); break;   // next bar
            case 3: atMs = next(beat, seg.EntryCue); break;  // next beat
            case 4: case 5: {                                // next marker / user cue
                atMs = seg.ExitCue;
                foreach (var p in seg.MarkerPos) if (p >= tNow && p < atMs) atMs = p;
                break;
            }
            default: atMs = seg.ExitCue; break;              // exit cue
            }
            long t = ctx.SegStart + Ms(atMs);
            return t >= Now ? t : Now;
        }

        /// <summary>
        /// Old voices stop at the sync point plus the source fade offset, fading over the rule's
        /// source time (at least 10 ms); with sync type 7 and post-exit enabled, they are left to
        /// ring out. The new branch is recorded, and the playlist cursors and single-segment flag
        /// are reset so it starts from the top. The pending segment is dropped so MusicUpdate does
        /// not launch the old follower.
        /// </summary>
        void Transition(MusicCtx ctx, MusicSwitchNode sw, uint from, uint to) {
            var rule = FindRule(sw, from, to);
            uint syncType = rule != null ? rule.SyncType : 0;
            long wanted = SyncPoint(ctx, syncType);
            int outMs = rule != null ? rule.SrcTime : 0, inMs = rule != null ? rule.DstTime : 0;
            long stopAt = wanted + (rule != null ? Ms(rule.SrcFadeOffset) : 0);
            bool postExit = rule != null && rule.PlayPostExit != 0 && syncType == 7;
            var old = new List<Voice>(ctx.Voices);
            if (!postExit)
                At(Math.Max(Now, stopAt), delegate {
                    foreach (var v in old) v.Stop((int)Math.Max(Ms(Math.Max(outMs, 10)), 1));
                });
            ctx.Choice[sw.Id] = to;
            ctx.Cursors.Clear();
            ctx.HavePending = false;
            ctx.SingleSegmentDone = false;
            uint first = NextSegment(ctx);
            // If the new branch has no segment, Seg is cleared and the context idles until another
            // group change.
            if (first == 0) { ctx.Seg = null; return; }
            bool preEntry = rule != null && rule.PlayPreEntry != 0;
            long dst = wanted + (rule != null ? Ms(rule.DstFadeOffset) : 0);
            if (dst < Now) dst = Now;
            var segNode = Get<MusicSegmentNode>(first);
            // Pre-entry moves the start back by the entry cue so the cue lands on dst; if that
            // time has already passed, the segment plays from the cue instead.
            if (preEntry && segNode != null && dst - Ms(segNode.EntryCue) < Now) preEntry = false;
            long at = preEntry && segNode != null ? dst - Ms(segNode.EntryCue) : dst;
            // Scheduled 512 frames ahead, like the look-ahead in MusicUpdate, while the voices
            // still start at their own StartAt. Skipped if the context was stopped in the
            // meantime.
            At(Math.Max(Now, at - 512), delegate { if (!ctx.Stopped) StartSegment(ctx, first, dst, inMs, preEntry); });
            ctx.HavePending = false;
        }

        /// <summary>
        /// Matches contexts by game object, and by the instance lying under the target or by the
        /// target being the top node, a switch, a chosen child or the current segment. Matched
        /// contexts are flagged Stopped and their voices fade; MusicUpdate ends them once the
        /// voices are gone.
        /// </summary>
        void MusicStop(uint? target, ulong? go, int fadeMs) {
            foreach (var ctx in music) {
                if (go != null && ctx.Inst.Go.Id != go.Value) continue;
                if (target != null && !ctx.Inst.Under(target.Value) && !ContainsNode(ctx, target.Value)) continue;
                ctx.Stopped = true;
                foreach (var v in ctx.Voices) v.Stop((int)Ms(fadeMs));
            }
        }

        bool ContainsNode(MusicCtx ctx, uint id) {
            if (ctx.Top.Id == id || ctx.Choice.ContainsKey(id) || ctx.Choice.ContainsValue(id)) return true;
            return ctx.Seg != null && ctx.Seg.Id == id;
        }

        void MusicStopPlaying(uint pid, int fadeMs) {
            foreach (var ctx in music) {
                if (ctx.Inst.Owner.Id != pid) continue;
                ctx.Stopped = true;
                foreach (var v in ctx.Voices) v.Stop((int)Ms(fadeMs));
            }
        }

        /// <summary>
        /// SpatialFor reads this id; the default ulong.MaxValue is used until the game sets a
        /// listener.
        /// </summary>
        public void SetListener(ulong go) { Enqueue(() => Listener = go); }

        public void SetPosition(ulong go, float x, float y, float z,
                                float fx, float fy, float fz, float tx, float ty, float tz) {
            Enqueue(() => {
                var o = Go(go); o.X = x; o.Y = y; o.Z = z;
                // A zero front or top vector leaves the previous orientation in place.
                if (fx != 0 || fy != 0 || fz != 0) {
                    o.FX = fx; o.FY = fy; o.FZ = fz;
                }
                if (tx != 0 || ty != 0 || tz != 0) {
                    o.TX = tx; o.TY = ty; o.TZ = tz;
                }
            });
        }
        public ulong Listener = ulong.MaxValue;

        // walk up until a node that overrides its parent's positioning
        Node PositioningNode(uint nodeId) {
            // Returns the nearest node, starting from nodeId itself, that has the override flag;
            // otherwise it returns the topmost node reached, so the root's settings apply by
            // default.
            Node found = null;
            for (int depth = 0; nodeId != 0 && depth < 32; depth++) {
                var n = Get<Node>(nodeId);
                if (n == null) break;
                if (n.OverrideParentPositioning) return n;
                found = n;
                nodeId = n.ParentId;
            }
            return found;
        }

        /// <summary>
        /// A node that isn't 3D gets a default Spatial. With no registered listener object, the
        /// origin, front (0,0,1) and top (0,1,0) are used. Volume curve 0 is evaluated at the
        /// distance: when its scaling is 2 the value is a linear gain offset (1 + v), otherwise
        /// decibels; either way the result is returned in dB, floored at -200 for gains below
        /// 0.0001. Curve 3 gives the low-pass, and curve 5 gives the spread, clamped to 0..100 and
        /// scaled to 0..1.
        /// </summary>
        public Spatial SpatialFor(uint nodeId, GameObj go) {
            var s = new Spatial();
            var pos = PositioningNode(nodeId);
            if (pos == null || !pos.Is3D) return s;
            s.Is3D = true;
            GameObj lo; gos.TryGetValue(Listener, out lo);
            float lx = lo != null ? lo.X : 0, ly = lo != null ? lo.Y : 0, lz = lo != null ? lo.Z : 0;
            float fx = lo != null ? lo.FX : 0, fy = lo != null ? lo.FY : 0, fz = lo != null ? lo.FZ : 1;
            float tx = lo != null ? lo.TX : 0, ty = lo != null ? lo.TY : 1, tz = lo != null ? lo.TZ : 0;
            float dx = go.X - lx, dy = go.Y - ly, dz = go.Z - lz;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            float spread = 0;
            var att = Get<AttenuationObj>(pos.AttenuationId);
            if (att != null) {
                var vol = att.CurveFor(0);
                if (vol != null) {
                    float v = Curve.Eval(vol, dist);
                    float gain = att.Scaling[att.Use[0]] == 2 ? 1f + v : (float)Math.Pow(10, v / 20.0);
                    s.VolDb = gain <= 0.0001f ? -200f : (float)(20.0 * Math.Log10(gain));
                }
                var lpf = att.CurveFor(3);
                if (lpf != null) s.Lpf = Curve.Eval(lpf, dist);
                var spr = att.CurveFor(5);
                if (spr != null) spread = Math.Max(0, Math.Min(100, Curve.Eval(spr, dist))) / 100f;
            }
            // pan along the listener's rotated right axis, pulled toward centre by the spread curve
            float rx = ty * fz - tz * fy, ry = tz * fx - tx * fz, rz = tx * fy - ty * fx;
            // The right axis is top × front; for the default listener that is (1,0,0). A source at
            // (3,0,4) is 5 away with a projection of 3, which gives pan 0.6, halved to 0.3 at
            // spread 50. At zero distance or with degenerate axes, pan keeps its default.
            float rl = (float)Math.Sqrt(rx * rx + ry * ry + rz * rz);
            float fl = (float)Math.Sqrt(fx * fx + fy * fy + fz * fz);
            if (dist > 0.0001f && rl > 1e-6f && fl > 1e-6f)
                s.Pan = Math.Max(-1f, Math.Min(1f, (dx * rx + dy * ry + dz * rz) / rl / dist)) * (1f - spread);
            return s;
        }
    }
}
