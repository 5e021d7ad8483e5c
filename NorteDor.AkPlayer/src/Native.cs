/*
 * Implements the audio engine's exported entry points in managed code. Most methods check for a
 * running Engine and then forward to it, to Mixer or to bank loading, returning one of the status
 * codes below. Init creates the single Engine at Unity's output rate. SetBasePath then points
 * streamed media at the bank folder and gets codebooks from a cache file or by scanning the engine
 * library. Banks load synchronously by file name and are remembered by that name. Callbacks from
 * loads, unloads and the engine are queued, and each frame Lock turns them into a linked list of
 * small integer handles that the accessors resolve until the next Lock or Unlock.
 */
using System;
using System.Runtime.InteropServices;

namespace NorteDor.AkPlayer
{
    /// <summary>Replacement for the native module. Same names, same signatures.</summary>
    public static class Native
    {
        /// <summary>
        /// Status codes handed back to callers. Most methods return Success or Fail, and
        /// FileNotFound only comes from a missing bank file.
        /// </summary>
        const int Success = 1;
        const int Fail = 2;
        const int FileNotFound = 66;
        /// <summary>
        /// Type stored in every bank callback. Lock never filters callbacks of this type against
        /// the cancelled cookies or ids.
        /// </summary>
        const int CbBank = 1 << 30;

        // long-lived things
        static Engine E;
        /// <summary>
        /// Folder kept from the first SetBasePath or AddBasePath. Bank names, the akdebug flag file
        /// and the codebook files are all resolved against it.
        /// </summary>
        static string basePath;
        /// <summary>
        /// Unmanaged zeroed block that every settings accessor shares. It is allocated on first
        /// use.
        /// </summary>
        static IntPtr blank;
        /// <summary>
        /// Unmanaged copy of the language name. It is allocated on the first request and returned
        /// on every later one.
        /// </summary>
        static IntPtr language;
        /// <summary>
        /// Set when a file named akdebug sits in the base folder. It turns on all Dbg output and
        /// lifts the cap on engine messages.
        /// </summary>
        static bool DebugLog;

        // loaded banks by name
        static readonly System.Collections.Generic.Dictionary<string, uint> loaded = new System.Collections.Generic.Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);

        // last logged global RTPC values
        static readonly System.Collections.Generic.Dictionary<uint, float> lastRtpc = new System.Collections.Generic.Dictionary<uint, float>();

        /// <summary>
        /// Every log line passes through here, so all output carries the same prefix.
        /// </summary>
        static void Info(string s)
        {
            UnityEngine.Debug.Log("NorteDor audio: " + s);
        }

        /// <summary>real: SoundEngine::Init</summary>
        public static int CSharp_Init(IntPtr settings, IntPtr init, IntPtr platform, IntPtr stream, IntPtr device, IntPtr io, IntPtr unity, uint cookie)
        {
            // A second Init is ignored, so the sample rate chosen by the first call stays in
            // force.
            if (E != null) return Success;
            // mix at the output rate Unity uses
            int rate = UnityEngine.AudioSettings.outputSampleRate;
            // Falls back to 48000 Hz when Unity reports no usable rate.
            if (rate <= 0) rate = 48000;
            E = new Engine(rate);
            // Counts the engine messages logged so far through Engine.Logger.
            int logged = 0;
            // Without the debug flag only the first 50 engine messages reach the log, and the 51st
            // and later are dropped. With the flag set the counter is not advanced, because ||
            // short-circuits.
            Engine.Logger = m => { if (DebugLog || logged++ < 50) Info(m); };
            // The mixer is created only after E exists, because it is handed the engine.
            Mixer.Create(E);
            Info("engine started at " + rate + " Hz");
            return Success;
        }

        /// <summary>compat: Init(AkInitializationSettings)</summary>
        public static int CSharp_Init(IntPtr settings)
        {
            // The settings pointer is ignored, and the full Init runs with every argument zero.
            return CSharp_Init(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0);
        }

        /// <summary>
        /// Allocates 4096 bytes once and zeroes them four bytes at a time. Every later call returns
        /// the same pointer, so anything written through one accessor's result shows through all
        /// the others.
        /// </summary>
        static IntPtr Blank()
        {
            if (blank == IntPtr.Zero)
            {
                blank = Marshal.AllocHGlobal(4096);
                for (int i = 0; i < 4096; i += 4) Marshal.WriteInt32(blank, i, 0);
            }
            return blank;
        }

        /// <summary>
        /// Null stays null, so callers can still tell that a struct is missing. Any other pointer
        /// maps to the shared zeroed block.
        /// </summary>
        static IntPtr Sub(IntPtr p) => p == IntPtr.Zero ? IntPtr.Zero : Blank();

        /// <summary>
        /// Returns the shared block rather than a fresh allocation.
        /// </summary>
        public static IntPtr CSharp_new_AkInitializationSettings() => Blank();

