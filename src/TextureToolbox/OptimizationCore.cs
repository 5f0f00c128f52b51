// OptimizationCore.cs — shared cache + slot tables + scene hygiene.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TextureToolbox
{
    public static class OptimizationCore
    {
        // Every shader property the pipeline can target.
        public static readonly Dictionary<int, string> TextureSlots = new Dictionary<int, string>();
        /// <summary>
        /// Slot IDs whose swap also enables _EMISSION; NormalSlots does the same with _NORMALMAP.
        /// </summary>
        public static readonly HashSet<int> EmissionSlots = new HashSet<int>();
        public static readonly HashSet<int> NormalSlots = new HashSet<int>();

        /// <summary>
        /// Materials already walked by MaterialProcessor; cleared on scene load, when a vault
        /// reload finishes and by ClearAllCaches, so every material gets examined again.
        /// </summary>
        public static readonly HashSet<int> ProcessedMaterialIDs = new HashSet<int>();

        // Composite key: (matID << 32) | slotID.
        public static readonly Dictionary<long, Texture2D> MatSlotToCustomTexture = new Dictionary<long, Texture2D>();

        public static readonly Dictionary<int, Texture2D> TextureIDToCustomTexture = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Instance IDs of textures the vault creates; the SetTexture prefix skips any value in
        /// this set.
        /// </summary>
        public static readonly HashSet<int> CustomTextureIDs = new HashSet<int>();

        /// <summary>
        /// Must run before any processing: TextureSlots starts empty, so until then
        /// MaterialProcessor has no slots to walk.
        /// </summary>
        public static void Init()
        {
            RegisterSlot("_MainTex");
            RegisterSlot("_BaseMap");
            EmissionSlots.Add(RegisterSlot("_EmissionMap"));
            EmissionSlots.Add(RegisterSlot("_EmissionTex"));
            NormalSlots.Add(RegisterSlot("_BumpMap"));
            RegisterSlot("_DetailAlbedoMap");
            RegisterSlot("_MetallicGlossMap");
            RegisterSlot("_SpecGlossMap");
            RegisterSlot("_OcclusionMap");
            RegisterSlot("_ParallaxMap");

            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        // Centralized so adding a slot later only requires editing one call site.
        private static int RegisterSlot(string name)
        {
            int propId = Shader.PropertyToID(name);
            TextureSlots[propId] = name;
            return propId;
        }

        /// <summary>
        /// Resets the per-material caches and the vault's live-texture lists, then requests an
        /// immediate sweep so the new scene's renderers are processed without waiting a full
        /// interval.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ProcessedMaterialIDs.Clear();
            MatSlotToCustomTexture.Clear();
            ImageVault.OnSceneUnload();
            RendererManager.TriggerImmediateSweep();
        }

        public static void ClearAllCaches()
        {
            ProcessedMaterialIDs.Clear();
            MatSlotToCustomTexture.Clear();
            TextureIDToCustomTexture.Clear();
            CustomTextureIDs.Clear();
        }

        /// <summary>
        /// Strips one trailing instance suffix, spaced form first: "Rock (Instance)" and
        /// "Rock(Instance)" both give "Rock"; checked in the other order, the first would leave
        /// "Rock " with a trailing space.
        /// </summary>
        public static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            if (name.EndsWith(" (Instance)")) return name.Substring(0, name.Length - " (Instance)".Length);
            if (name.EndsWith("(Instance)")) return name.Substring(0, name.Length - "(Instance)".Length);
            return name;
        }
    }
}
