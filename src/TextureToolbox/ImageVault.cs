// ImageVault.cs — custom texture library.
//   * Every slot a material supports is replaced (albedo, emission, normal…).
//   * Atlas textures (file name starts with "ATLAS-") are rewritten in place on the
//     original asset instead of being swapped — safe for shared UI/icon atlases.
//   * Files are read on a background thread; decoding and uploads (Texture2D creation,
//     Compress, Apply) stay on the main thread, time-sliced under a per-frame budget.
//   * No whole-asset enumeration: atlases are caught at the moment the game loads them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace TextureToolbox
{
    /// <summary>
    /// All members besides ReloadAll's background task are meant for the main thread; _byKey is
    /// read by the task while Tick writes it, so both take a lock on it for that.
    /// </summary>
    public static class ImageVault
    {
        public class Entry
        {
            public string Name;          // base name (suffix removed) — display + fallback match key
            public string RawName;       // name as it appears in-game (compared if suffixed Name misses)
            public int PropId;           // target shader property ID
            public bool Atlas;           // file name started with "ATLAS-" → rewrite in place
            public Texture2D Tex;
            public byte[] Bytes;
            public DateTime Stamp;
        }

        /// <summary>
        /// Each file is stored under "baseName|propId" and, when different, also under
        /// "rawName|propId", so one Entry can appear twice in this map.
        /// </summary>
        private static Dictionary<string, Entry> _byKey = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        // Live + not-yet-matched originals, name-keyed. Lets an atlas that streams in
        // *after* the scan was already matched still get rewritten in place.
        private static readonly Dictionary<string, List<Texture>> _liveByName =
            new Dictionary<string, List<Texture>>(StringComparer.OrdinalIgnoreCase);
        // Instance IDs we've already rewritten in place, so Load hook + apply-pass don't double up.
        private static readonly HashSet<int> _atlasApplied = new HashSet<int>();

        /// <summary>
        /// Filled by the background scan, drained by Tick on the main thread; ConcurrentQueue is
        /// the only cross-thread handoff.
        /// </summary>
        private static readonly ConcurrentQueue<(string path, byte[] bytes)> _decodeQueue =
            new ConcurrentQueue<(string, byte[])>();
        private static readonly HashSet<string> _seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> _dropScratch = new List<string>(16);
        /// <summary>
        /// Starts true so Loading is false before the first ReloadAll.
        /// </summary>
        private static bool _diskDone = true;
        // Set by ReloadAll and cleared by FinishReload, so every reload is finalized once.
        private static bool _finishPending;
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");

        // true while the background scan or the main-thread upload queue still has work.
        public static bool Loading => !_diskDone || !_decodeQueue.IsEmpty;
        public static int Count => _byKey.Count;

        // "ATLAS-" (or "ATLAS_", any case) marks in-place atlas rewrite. A trailing "_<suffix>"
        // picks the shader slot — without it, the name defaults to _MainTex.
        private static bool ParseFileName(string fileName, out string baseName, out string rawName, out int propId, out bool atlas)
        {
            string core = Path.GetFileNameWithoutExtension(fileName);
            atlas = false;

            // Both prefixes are six characters long, which is why Substring(6) strips either one.
            if (core.StartsWith("ATLAS-", StringComparison.OrdinalIgnoreCase)
                || core.StartsWith("ATLAS_", StringComparison.OrdinalIgnoreCase))
            {
                atlas = true;
                core = core.Substring(6);
            }

            rawName = core.Trim();
            propId = MainTexId;
            // u > 0 keeps a leading underscore from being read as a suffix; u < Length - 1 rejects
            // a trailing underscore. "Rock_normal" with a known suffix gives base "Rock"; an
            // unknown suffix leaves the whole name as base and targets _MainTex.
            int u = core.LastIndexOf('_');
            if (u > 0 && u < core.Length - 1)
            {
                string suf = core.Substring(u + 1);
                if (Plugin.SuffixProps.TryGetValue(suf, out int slotProp))
                {
                    propId = slotProp;
                    core = core.Substring(0, u);
                }
            }
            baseName = core.Trim();

            // A name that is only a prefix or only a suffix gives an empty base and the file is
            // skipped.
            return baseName.Length > 0;
        }

        // Full rescan. Disk I/O runs in the background; the main thread only
        // decodes and uploads, so frames never stall on file reads.
        public static void ReloadAll()
        {
            _diskDone = false;
            _finishPending = true;
            string dir = Plugin.ImagePath;

            Task.Run(() =>
            {
                // Reads every file on this thread, so UnityEngine calls must not be added inside
                // Task.Run.
                var loaded = new List<(string path, byte[] bytes, DateTime stamp)>();
                try
                {
                    string[] files = Directory.GetFiles(dir, "*.png", SearchOption.AllDirectories);
                    foreach (string f in files)
                    {
                        try
                        {
                            loaded.Add((f, File.ReadAllBytes(f), File.GetLastWriteTimeUtc(f)));
                        }
                        catch (Exception ex) { Plugin.Log.LogWarning($"CustomImages: read failed for {f}: {ex.Message}"); }
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"CustomImages: scan failed: {ex.Message}"); }

                // Cleared before adding new keys, so keys from files deleted since the last scan
                // are dropped by FinishReload.
                _seenKeys.Clear();
                foreach (var l in loaded)
                {
                    if (!ParseFileName(Path.GetFileName(l.path), out string baseName, out string raw, out int pid, out bool atlas)) continue;
                    string key = baseName + "|" + pid;
                    _seenKeys.Add(key);
                    // The raw key is marked seen too, since Tick may have stored the same entry
                    // under it.
                    _seenKeys.Add(raw + "|" + pid);

                    // Unchanged since last load → keep the existing Texture2D/GPU memory.
                    lock (_byKey)
                        if (_byKey.TryGetValue(key, out var ent) && ent.Stamp == l.stamp && ent.Tex != null) continue;
                    _decodeQueue.Enqueue((l.path, l.bytes));
                }
                // Set only after every enqueue, so Tick cannot finalize while files are still
                // being queued.
                _diskDone = true;
            });
        }

        // Main thread, time-sliced. Finalizes once background scan AND queue are done.
        public static void Tick()
        {
            // A reload still waiting to be finalized goes on with an empty queue, so a scan that
            // queues nothing still prunes removed files.
            if (_decodeQueue.IsEmpty && !_finishPending) return;
            var sw = Stopwatch.StartNew();
            // Roughly 5 ms per frame; a single large image can still exceed it because the check
            // runs only between items.
            while (sw.ElapsedMilliseconds < 5 && _decodeQueue.TryDequeue(out var item))
            {
                if (!ParseFileName(Path.GetFileName(item.path), out string baseName, out string raw, out int pid, out bool atlas))
                    continue;
                try
                {
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    // A failed decode keeps the old entry, but its key is already in _seenKeys so
                    // it is not dropped either.
                    if (!tex.LoadImage(item.bytes)) { UnityEngine.Object.Destroy(tex); continue; }
                    tex.name = baseName + (atlas ? " [atlas]" : "");
                    tex.filterMode = Plugin.TextureFilterMode.Value;
                    // Compress BEFORE Apply: one GPU upload, not two. No-op after Apply (non-readable).
                    if (Plugin.CompressTextures.Value) tex.Compress(false);
                    tex.Apply(true, true);
                    // Registered so the SetTexture hook recognizes this texture as ours and does
                    // not try to swap it again.
                    OptimizationCore.CustomTextureIDs.Add(tex.GetInstanceID());

                    string key = baseName + "|" + pid;
                    var entry = new Entry
                    {
                        Name = baseName,
                        RawName = raw,
                        PropId = pid,
                        Atlas = atlas,
                        Tex = tex,
                        Bytes = item.bytes,
                        Stamp = File.GetLastWriteTimeUtc(item.path)
                    };
                    // The old texture is destroyed after the new entry is built, so materials
                    // still holding it are repaired by the sweep FinishReload triggers.
                    if (_byKey.TryGetValue(key, out var old) && old.Tex != null)
                        UnityEngine.Object.Destroy(old.Tex);
                    lock (_byKey) _byKey[key] = entry;
                    string rawKey = raw + "|" + pid;
                    if (!string.Equals(rawKey, key, StringComparison.OrdinalIgnoreCase))
                        lock (_byKey) _byKey[rawKey] = entry;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"CustomImages: decode failed {item.path}: {ex.Message}");
                }
            }

            if (_diskDone && _decodeQueue.IsEmpty) FinishReload();
        }

        /// <summary>
        /// Guards against re-entry if something FinishReload calls reaches Tick again.
        /// </summary>
        private static bool _finishing;
        private static void FinishReload()
        {
            if (_finishing) return;
            _finishing = true;
            _finishPending = false;

            _dropScratch.Clear();
            foreach (var kv in _byKey)
                if (!_seenKeys.Contains(kv.Key)) _dropScratch.Add(kv.Key);
            // Keys are collected first because removing from _byKey while enumerating it would
            // throw.
            for (int i = 0; i < _dropScratch.Count; i++)
            {
                if (_byKey.TryGetValue(_dropScratch[i], out var gone))
                {
                    // An entry stored under both keys is shared, so its texture is destroyed once
                    // and the second key finds Tex already null.
                    if (gone.Tex != null)
                    {
                        OptimizationCore.CustomTextureIDs.Remove(gone.Tex.GetInstanceID());
                        UnityEngine.Object.Destroy(gone.Tex);
                        gone.Tex = null;
                    }
                    _byKey.Remove(_dropScratch[i]);
                }
            }

            // Atlas files might have arrived AFTER their target was already seen live —
            // rewrite those originals in place now that files are ready.
            ApplyPendingAtlases();

            // Caches hold references to textures that may have just been destroyed or replaced;
            // clearing them and sweeping rebinds every material.
            OptimizationCore.ProcessedMaterialIDs.Clear();
            OptimizationCore.MatSlotToCustomTexture.Clear();
            OptimizationCore.TextureIDToCustomTexture.Clear();
            RendererManager.TriggerImmediateSweep();
            Plugin.Log.LogMessage($"Texture vault: {_byKey.Count} textures ready.");
            _finishing = false;
        }

        // ---------- live-texture watch (atlas rewrite + late swap) ----------
        public static void RegisterLive(Texture orig)
        {
            if (orig == null) return;
            string cn = OptimizationCore.CleanName(orig.name);
            // Keyed by CleanName so "X (Instance)" and "X" share one list.
            if (!_liveByName.TryGetValue(cn, out var list))
            {
                list = new List<Texture>(2);
                _liveByName[cn] = list;
            }
            // Contains is a linear scan; lists stay small because they are keyed by name.
            if (!list.Contains(orig)) list.Add(orig);

            TryApplyAtlasTo(orig, cn);
        }

        // Slot match — used where the texture's shader property ID is already
        // known (Material.SetTexture hooks). _MainTex and _BaseMap fall back to each other.
        public static bool TryMatch(Texture orig, int slotId, out Entry e)
        {
            e = null;
            if (orig == null || _byKey.Count == 0) return false;
            string cn = OptimizationCore.CleanName(orig.name);
            if (_byKey.TryGetValue(cn + "|" + slotId, out e)) return true;
            // A _MainTex file also matches a _BaseMap slot and the reverse, so one file works for
            // either shader convention.
            if (slotId == MainTexId || slotId == BaseMapId)
            {
                if (_byKey.TryGetValue(cn + "|" + MainTexId, out e)) return true;
                if (_byKey.TryGetValue(cn + "|" + BaseMapId, out e)) return true;
            }
            return false;
        }

        // Fallback when the slot is unknown (UI, bundles, nulls). Prefers the _MainTex slot.
        public static bool TryMatch(Texture orig, out Entry e)
        {
            e = null;
            if (orig == null) return false;
            string cn = OptimizationCore.CleanName(orig.name);
            if (_byKey.TryGetValue(cn + "|" + MainTexId, out e)) return true;
            if (_byKey.TryGetValue(cn + "|" + BaseMapId, out e)) return true;
            return false;
        }

        private static void TryApplyAtlasTo(Texture orig, string cleanName)
        {
            int id = orig.GetInstanceID();
            // Each live texture is rewritten at most once per scene, even across reloads, until
            // OnSceneUnload clears this set.
            if (_atlasApplied.Contains(id)) return;

            foreach (var kv in _byKey)
            {
                Entry e = kv.Value;
                if (!e.Atlas) continue;
                // The slot of a live texture is unknown, so only a main-slot file matches its base name.
                if (((e.PropId != MainTexId && e.PropId != BaseMapId) || !string.Equals(e.Name, cleanName, StringComparison.OrdinalIgnoreCase))
                    && !string.Equals(e.RawName, cleanName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only Texture2D can be rewritten; other texture types are left untouched.
                if (!(orig is Texture2D t2)) continue;
                try
                {
                    // LoadImage rewrites the bitmap in place and Apply re-uploads to the SAME texture ID,
                    // so every material already pointing at it sees the new art without any re-binding.
                    t2.LoadImage(e.Bytes);
                    t2.Apply(true, false);
                    _atlasApplied.Add(id);
                    Plugin.Log.LogInfo($"ATLAS '{e.Name}' rewritten in place on texture id {id} ({t2.width}x{t2.height}).");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"ATLAS '{e.Name}' in-place failed: {ex.Message} — falling back to slot swap.");
                }
            }
        }

        private static void ApplyPendingAtlases()
        {
            // Walks backwards so destroyed textures can be removed from the list while iterating.
            foreach (var kv in _liveByName)
            {
                for (int i = kv.Value.Count - 1; i >= 0; i--)
                {
                    Texture live = kv.Value[i];
                    if (live == null) { kv.Value.RemoveAt(i); continue; }
                    TryApplyAtlasTo(live, kv.Key);
                }
            }
        }

        public static void OnSceneUnload()
        {
            _liveByName.Clear();
            _atlasApplied.Clear();
        }
    }
}
