/*
 * Patches Unity entry points with Harmony so game textures are swapped for vault images as they
 * appear. Instantiate postfixes walk the spawned object's renderers, and the SetTexture and
 * mainTexture prefixes replace the value before the material stores it. Renderer material setters
 * hand new materials to MaterialProcessor, while the CanvasRenderer, Resources.Load and
 * AssetBundle.LoadAsset hooks catch textures that never pass through a material. Each texture that
 * reaches a swap is first given to ImageVault.RegisterLive, so atlas entries get rewritten in
 * place instead of swapped.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TextureToolbox
{
    internal static class Hooks
    {
        /// <summary>
        /// Scratch list reused on every spawn to avoid allocating; ProcessSpawn clears it after use
        /// so it keeps no renderer references.
        /// </summary>
        private static readonly List<Renderer> _rendererBuffer = new List<Renderer>(128);

        [HarmonyPatch(typeof(UnityEngine.Object), "Instantiate", new Type[] { typeof(UnityEngine.Object) })]
        [HarmonyPostfix]
        public static void InstantiateObject(UnityEngine.Object __result) => ProcessSpawn(__result);

        [HarmonyPatch(typeof(UnityEngine.Object), "Instantiate",
            new Type[] { typeof(UnityEngine.Object), typeof(Transform) })]
        [HarmonyPostfix]
        public static void InstantiateWithParent(UnityEngine.Object __result) => ProcessSpawn(__result);

        [HarmonyPatch(typeof(UnityEngine.Object), "Instantiate",
            new Type[] { typeof(UnityEngine.Object), typeof(Transform), typeof(bool) })]
        [HarmonyPostfix]
        public static void InstantiateWithParentAndSpace(UnityEngine.Object __result) => ProcessSpawn(__result);

        [HarmonyPatch(typeof(UnityEngine.Object), "Instantiate",
            new Type[] { typeof(UnityEngine.Object), typeof(Vector3), typeof(Quaternion) })]
        [HarmonyPostfix]
        public static void InstantiateAtPose(UnityEngine.Object __result) => ProcessSpawn(__result);

        [HarmonyPatch(typeof(UnityEngine.Object), "Instantiate",
            new Type[] { typeof(UnityEngine.Object), typeof(Vector3), typeof(Quaternion), typeof(Transform) })]
        [HarmonyPostfix]
        public static void InstantiateAtPoseWithParent(UnityEngine.Object __result) => ProcessSpawn(__result);

        private static void ProcessSpawn(UnityEngine.Object result)
        {
            // With an empty vault there is nothing to swap, so spawns skip the child walk.
            if (result == null || ImageVault.Count == 0) return;

            GameObject go = result as GameObject;
            // Instantiating a component returns the cloned component, so its GameObject is used
            // instead.
            if (go == null && result is Component comp) go = comp.gameObject;
            if (go == null) return;

            // Passing true includes inactive children, so renderers that are switched on later are
            // handled now.
            go.GetComponentsInChildren(true, _rendererBuffer);
            for (int i = 0; i < _rendererBuffer.Count; i++)
                RendererHandler.Process(_rendererBuffer[i]);
            _rendererBuffer.Clear();
        }

        [HarmonyPatch(typeof(Material), "SetTexture", new Type[] { typeof(int), typeof(Texture) })]
        [HarmonyPrefix]
        public static void SetTextureInt(Material __instance, int nameID, ref Texture value)
        {
            // Our own custom textures must never be swapped
            if (value == null || OptimizationCore.CustomTextureIDs.Contains(value.GetInstanceID())) return;

            ImageVault.RegisterLive(value);

            // Material instance ID in the high 32 bits, slot in the low; the uint cast keeps a
            // negative nameID from sign-extending, e.g. nameID -1 fills only the low bits with
            // 0xFFFFFFFF.
            long key = ((long)__instance.GetInstanceID() << 32) | (uint)nameID;
            if (ImageVault.TryMatch(value, nameID, out var entry))
            {
                if (entry.Atlas) return;  // atlas files rewrite the original in place
                value = entry.Tex;
                // Caching the swap lets MaterialProcessor reapply it later without a vault lookup.
                OptimizationCore.MatSlotToCustomTexture[key] = entry.Tex;
                HandleKeywords(__instance, nameID);
            }
        }

        /// <summary>
        /// The name becomes a property ID, so string and int calls share one key and one match
        /// path.
        /// </summary>
        [HarmonyPatch(typeof(Material), "SetTexture", new Type[] { typeof(string), typeof(Texture) })]
        [HarmonyPrefix]
        public static void SetTextureString(Material __instance, string name, ref Texture value)
            => SetTextureInt(__instance, Shader.PropertyToID(name), ref value);

        /// <summary>
        /// Assigning mainTexture is handled as a _MainTex SetTexture call.
        /// </summary>
        [HarmonyPatch(typeof(Material), nameof(Material.mainTexture), MethodType.Setter)]
        [HarmonyPrefix]
        public static void MainTextureSetter(Material __instance, ref Texture value)
            => SetTextureInt(__instance, Shader.PropertyToID("_MainTex"), ref value);

        /// <summary>
        /// Emission is checked first, so a slot in both sets gets only _EMISSION; any other slot
        /// enables nothing.
        /// </summary>
        private static void HandleKeywords(Material mat, int slotID)
        {
            if (OptimizationCore.EmissionSlots.Contains(slotID)) mat.EnableKeyword("_EMISSION");
            else if (OptimizationCore.NormalSlots.Contains(slotID)) mat.EnableKeyword("_NORMALMAP");
        }

        [HarmonyPatch(typeof(Renderer), nameof(Renderer.material), MethodType.Setter)]
        [HarmonyPostfix]
        public static void SetMaterial(Material value) { if (value) MaterialProcessor.Process(value); }

        [HarmonyPatch(typeof(Renderer), nameof(Renderer.sharedMaterial), MethodType.Setter)]
        [HarmonyPostfix]
        public static void SetSharedMaterial(Material value) { if (value) MaterialProcessor.Process(value); }

        [HarmonyPatch(typeof(Renderer), nameof(Renderer.materials), MethodType.Setter)]
        [HarmonyPostfix]
        public static void SetMaterials(Material[] value)
        {
            // A null array has nothing to walk; null elements are skipped inside the loop.
            if (value == null) return;
            for (int i = 0; i < value.Length; i++) if (value[i]) MaterialProcessor.Process(value[i]);
        }

        [HarmonyPatch(typeof(Renderer), nameof(Renderer.sharedMaterials), MethodType.Setter)]
        [HarmonyPostfix]
        public static void SetSharedMaterials(Material[] value)
        {
            if (value == null) return;
            for (int i = 0; i < value.Length; i++) if (value[i]) MaterialProcessor.Process(value[i]);
        }

        // UI path: images built from sprite atlases are NOT game materials — their
        // atlas texture arrives via CanvasRenderer.SetTexture. Swap there too.
        [HarmonyPatch(typeof(CanvasRenderer), "SetTexture")]
        [HarmonyPrefix]
        public static void SetUITexture(ref Texture texture)
        {
            // UI textures carry no shader slot, so the slotless TryMatch tries _MainTex, then
            // _BaseMap.
            if (texture == null) return;
            ImageVault.RegisterLive(texture);
            if (ImageVault.TryMatch(texture, out var e) && !e.Atlas) texture = e.Tex;
        }

        /// <summary>
        /// Targets the (string, Type) overload; replacing __result makes the caller receive the
        /// vault texture.
        /// </summary>
        [HarmonyPatch(typeof(UnityEngine.Resources), "Load", new Type[] { typeof(string), typeof(Type) })]
        [HarmonyPostfix]
        public static void ResourcesLoad(ref UnityEngine.Object __result)
        {
            if (__result is Texture tex)
            {
                ImageVault.RegisterLive(tex);
                if (ImageVault.TryMatch(tex, out var e) && !e.Atlas) __result = e.Tex;
            }
        }

        /// <summary>
        /// Same rewrite as ResourcesLoad, for bundle assets loaded by name and type.
        /// </summary>
        [HarmonyPatch(typeof(UnityEngine.AssetBundle), "LoadAsset", new Type[] { typeof(string), typeof(Type) })]
        [HarmonyPostfix]
        public static void AssetBundleLoad(ref UnityEngine.Object __result)
        {
            if (__result is Texture tex)
            {
                ImageVault.RegisterLive(tex);
                if (ImageVault.TryMatch(tex, out var e) && !e.Atlas) __result = e.Tex;
            }
        }
    }
}