        // accessors: a shared zeroed block for any non-null struct
        public static IntPtr CSharp_AkInitializationSettings_initSettings_get(IntPtr p) => Sub(p);
        public static IntPtr CSharp_AkInitializationSettings_platformSettings_get(IntPtr p) => Sub(p);
        public static IntPtr CSharp_AkInitializationSettings_musicSettings_get(IntPtr p) => Sub(p);
        public static IntPtr CSharp_AkInitializationSettings_streamMgrSettings_get(IntPtr p) => Sub(p);
        public static IntPtr CSharp_AkInitializationSettings_deviceSettings_get(IntPtr p) => Sub(p);
        public static IntPtr CSharp_AkInitializationSettings_unityPlatformSpecificSettings_get(IntPtr p) => Sub(p);
        // accessors
        public static IntPtr CSharp_AkInitSettings_settingsMainOutput_get(IntPtr p) => Sub(p);
        public static IntPtr CSharp_AkInitSettings_szPluginDLLPath_get(IntPtr p) => Sub(p);
        public static IntPtr CSharp_AkOutputSettings_channelConfig_get(IntPtr p) => Sub(p);
        public static IntPtr CSharp_AkDeviceSettings_threadProperties_get(IntPtr p) => Sub(p);
        public static IntPtr CSharp_AkPlatformInitSettings_threadBankManager_get(IntPtr p) => Sub(p);
        public static IntPtr CSharp_AkPlatformInitSettings_threadLEngine_get(IntPtr p) => Sub(p);
        public static IntPtr CSharp_AkPlatformInitSettings_threadMonitor_get(IntPtr p) => Sub(p);
        public static IntPtr CSharp_AkPlatformInitSettings_threadOutputMgr_get(IntPtr p) => Sub(p);

        /// <summary>
        /// True only between Init and Term.
        /// </summary>
        public static bool CSharp_IsInitialized() => E != null;

        /// <summary>
        /// Only the engine and the bank name map are dropped, while basePath and DebugLog survive.
        /// Codebooks and the stream folder belong to the engine, so a new engine gets them only
        /// from a later SetBasePath.
        /// </summary>
        public static void CSharp_Term() { Mixer.Destroy(); E = null; loaded.Clear(); }

        /// <summary>
        /// Both render calls report success without doing anything.
        /// </summary>
        public static int CSharp_RenderAudio__SWIG_0(bool allowSync) => Success;
        public static int CSharp_RenderAudio__SWIG_1() => Success;
        /// <summary>
        /// Capture errors are logged and swallowed, and the call reports Success either way.
        /// </summary>
        public static int CSharp_StartOutputCapture(string file)
        { try { Mixer.StartCapture(file); Info("capturing to " + file); } catch (Exception ex) { Info("capture failed: " + ex.Message); } return Success; }
        public static int CSharp_StopOutputCapture() { Mixer.StopCapture(); return Success; }

        /// <summary>pauses the mixer until wakeup</summary>
        public static int CSharp_Suspend__SWIG_0(bool render)
        {
            Dbg("suspend");
            // The render flag is ignored. All three suspend overloads only set Paused.
            Mixer.Paused = true; return Success;
        }
        public static int CSharp_Suspend__SWIG_1()
        {
            Dbg("suspend");
            Mixer.Paused = true; return Success;
        }
        /// <summary>
        /// Same as the other suspend overloads.
        /// </summary>
        public static int CSharp_Suspend__SWIG_1(bool render)
        {
            Dbg("suspend");
            Mixer.Paused = true; return Success;
        }
        public static int CSharp_WakeupFromSuspend__SWIG_1()
        {
            Dbg("wakeup");
            // Clears the flag that every suspend overload sets.
            Mixer.Paused = false; return Success;
        }
        /// <summary>
        /// Engine.Hash is the same hash the string overloads below use for events, states, switches
        /// and RTPCs, so string and numeric IDs match.
        /// </summary>
        public static uint CSharp_GetIDFromString__SWIG_0(string s) => Engine.Hash(s);
        public static IntPtr CSharp_GetCurrentLanguage()
        {
            // Always reports this one language, allocated once as a UTF-16 string.
            if (language == IntPtr.Zero) language = Marshal.StringToHGlobalUni("English(US)");
            return language;
        }
        // version 2022.1
        public static uint CSharp_GetMajorMinorVersion() => 0x07E60001;
        /// <summary>
        /// Same effect as WakeupFromSuspend__SWIG_1.
        /// </summary>
        public static int CSharp_WakeupFromSuspend()
        {
            Dbg("wakeup");
            Mixer.Paused = false; return Success;
        }

