/*
 * Acts as the BepInEx plugin entry point, wiring configuration, the custom image folder, image
 * loading, a renderer sweep coroutine and Harmony hooks together. Awake runs setup once, in order:
 * the public static fields are filled first, so later calls can reach them through this class.
 * Then ImageVault loads, the sweep coroutine starts and the Hooks patches are applied. Every frame
 * afterwards, Update polls the reload hotkey and ticks ImageVault.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace TextureToolbox
{
    [BepInPlugin("com.welreto.texturetoolbox", "TextureToolbox", "2.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake, so it is null until Unity has created the plugin component.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log;
        public static Plugin Instance;
        public static ConfigEntry<bool> CompressTextures;
        /// <summary>
        /// Defaults to Point filtering, which the config text describes as the pixelated look.
        /// </summary>
        public static ConfigEntry<FilterMode> TextureFilterMode;
        /// <summary>
        /// Seconds between sweeps, defaulting to 10.
        /// </summary>
        public static ConfigEntry<float> SweepInterval;
        public static ConfigEntry<KeyboardShortcut> ReloadKey;
        /// <summary>
        /// Filled through the out parameter of FolderBootstrap.Ensure in Awake, from a folder named
        /// CustomImages under the BepInEx config path.
        /// </summary>
        public static string ImagePath;


        // property keyword -> Shader PropertyID (covers the big shaders)
        public static readonly Dictionary<string, int> SuffixProps = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase)
        {
            // "_Albedo" is the same thing as "_MainTex"
            {"maintex", Shader.PropertyToID("_MainTex")}, {"albedo", Shader.PropertyToID("_MainTex")}, {"diffuse", Shader.PropertyToID("_MainTex")},
            // URP/HDRP
            {"basemap", Shader.PropertyToID("_BaseMap")}, {"basecolor", Shader.PropertyToID("_BaseMap")},
            // "_Emissive" is the same thing as "_Emission"
            {"emissive", Shader.PropertyToID("_EmissionMap")}, {"emission", Shader.PropertyToID("_EmissionMap")},
            // Normal
            {"normal", Shader.PropertyToID("_BumpMap")}, {"normalmap", Shader.PropertyToID("_BumpMap")}, {"bump", Shader.PropertyToID("_BumpMap")},
            // Metallic / specular
            {"metallic", Shader.PropertyToID("_MetallicGlossMap")}, {"metallicgloss", Shader.PropertyToID("_MetallicGlossMap")},
            {"specular", Shader.PropertyToID("_SpecGlossMap")}, {"specgloss", Shader.PropertyToID("_SpecGlossMap")},
            // AO
            {"occlusion", Shader.PropertyToID("_OcclusionMap")}, {"ao", Shader.PropertyToID("_OcclusionMap")},
            // Height
            {"height", Shader.PropertyToID("_ParallaxMap")}, {"parallax", Shader.PropertyToID("_ParallaxMap")},
            // Detail albedo
            {"detail", Shader.PropertyToID("_DetailAlbedoMap")}, {"detailalbedo", Shader.PropertyToID("_DetailAlbedoMap")}
        };

        /// <summary>
        /// Unity calls this once when the plugin component is created, before any Update.
        /// </summary>
        void Awake()
        {
            Log = Logger; Instance = this;

            CompressTextures = Config.Bind("Performance", "CompressTextures", true,
                "Compresses images in VRAM. Greatly reduces memory usage but increases initial load time slightly.");
            TextureFilterMode = Config.Bind("Visuals", "TextureFilterMode", FilterMode.Point, 
                "Point = Pixelated/Retro. Bilinear/Trilinear = Smooth.");
            SweepInterval = Config.Bind("Performance", "SweepInterval", 10f,
                "How often (in seconds) the Janitor sweeps for unpatched renderers. Set higher for better performance.");
            ReloadKey = Config.Bind("Hotkeys", "ReloadTextures", new KeyboardShortcut(KeyCode.F10),
                "Hot-reload CustomImages (new/changed/deleted files, reapplies instantly)");

            // The long string is the help text handed to Ensure along with the folder. The
            // creation message is logged only when Ensure returns true.
            if (FolderBootstrap.Ensure(Paths.ConfigPath, "CustomImages", out ImagePath,
                "TextureToolbox — drop PNGs here.\r\n" +
                "  Name.png            = replaces texture 'Name' in its main/albedo slot\r\n" +
                "  Name_Emissive.png   = replaces it in the emission slot\r\n" +
                "  ATLAS-Name.png      = rewrites the original texture IN PLACE\r\n" +
                "                        (atlas-safe: sprites/UI keep working)\r\n" +
                "Property suffixes: _MainTex _Albedo _BaseMap _BaseColor _Emissive\r\n" +
                "  _Emission _Normal _Bump _Metallic _Specular _Occlusion _AO\r\n" +
                "  _Height _Detail (dashes in names are fine — suffix read off the end)\r\n" +
                "Hotkey: F10 reloads this folder (rebindable in TextureToolbox.cfg)\r\n"))
                Log.LogInfo("Created CustomImages folder: " + ImagePath);

            // Runs before ImageVault.ReloadAll, so the initial load comes after OptimizationCore
            // is set up.
            OptimizationCore.Init();
            ImageVault.ReloadAll();
            // The coroutine is owned by this plugin's MonoBehaviour, so Unity stops it if the
            // component's GameObject is destroyed or deactivated.
            StartCoroutine(RendererManager.FastSelfHealingSweep());

            var harmony = new Harmony("com.welreto.texturetoolbox.hooks");
            // Only the patch methods declared on Hooks are applied. A failure is caught and only
            // its message logged, so Awake still completes, with images already loaded and the
            // sweep already running.
            try { harmony.PatchAll(typeof(Hooks)); Log.LogInfo("TextureToolbox loaded!"); }
            catch (System.Exception ex) { Log.LogError("Harmony Failure: " + ex.Message); }
        }

        void Update()
        {
            // IsDown is true only on the frame the shortcut is pressed, so holding the key
            // triggers one reload.
            if (ReloadKey.Value.IsDown())
            {
                // While ImageVault reports a load in progress, a new reload is refused and only a
                // warning is logged.
                if (!ImageVault.Loading)
                {
                    Log.LogWarning($"{ReloadKey.Value.Serialize()} pressed: hot-reloading fuckass textures..");
                    ImageVault.ReloadAll();
                }
                else
                {
                    Log.LogWarning("Calm the fuck down, it's loading..");
                }
            }
            // Called every frame whether or not the hotkey was pressed.
            ImageVault.Tick();
        }
    }
}
