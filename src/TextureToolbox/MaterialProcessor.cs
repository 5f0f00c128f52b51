/*
 * For each registered texture slot of a material, decides whether to swap in a vault texture and
 * records that decision per material and slot in MatSlotToCustomTexture, where a null value means
 * the slot is left as it is. Once every slot is checked, the material is marked processed. Later
 * calls for that material then return early until those caches are cleared.
 */
using UnityEngine;

namespace TextureToolbox
{
    public static class MaterialProcessor
    {
        public static void Process(Material mat)
        {
            if (!mat) return;

            int matID = mat.GetInstanceID();
            if (OptimizationCore.ProcessedMaterialIDs.Contains(matID)) return;

            foreach (var kv in OptimizationCore.TextureSlots)
            {
                int slotID = kv.Key;
                if (!mat.HasProperty(slotID)) continue;

                Texture orig = mat.GetTexture(slotID);
                if (!orig) continue;

                long key = ((long)matID << 32) | (uint)slotID;

                // The SetTexture hook may have filled this entry already; a cached texture is
                // reapplied, a null skips the slot.
                if (OptimizationCore.MatSlotToCustomTexture.TryGetValue(key, out var cachedTex))
                {
                    if (cachedTex != null) ApplyTextureToMaterial(mat, slotID, cachedTex);
                    continue;
                }

                // Registering first lets an atlas entry rewrite the original before the match,
                // which is why atlas matches need no swap.
                ImageVault.RegisterLive(orig);

                if (ImageVault.TryMatch(orig, slotID, out var entry))
                {
                    // Atlas files rewrite the original in place — the Texture2D object
                    // (and therefore the ID cached here) never changes, so never swap.
                    if (entry.Atlas)
                    {
                        OptimizationCore.MatSlotToCustomTexture[key] = null;
                        continue;
                    }
                    ApplyTextureToMaterial(mat, slotID, entry.Tex);
                    OptimizationCore.MatSlotToCustomTexture[key] = entry.Tex;
                }
                else
                {
                    OptimizationCore.MatSlotToCustomTexture[key] = null;
                }
            }

            OptimizationCore.ProcessedMaterialIDs.Add(matID);
        }

        private static void ApplyTextureToMaterial(Material mat, int slotID, Texture2D tex)
        {
            mat.SetTexture(slotID, tex);
            if (OptimizationCore.EmissionSlots.Contains(slotID))
            {
                mat.EnableKeyword("_EMISSION");
                // Clearing EmissiveIsBlack keeps Unity from treating the new emission map as black
                // for global illumination.
                mat.globalIlluminationFlags &= ~MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            }
            else if (OptimizationCore.NormalSlots.Contains(slotID))
            {
                mat.EnableKeyword("_NORMALMAP");
            }
        }
    }
}