        public static int CSharp_SetBasePath(string path)
        {
            SetBase(path);
            return Success;
        }
        public static int CSharp_AddBasePath(string path)
        {
            // Only the first path set is kept, so AddBasePath does nothing once any base path
            // exists.
            if (basePath == null) SetBase(path);
            return Success;
        }
        /// <summary>
        /// basePath is assigned first because CheckDebug and LoadCodebooks both read it. Before
        /// Init, only basePath and the debug flag take effect, because codebook loading and the
        /// stream folder both need a running engine.
        /// </summary>
        static void SetBase(string path)
        {
            basePath = path;
            CheckDebug();
            LoadCodebooks();
            if (E != null)
            {
                try
                {
                    string media = System.IO.Path.Combine(path, "Media");
                    // Streamed media come from a Media subfolder when one exists, else from the
                    // base folder itself. For base folder X with X/Media present, the stream
                    // folder is X/Media.
                    E.Media.StreamFolder = System.IO.Directory.Exists(media) ? media : path;
                }
                catch { }
            }
        }
        /// <summary>
        /// Any IO error leaves DebugLog unchanged.
        /// </summary>
        static void CheckDebug()
        {
            try
            {
                DebugLog = System.IO.File.Exists(System.IO.Path.Combine(basePath, "akdebug"));
                if (DebugLog) Info("debug log on");
            }
            catch { }
        }
        /// <summary>
        /// Unlike the capped engine logger, this writes only when the debug flag is on.
        /// </summary>
        static void Dbg(string m) { if (DebugLog) Info(m); }

        // vorbis codec table
        static void LoadCodebooks()
        {
            // Runs once per engine. It returns early when codebooks are already set or when there
            // is no engine or base path yet.
            if (E == null || E.Media.Codebooks != null || basePath == null) return;
            try
            {
                string persist = null;
                // If reading persistentDataPath fails, the base folder is used for the cache
                // instead.
                try { persist = UnityEngine.Application.persistentDataPath; } catch { }
                // cached table in persistent data, else beside the banks
                string cache = System.IO.Path.Combine(string.IsNullOrEmpty(persist) ? basePath : persist, "akcodebooks.bin");
                string so = System.IO.Path.Combine(basePath, "libAkSoundEngine.so");
                // The library is looked for under its .so name first, then under its .dll name.
                if (!System.IO.File.Exists(so)) so = System.IO.Path.Combine(basePath, "AkSoundEngine.dll");
                // a loose copy beside the banks, same format
                string loose = System.IO.Path.Combine(basePath, "akcodebooks.bin");
                // Lookup order is the persistent cache, then a loose copy beside the banks, then a
                // scan of the engine library.
                if (!System.IO.File.Exists(cache) && System.IO.File.Exists(loose)) cache = loose;

                if (System.IO.File.Exists(cache))
                    E.Media.Codebooks = ReadBooks(System.IO.File.ReadAllBytes(cache));
                else if (System.IO.File.Exists(so))
                {
                    E.Media.Codebooks = Codebooks.Find(System.IO.File.ReadAllBytes(so));
                    // A scan result is written to the cache so later runs read it directly. A
                    // failed write is only logged.
                    try { System.IO.File.WriteAllBytes(cache, WriteBooks(E.Media.Codebooks)); }
                    catch (Exception ex) { Info("could not cache codebooks: " + ex.Message); }
                }
                // Null codebooks are not treated as an error. They are only logged, and the engine
                // runs without them.
                if (E.Media.Codebooks != null) Info(E.Media.Codebooks.Count + " codebooks loaded");
                else Info("no codebooks found in " + basePath + ": music and Vorbis sounds will be silent");
            }
            catch (Exception e) { Info("codebooks failed: " + e.Message); }
        }
        /// <summary>
        /// Parses the layout WriteBooks produces: an int32 count, then for each entry an int32
        /// length followed by that many bytes. Two books of 3 and 5 bytes take 4 + (4+3) + (4+5) =
        /// 20 bytes.
        /// </summary>
        static System.Collections.Generic.List<byte[]> ReadBooks(byte[] d)
        {
            var list = new System.Collections.Generic.List<byte[]>();
            int o = 4, n = BitConverter.ToInt32(d, 0);
            for (int i = 0; i < n; i++)
            {
                int l = BitConverter.ToInt32(d, o); o += 4;
                var b = new byte[l]; Array.Copy(d, o, b, 0, l); o += l;
                list.Add(b);
            }
            return list;
        }
        static byte[] WriteBooks(System.Collections.Generic.List<byte[]> books)
        {
            var m = new System.IO.MemoryStream();
            var w = new System.IO.BinaryWriter(m);
            // BinaryWriter.Write(int) emits four bytes each for the count and every length,
            // matching the ToInt32 reads in ReadBooks.
            w.Write(books.Count);
            foreach (var b in books) { w.Write(b.Length); w.Write(b); }
            w.Flush();
            return m.ToArray();
        }

        // bank reading
        static int Load(string name, out uint id)
        {
            // id is 0 on every failure path.
            id = 0;
            if (E == null) return Fail;
            // Names are matched case-insensitively but as given. A repeated name returns the
            // cached id without touching disk, while "Init" and "Init.bnk" are separate keys.
            if (loaded.TryGetValue(name, out id)) return Success;
            string path = basePath != null ? System.IO.Path.Combine(basePath, name) : name;
            // .bnk is appended only when the name has no extension and the bare path does not
            // exist. "Init" becomes "Init.bnk", but "Init.dat" is tried as it stands.
            if (!System.IO.File.Exists(path) && System.IO.Path.GetExtension(path) == "") path += ".bnk";
            if (!System.IO.File.Exists(path))
            {
                Info("bank not found: " + path);
                return FileNotFound;
            }
            try
            {
                var bank = Bank.Load(path);
                E.LoadBank(bank);
                id = bank.BankId;
                // The name is recorded only after the bank parses and loads, so a failed load is
                // tried again on the next call.
                loaded[name] = id;
                Info("loaded " + name);
                return Success;
            }
            catch (Exception e) { Info("bank " + name + " failed: " + e.Message); return Fail; }
        }
        /// <summary>
        /// pool and save are ignored, and these overloads forward to the shared loader.
        /// </summary>
        public static int CSharp_LoadBank__SWIG_0(string name, int pool, out uint id) => Load(name, out id);
        public static int CSharp_LoadAndDecodeBank(string name, bool save, out uint id) => Load(name, out id);
        // same, with the callback result
        public static int CSharp_LoadBank__SWIG_4(string name, IntPtr cb, IntPtr cookie, int pool, out uint id)
        {
            // The result is also queued as a bank callback when a cookie is given. cb itself is
            // never invoked, and the game receives the callback through Lock.
            int r = Load(name, out id);
            if (cookie != IntPtr.Zero) lock (pending) pending.Add(new Callback { Type = CbBank, Cookie = (int)cookie, BankId = id, Result = r });
            return r;
        }
        public static int CSharp_LoadBank__SWIG_1(string name, out uint id) => Load(name, out id);

        // async: loads right away and queues the bank callback
        static int LoadAsync(string name, IntPtr cookie, out uint id)
        {
            // Loading is synchronous, and only the callback is deferred until the next Lock.
            id = 0;
            if (E == null) return Fail;
            var result = Load(name, out id);
            if (cookie != IntPtr.Zero) lock (pending) pending.Add(new Callback { Type = CbBank, Cookie = (int)cookie, BankId = id, Result = result });
            return result;
        }
        /// <summary>
        /// The bank type argument is ignored.
        /// </summary>
        public static int CSharp_LoadBank__SWIG_6(string name, IntPtr cb, IntPtr cookie, out uint id, uint type) { return LoadAsync(name, cookie, out id); }
        public static int CSharp_LoadBank__SWIG_7(string name, IntPtr cb, IntPtr cookie, out uint id) { return LoadAsync(name, cookie, out id); }

        // bank read from native memory
        public static int CSharp_LoadBankMemoryView__SWIG_1(IntPtr mem, uint size, out uint id, out uint type)
        {
            // type is always reported as 0.
            id = 0; type = 0;
            if (E == null || mem == IntPtr.Zero) return Fail;
            try
            {
                // The bank bytes are copied into a managed array, so the caller's buffer is not
                // needed after this returns.
                var data = new byte[size];
                Marshal.Copy(mem, data, 0, (int)size);
                var bank = Bank.Parse(data);
                E.LoadBank(bank);
                // Memory banks are not added to the name map, so a later Load by name still reads
                // the file.
                id = bank.BankId;
                Info("loaded bank " + id + " from memory");
                return Success;
            }
            catch (Exception e) { Info("bank from memory failed: " + e.Message); return Fail; }
        }

        /// <summary>
        /// Unloading does nothing to the engine, and loaded banks and the name map stay as they
        /// are.
        /// </summary>
        public static int CSharp_UnloadBank__SWIG_5(uint id, IntPtr mem) => Success;
        /// <summary>
        /// Forwards to the four-argument SWIG_5 overload, so a cookie still gets its callback.
        /// </summary>
        public static int CSharp_UnloadBank__SWIG_11(uint id, IntPtr mem, IntPtr cb, IntPtr cookie) => CSharp_UnloadBank__SWIG_5(id, mem, cb, cookie);
        public static int CSharp_UnloadBank__SWIG_3(uint id, IntPtr mem) => Success;
        public static int CSharp_UnloadBank__SWIG_5(uint id, IntPtr mem, IntPtr cb, IntPtr cookie)
        {
            // Reports a completed unload with Result 1, the Success code, for any non-zero cookie.
            if (cookie != IntPtr.Zero) lock (pending) pending.Add(new Callback { Type = CbBank, Cookie = (int)cookie, BankId = id, Result = Success });
            return Success;
        }
        /// <summary>
        /// Prepare and clear calls are accepted and do nothing.
        /// </summary>
        public static int CSharp_PrepareBank__SWIG_3(int op, uint id) => Success;
        public static int CSharp_ClearBanks() => Success;
        public static int CSharp_ClearPreparedEvents() => Success;

        // events

        // posts one event; callbacks only when both callback and cookie are given
        static uint Post(uint ev, ulong go, uint flags, IntPtr cb, IntPtr cookie, string name = null)
        {
            // Returns playing id 0 when the engine is not running.
            if (E == null) return 0;
            // If either pointer is null, flags and cookie are both passed as 0, so no callbacks
            // are requested for this post.
            bool notify = cb != IntPtr.Zero && cookie != IntPtr.Zero;
            uint id = E.PostEvent(ev, go, notify ? flags : 0u, notify ? (int)cookie : 0);
            if (DebugLog) Dbg("post " + (name ?? ev.ToString()) + " go " + go + " -> " + id);
            return id;
        }
        /// <summary>
        /// Every overload ignores the extension arrays, their counts and the requested playing id.
        /// </summary>
        public static uint CSharp_PostEvent__SWIG_0(uint ev, ulong go, uint flags, IntPtr cb, IntPtr cookie, uint nExt, IntPtr ext, uint pid) => Post(ev, go, flags, cb, cookie);
        public static uint CSharp_PostEvent__SWIG_1(uint ev, ulong go, uint flags, IntPtr cb, IntPtr cookie, uint nExt, IntPtr ext) => Post(ev, go, flags, cb, cookie);
        public static uint CSharp_PostEvent__SWIG_2(uint ev, ulong go, uint flags, IntPtr cb, IntPtr cookie, uint nExt) => Post(ev, go, flags, cb, cookie);
        public static uint CSharp_PostEvent__SWIG_3(uint ev, ulong go, uint flags, IntPtr cb, IntPtr cookie) => Post(ev, go, flags, cb, cookie);
        public static uint CSharp_PostEvent__SWIG_2(uint ev, ulong go, uint flags, IntPtr cb, IntPtr cookie) => Post(ev, go, flags, cb, cookie);
        public static uint CSharp_PostEvent__SWIG_3(uint ev, ulong go) => Post(ev, go, 0, IntPtr.Zero, IntPtr.Zero);
        // compat: by string
        public static uint CSharp_PostEvent__SWIG_6(string ev, ulong go, uint flags, IntPtr cb, IntPtr cookie) => Post(Engine.Hash(ev), go, flags, cb, cookie, ev);
        /// <summary>
        /// String names are hashed with Engine.Hash, and the name is kept only for the debug log.
        /// </summary>
        public static uint CSharp_PostEvent__SWIG_7(string ev, ulong go) => Post(Engine.Hash(ev), go, 0, IntPtr.Zero, IntPtr.Zero, ev);
        /// <summary>
        /// This overload and SWIG_10 take flags but pass 0, since no callback pointer is supplied.
        /// </summary>
        public static uint CSharp_PostEvent__SWIG_4(uint ev, ulong go, uint flags) => Post(ev, go, 0, IntPtr.Zero, IntPtr.Zero);
        public static uint CSharp_PostEvent__SWIG_5(uint ev, ulong go) => Post(ev, go, 0, IntPtr.Zero, IntPtr.Zero);
        public static uint CSharp_PostEvent__SWIG_6(string ev, ulong go, uint flags, IntPtr cb, IntPtr cookie, uint nExt, IntPtr ext, uint pid) => Post(Engine.Hash(ev), go, flags, cb, cookie, ev);
        public static uint CSharp_PostEvent__SWIG_7(string ev, ulong go, uint flags, IntPtr cb, IntPtr cookie, uint nExt, IntPtr ext) => Post(Engine.Hash(ev), go, flags, cb, cookie, ev);
        public static uint CSharp_PostEvent__SWIG_8(string ev, ulong go, uint flags, IntPtr cb, IntPtr cookie, uint nExt) => Post(Engine.Hash(ev), go, flags, cb, cookie, ev);
        public static uint CSharp_PostEvent__SWIG_9(string ev, ulong go, uint flags, IntPtr cb, IntPtr cookie) => Post(Engine.Hash(ev), go, flags, cb, cookie, ev);
        public static uint CSharp_PostEvent__SWIG_10(string ev, ulong go, uint flags) => Post(Engine.Hash(ev), go, 0, IntPtr.Zero, IntPtr.Zero, ev);
        public static uint CSharp_PostEvent__SWIG_11(string ev, ulong go) => Post(Engine.Hash(ev), go, 0, IntPtr.Zero, IntPtr.Zero, ev);
        // actions on events; the curve is ignored
        public static int CSharp_ExecuteActionOnEvent__SWIG_0(uint ev, int action, ulong go, int ms, int curve, uint pid) { if (E != null) E.ExecuteActionOnEvent(ev, action, go, ms); return Success; }
        public static int CSharp_ExecuteActionOnEvent__SWIG_1(uint ev, int action, ulong go, int ms, int curve) { if (E != null) E.ExecuteActionOnEvent(ev, action, go, ms); return Success; }
        public static int CSharp_ExecuteActionOnEvent__SWIG_2(uint ev, int action, ulong go, int ms) { if (E != null) E.ExecuteActionOnEvent(ev, action, go, ms); return Success; }
        public static int CSharp_ExecuteActionOnEvent__SWIG_3(uint ev, int action, ulong go) { if (E != null) E.ExecuteActionOnEvent(ev, action, go, 0); return Success; }
        /// <summary>
        /// Passes ulong.MaxValue, the same value the RTPC helper treats as global, in place of a
        /// game object.
        /// </summary>
        public static int CSharp_ExecuteActionOnEvent__SWIG_4(uint ev, int action) { if (E != null) E.ExecuteActionOnEvent(ev, action, ulong.MaxValue, 0); return Success; }
        public static void CSharp_StopAll__SWIG_0(ulong go)
        {
            Dbg("stopall go " + go);
            if (E != null) E.StopAll(go);
        }
        public static void CSharp_StopAll__SWIG_1()
        {
            Dbg("stopall");
            // Uses the same ulong.MaxValue target as the global RTPC calls.
            if (E != null) E.StopAll(ulong.MaxValue);
        }
        /// <summary>
        /// The fade time is passed on and the curve is ignored. SWIG_2 stops with a zero fade.
        /// </summary>
        public static void CSharp_StopPlayingID__SWIG_0(uint pid, int ms, int curve) { if (E != null) E.StopPlayingId(pid, ms); }
        public static void CSharp_StopPlayingID__SWIG_1(uint pid, int ms) { if (E != null) E.StopPlayingId(pid, ms); }
        public static void CSharp_StopPlayingID__SWIG_2(uint pid) { if (E != null) E.StopPlayingId(pid, 0); }
        /// <summary>
        /// Triggers are accepted and ignored.
        /// </summary>
        public static int CSharp_PostTrigger__SWIG_0(uint trigger, ulong go) => Success;

        public static int CSharp_SetState__SWIG_0(uint group, uint state)
        {
            Dbg("state " + group + "/" + state);
            if (E != null) E.SetState(group, state);
            return Success;
        }
        public static int CSharp_SetState__SWIG_1(string group, string state)
        {
            Dbg("state " + group + "/" + state);
            // Hashes both names, so this sets the same state as the numeric overload.
            if (E != null) E.SetState(Engine.Hash(group), Engine.Hash(state));
            return Success;
        }
        /// <summary>switch value for a group on a game object</summary>
        public static int CSharp_SetSwitch__SWIG_0(uint group, uint value, ulong go) { if (E != null) E.SetSwitch(group, value, go); return Success; }
        /// <summary>
        /// Hashes both strings, matching the IDs the numeric overload receives.
        /// </summary>
        public static int CSharp_SetSwitch__SWIG_1(string group, string value, ulong go) { if (E != null) E.SetSwitch(Engine.Hash(group), Engine.Hash(value), go); return Success; }

        // RTPC: GameObj = on a game object, AK_INVALID_GAME_OBJECT = global
        static void Rtpc(uint id, float v, ulong go)
        {
            if (E == null) return;
            // The value is applied before the log check, so the early return below only skips
            // logging.
            E.SetRtpc(id, v, go);
            // log global changes only when they move by half a unit or more
            if (DebugLog && go == ulong.MaxValue) { float prev; lock (lastRtpc) { if (lastRtpc.TryGetValue(id, out prev) && Math.Abs(prev - v) < 0.5f) return; lastRtpc[id] = v; } Dbg("rtpc " + id + " = " + v); }
        }
        /// <summary>
        /// Fade time, curve and bypass are ignored, and the value is set at once. For example,
        /// after 1.0 is logged, 1.3 is neither logged nor recorded (0.3 &lt; 0.5), and then 1.6 is
        /// logged because it differs from 1.0 by 0.6.
        /// </summary>
        public static int CSharp_SetRTPCValue__SWIG_0(uint id, float v, ulong go, int ms, int curve, bool bypass) { Rtpc(id, v, go); return Success; }
        public static int CSharp_SetRTPCValue__SWIG_1(uint id, float v, ulong go, int ms, int curve) { Rtpc(id, v, go); return Success; }
        public static int CSharp_SetRTPCValue__SWIG_2(uint id, float v, ulong go, int ms) { Rtpc(id, v, go); return Success; }
        public static int CSharp_SetRTPCValue__SWIG_3(uint id, float v, ulong go) { Rtpc(id, v, go); return Success; }
        /// <summary>
        /// Overloads without a game object set the value globally, with ulong.MaxValue.
        /// </summary>
        public static int CSharp_SetRTPCValue__SWIG_4(uint id, float v) { Rtpc(id, v, ulong.MaxValue); return Success; }
        public static int CSharp_SetRTPCValue__SWIG_8(string id, float v, ulong go) { Rtpc(Engine.Hash(id), v, go); return Success; }
        public static int CSharp_SetRTPCValue__SWIG_9(string id, float v) { Rtpc(Engine.Hash(id), v, ulong.MaxValue); return Success; }

        /// <summary>
        /// Reset goes to the engine with the object, or with ulong.MaxValue when none is given.
        /// </summary>
        public static int CSharp_ResetRTPCValue__SWIG_3(uint id, ulong go) { if (E != null) E.ResetRtpc(id, go); return Success; }
        public static int CSharp_ResetRTPCValue__SWIG_4(uint id) { if (E != null) E.ResetRtpc(id, ulong.MaxValue); return Success; }

        /// <summary>
        /// Registration is not tracked, so any id can be used without registering it.
        /// </summary>
        public static int CSharp_RegisterGameObjInternal(ulong go) => Success;
        public static int CSharp_RegisterGameObjInternal_WithName(ulong go, string name) => Success;
        public static int CSharp_UnregisterGameObjInternal(ulong go)
        {
            Dbg("unregister go " + go);
            // Unlike registration, unregistering reaches the engine.
            if (E != null) E.UnregisterGameObj(go);
            return Success;
        }
        // 3D position: position, front and top vectors
        public static int CSharp_SetObjectPosition(ulong go, float x, float y, float z, float fx, float fy, float fz, float tx, float ty, float tz) { if (E != null) E.SetPosition(go, x, y, z, fx, fy, fz, tx, ty, tz); return Success; }
        /// <summary>
        /// Unpacks the Unity vectors into the same nine-float call.
        /// </summary>
        public static int CSharp_SetObjectPosition(ulong go, UnityEngine.Vector3 p, UnityEngine.Vector3 f, UnityEngine.Vector3 u) { if (E != null) E.SetPosition(go, p.x, p.y, p.z, f.x, f.y, f.z, u.x, u.y, u.z); return Success; }
        // a single listener: the last one set wins
        public static int CSharp_AddListener(ulong emitter, ulong listener) { if (E != null) E.SetListener(listener); return Success; }
        /// <summary>
        /// Accepted and ignored, like single registration.
        /// </summary>
        public static int CSharp_UnregisterAllGameObj() => Success;
        /// <summary>
        /// Same effect as AddListener: it replaces the single listener.
        /// </summary>
        public static int CSharp_AddDefaultListener(ulong go) { if (E != null) E.SetListener(go); return Success; }
        public static int CSharp_RemoveDefaultListener(ulong go) => Success;
        /// <summary>
        /// Removing or replacing listeners changes nothing, and the listener from the last Add call
        /// stays.
        /// </summary>
        public static int CSharp_SetListeners(ulong go, ulong[] listeners, uint n) => Success;

        // Lock hands back a node list you walk via Header.pNext; the addresses
        // are indexes into a table that stays valid until Unlock
        public static int CSharp_AkCallbackSerializer_Init(IntPtr buf, uint size) => Success;
        /// <summary>
        /// The serializer needs no setup, and the buffer and size are ignored.
        /// </summary>
        public static int CSharp_AkCallbackSerializer_Init() => Success;
        public static void CSharp_AkCallbackSerializer_Term() { }
        public static void CSharp_AkCallbackSerializer_SetLocalOutput(uint level) { }
        // callback addresses handed out here, later calls resolve them again
        static readonly System.Collections.Generic.List<object> table = new System.Collections.Generic.List<object>();
        // queued callbacks, touched from other threads, lock around it
        static readonly System.Collections.Generic.List<Callback> pending = new System.Collections.Generic.List<Callback>();
        // cancelled cookies and playing ids, skipped at Lock
        static readonly System.Collections.Generic.HashSet<int> cancelledCookies = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Cancelled playing ids. Unlike the cookie set, this one is emptied when it grows large.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<uint> cancelledIds = new System.Collections.Generic.HashSet<uint>();
        // the node list handed back by Lock
        sealed class Header { public int Cookie; public int Type; public int Data; public int Next; }

        /// <summary>
        /// Builds one frame's callback list by rebuilding table from scratch. Each kept callback
        /// takes a 1-based slot and its Header the next slot, with Data holding the callback's slot
        /// and Next the following header's slot. Two callbacks give [C1, H1, C2, H2]: Lock returns
        /// 2, H1 has Data 1 and Next 4, and H2 has Data 3 and Next 0. A result of 0 means nothing
        /// was queued.
        /// </summary>
        public static IntPtr CSharp_AkCallbackSerializer_Lock()
        {
            // Handles from the previous Lock stop resolving here, even without an Unlock.
            table.Clear();
            var items = new System.Collections.Generic.List<Callback>();
            // queued completions first, then engine transitions
            lock (pending) { items.AddRange(pending); pending.Clear(); }
            // Engine callbacks are drained completely on each call.
            if (E != null) { Callback c; while (E.TryGetCallback(out c)) items.Add(c); }
            Header last = null; int first = 0;
            foreach (var c in items)
            {
                // Bank callbacks always pass. Other callbacks are dropped when either their cookie
                // or their playing id was cancelled.
                if (c.Type != CbBank && (cancelledCookies.Contains(c.Cookie) || cancelledIds.Contains(c.PlayingId))) continue;
                table.Add(c);
                // Slots start at 1, so 0 can mean null.
                int at = table.Count;
                var h = new Header { Cookie = c.Cookie, Type = (int)c.Type, Data = at };
                table.Add(h);
                int hAt = table.Count;
                // The first kept header becomes the list head, and each later header is linked
                // from the previous one.
                if (last == null) first = hAt; else last.Next = hAt;
                last = h;
            }
            return (IntPtr)first;
        }
        /// <summary>
        /// After Unlock every handle resolves to null or to a zeroed Callback.
        /// </summary>
        public static void CSharp_AkCallbackSerializer_Unlock() { table.Clear(); }

        // resolve a handed-back address, null if stale or foreign
        static Header H(IntPtr p)
        {
            // Turns a handle back into its 1-based slot. Out-of-range values and slots holding a
            // Callback both give null.
            int a = (int)p;
            if (a <= 0 || a > table.Count) return null;
            return table[a - 1] as Header;
        }
        static Callback C(IntPtr p)
        {
            int a = (int)p;
            // Returns an all-zero Callback for an out-of-range handle or a Header slot, so every
            // field accessor below then reads 0.
            return a > 0 && a <= table.Count && table[a - 1] is Callback ? (Callback)table[a - 1] : default(Callback);
        }
        // accessors mirror the serializer layout: header {pPackage, eType, data, pNext}, packages {pCookie, gameObjID}
        public static IntPtr CSharp_AkSerializedCallbackHeader_pPackage_get(IntPtr p) { var h = H(p); return h == null ? IntPtr.Zero : (IntPtr)h.Cookie; }
        public static int CSharp_AkSerializedCallbackHeader_eType_get(IntPtr p) { var h = H(p); return h == null ? 0 : h.Type; }
        /// <summary>
        /// Data is the slot of the Callback this header describes, and it is passed to the
        /// CallbackInfo accessors.
        /// </summary>
        public static IntPtr CSharp_AkSerializedCallbackHeader_GetData(IntPtr p) { var h = H(p); return h == null ? IntPtr.Zero : (IntPtr)h.Data; }
        /// <summary>
        /// A Next of 0 ends the list.
        /// </summary>
        public static IntPtr CSharp_AkSerializedCallbackHeader_pNext_get(IntPtr p) { var h = H(p); return h == null ? IntPtr.Zero : (IntPtr)h.Next; }
        public static IntPtr CSharp_AkCallbackInfo_pCookie_get(IntPtr p) { return (IntPtr)C(p).Cookie; }
        public static ulong CSharp_AkCallbackInfo_gameObjID_get(IntPtr p) { return C(p).Go; }
        public static uint CSharp_AkEventCallbackInfo_playingID_get(IntPtr p) { return C(p).PlayingId; }
        public static uint CSharp_AkEventCallbackInfo_eventID_get(IntPtr p) { return C(p).EventId; }
        public static uint CSharp_AkMusicSyncCallbackInfo_playingID_get(IntPtr p) { return C(p).PlayingId; }
        // upcasts: we only ever hand out the node, so they are identity
        public static IntPtr CSharp_AkEventCallbackInfo_SWIGUpcast(IntPtr p) { return p; }
        public static IntPtr CSharp_AkMusicSyncCallbackInfo_SWIGUpcast(IntPtr p) { return p; }
        public static IntPtr CSharp_AkMarkerCallbackInfo_SWIGUpcast(IntPtr p) { return p; }
        public static IntPtr CSharp_AkDurationCallbackInfo_SWIGUpcast(IntPtr p) { return p; }
        public static IntPtr CSharp_AkDynamicSequenceItemCallbackInfo_SWIGUpcast(IntPtr p) { return p; }
        public static IntPtr CSharp_AkMIDIEventCallbackInfo_SWIGUpcast(IntPtr p) { return p; }
        public static IntPtr CSharp_AkMusicPlaylistCallbackInfo_SWIGUpcast(IntPtr p) { return p; }
        public static uint CSharp_AkBankCallbackInfo_bankID_get(IntPtr p) { return C(p).BankId; }
        // no in-memory bank pointer is kept
        public static IntPtr CSharp_AkBankCallbackInfo_inMemoryBankPtr_get(IntPtr p) { return IntPtr.Zero; }
        /// <summary>
        /// The result is whatever Load returned, or 1 for unload callbacks.
        /// </summary>
        public static int CSharp_AkBankCallbackInfo_loadResult_get(IntPtr p) { return C(p).Result; }
        /// <summary>
        /// Always reports pool 0.
        /// </summary>
        public static int CSharp_AkBankCallbackInfo_memPoolId_get(IntPtr p) { return 0; }

        // callback cancelling
        public static void CSharp_CancelEventCallbackCookie(IntPtr cookie)
        {
            // Cookies are kept as int, the same form Callback.Cookie holds, so Lock's Contains
            // check matches them.
            cancelledCookies.Add((int)cookie);
        }
        public static void CSharp_CancelEventCallback(uint pid)
        {
            cancelledIds.Add(pid);
            // Once the set passes 4096 ids it is emptied completely, including the id just added,
            // so every earlier cancellation stops applying.
            if (cancelledIds.Count > 4096) cancelledIds.Clear();
        }
        /// <summary>
        /// Records nothing, and bank callbacks pass Lock's cancellation check regardless.
        /// </summary>
        public static void CSharp_CancelBankCallbackCookie(IntPtr cookie)
        {
        }
    }
}
