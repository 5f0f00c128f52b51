// PluginTests.cs — one test for each thing the plug-in does, through the plug-in as Game loads it,
// and the rules those rest on. Each test uses texture names of its own.
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TextureToolbox;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// Checks the plug-in's behavior through the engine calls a game makes, all against the single
/// plug-in, image folder and vault that Game sets up once for the whole run, so state left by one
/// test stays visible to the others. Game.AddImages writes PNG headers and reloads without running
/// a frame, which tells a swap made by a hook apart from one made by the periodic sweep. A width of
/// 4 means the game's own texture was kept; any other width came from a file.
/// </summary>
public class PluginTests
{
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
    private static readonly int BumpMap = Shader.PropertyToID("_BumpMap");

    /// <summary>
    /// Touching Game runs its static constructor once per run, before any test body.
    /// </summary>
    public PluginTests() => Game.Start();

    [Fact]
    public void LoadingCreatesTheFolderBindsTheSettingsAndAppliesTheHooks()
    {
        Assert.Equal(Path.Combine(Paths.ConfigPath, "CustomImages"), Plugin.ImagePath);
        Assert.Contains("drop PNGs here", File.ReadAllText(Path.Combine(Plugin.ImagePath, "README.txt")));
        Assert.Contains("Created CustomImages folder: " + Plugin.ImagePath, Game.Log);
        Assert.Contains("TextureToolbox loaded!", Game.Log);
        Assert.DoesNotContain("Harmony Failure", Game.Log);
        // The expected count equals the engine members marked NoInlining: five Instantiate
        // overloads, two SetTexture overloads, mainTexture, four renderer setters,
        // CanvasRenderer.SetTexture, Resources.Load and AssetBundle.LoadAsset.
        Assert.Equal(15, Harmony.GetAllPatchedMethods().Count());

        // Three settings come from the .cfg file; the missing one is written there with its default.
        Assert.False(Plugin.CompressTextures.Value);
        Assert.Equal(0.5f, Plugin.SweepInterval.Value);
        Assert.Equal(FilterMode.Trilinear, Plugin.TextureFilterMode.Value);
        Assert.Equal(KeyCode.F10, Plugin.ReloadKey.Value.MainKey);
        Assert.Contains("ReloadTextures = F10", File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.welreto.texturetoolbox.cfg")));
    }

    [Fact]
    public void FolderBootstrap_FallsBackToPluginsAndNeverOverwritesAReadme()
    {
        string parent = Path.Combine(Paths.GameRootPath, "Blocked");
        Directory.CreateDirectory(parent);
        // A file with the folder's name makes creating the folder there fail, forcing the fallback
        // under the plugins path.
        File.WriteAllText(Path.Combine(parent, "Fallback"), "a file where the folder should go");

        Assert.False(FolderBootstrap.Ensure(parent, "Fallback", out string path, "readme"));
        Assert.Equal(Path.Combine(Paths.PluginPath, "Fallback"), path);
        Assert.Equal("readme", File.ReadAllText(Path.Combine(path, "README.txt")));

        // CustomImages already exists from loading; the call returns false again and keeps the
        // readme written then instead of writing other.
        Assert.False(FolderBootstrap.Ensure(Paths.ConfigPath, "CustomImages", out path, "other"));
        Assert.Contains("drop PNGs here", File.ReadAllText(Path.Combine(path, "README.txt")));
    }

    [Fact]
    public void LoadsEveryPngByTheFileNameRulesAndTheSettings()
    {
        // Not a PNG, so loading fails and the game's Broken2 texture stays.
        File.WriteAllText(Path.Combine(Plugin.ImagePath, "Broken2.png"), "no image");
        // Crate2 is found inside subfolders, _Emissive targets _EmissionMap, an unknown suffix
        // such as _Foo stays part of the name so Rock2 gets nothing, and ATLAS_ marks Sheet2 as an
        // atlas.
        Game.AddImages("Sub2/Deep/Crate2.png:64x32", "Lamp2_Emissive.png:16x8", "Rock2_Foo.png:8x8", "ATLAS_Sheet2.png:12x6",
            "ATLAS-.png:2x2", " _Normal.png:2x2");

        Texture crate = Game.Bound("Crate2");
        // Size comes from the header, the filter from the .cfg file, and RGBA32 stays because
        // CompressTextures is false.
        Assert.Equal((64, 32, FilterMode.Trilinear), (crate.width, crate.height, crate.filterMode));
        Assert.Equal(TextureFormat.RGBA32, ((Texture2D)crate).format);
        Assert.Equal(16, Game.Bound("Lamp2", "_EmissionMap").width);
        Assert.Equal(8, Game.Bound("Rock2_Foo").width);
        Assert.Equal(4, Game.Bound("Rock2").width);
        Assert.Equal(4, Game.Bound("Broken2").width);
        Assert.Equal(12, Game.Bound("Sheet2").width);
        // Only a prefix or only a suffix: no file is kept for the empty name.
        Assert.Equal(4, Game.Bound("").width);
        Assert.Equal(4, Game.Bound("", "_BumpMap").width);
        Assert.Contains("Texture vault: ", Game.Log);
    }

    [Fact]
    public void SetTextureSwapsBySlotWithFallbacksAndKeywords()
    {
        // Files for the main slot under a plain name and a _BaseColor suffix, plus emission and
        // normal maps.
        Game.AddImages("Crate3.png:32x16", "Grass3_BaseColor.png:8x8", "Lamp3_Emissive.png:6x6", "Rock3_Normal.png:10x10", "Rock3.png:12x12");
        var mat = new Material();

        mat.SetTexture("_MainTex", Game.Tex("Crate3 (Instance)"));
        Assert.Equal(32, mat.GetTexture(MainTex).width);
        mat.SetTexture(Shader.PropertyToID("_BaseMap"), Game.Tex("Crate3"));
        Assert.Equal(32, mat.GetTexture(Shader.PropertyToID("_BaseMap")).width);
        mat.mainTexture = Game.Tex("Grass3");
        Assert.Equal(8, mat.GetTexture(MainTex).width);

        mat.SetTexture("_EmissionMap", Game.Tex("Lamp3"));
        mat.SetTexture("_BumpMap", Game.Tex("Rock3"));
        Assert.Equal(new[] { "_EMISSION", "_NORMALMAP" }, mat.shaderKeywords);

        // The custom normal map set again stays, though Rock3.png would match a _MainTex slot.
        Texture normal = mat.GetTexture(BumpMap);
        mat.SetTexture("_MainTex", normal);
        Assert.Same(normal, mat.GetTexture(MainTex));
    }

    [Fact]
    public void RendererSettersSwapEachSlotOfMaterialsSetBeforeTheImagesLoaded()
    {
        // Textures are set before their files load, so the SetTexture hooks had nothing to swap
        // in.
        Material[] mats = Enumerable.Range(0, 4).Select(i => new Material()).ToArray();
        foreach (Material m in mats)
        {
            m.SetTexture("_MainTex", Game.Tex("Paint4"));
            m.SetTexture("_EmissionMap", Game.Tex("Glow4"));
            m.SetTexture("_BumpMap", Game.Tex("Plain4"));
        }
        Game.AddImages("Paint4.png:24x24", "Glow4_Emission.png:8x8");
        // With no frame run, nothing swaps until a renderer setter sees the materials.
        Assert.Equal(4, mats[0].GetTexture(MainTex).width);

        // Each of the four setters processes its materials: main and emission swap, the normal map
        // without a file stays, EmissiveIsBlack is cleared and _EMISSION enabled.
        var renderer = new GameObject("Renderer4").AddComponent<Renderer>();
        renderer.material = mats[0];
        renderer.sharedMaterial = mats[1];
        renderer.materials = new[] { mats[2] };
        renderer.sharedMaterials = new[] { mats[3] };

        foreach (Material m in mats)
        {
            Assert.Equal(24, m.GetTexture(MainTex).width);
            Assert.Equal(8, m.GetTexture(EmissionMap).width);
            Assert.Equal("Plain4", m.GetTexture(BumpMap).name);
            Assert.Equal(4, m.GetTexture(BumpMap).width);
            Assert.Equal(MaterialGlobalIlluminationFlags.None, m.globalIlluminationFlags);
            Assert.Contains("_EMISSION", m.shaderKeywords);
        }
    }

    [Fact]
    public void InstantiateProcessesTheCloneOfAGameObjectOrComponent()
    {
        var prefab = new GameObject("Prefab5");
        var prefabMat = new Material();
        prefabMat.SetTexture("_MainTex", Game.Tex("Spawn5"));
        prefab.AddComponent<Renderer>().sharedMaterial = prefabMat;
        var part = new GameObject("Part5").AddComponent<Renderer>();
        var partMat = new Material();
        partMat.SetTexture("_MainTex", Game.Tex("Spawn5"));
        part.sharedMaterial = partMat;
        // The load clears the processed materials; no frame runs, so no sweep rebinds them.
        Game.AddImages("Spawn5.png:20x20");

        // The clone's renderer shares prefabMat, so only it swaps; partMat waits for its own
        // Instantiate.
        Object.Instantiate(prefab);
        Assert.Equal(20, prefabMat.GetTexture(MainTex).width);
        Assert.Equal(4, partMat.GetTexture(MainTex).width);
        // The component overload returns the copied Renderer, whose shared material is partMat.
        Assert.IsType<Renderer>(Object.Instantiate(part, new Vector3(), new Quaternion()));
        Assert.Equal(20, partMat.GetTexture(MainTex).width);
    }

    [Fact]
    public void UiResourcesAndBundlesGetCustomTexturesButNeverAtlasSwaps()
    {
        Game.AddImages("Icon6.png:10x10", "ATLAS-Atlas6.png:30x30");
        var ui = new GameObject("UI6").AddComponent<CanvasRenderer>();
        var bundle = new AssetBundle();
        // Icon6 has a file, None6 none, Atlas6 only an atlas file; UI, Resources and bundle
        // lookups swap only Icon6 and otherwise return the very texture passed.
        foreach (string name in new[] { "Icon6", "None6", "Atlas6" })
        {
            Texture2D tex = Game.Tex(name);
            Resources.Assets.Add(tex);
            bundle.Assets.Add(tex);
            ui.SetTexture(tex);
            Texture[] got = { ui.texture, (Texture)Resources.Load(name, typeof(Texture2D)), (Texture)bundle.LoadAsset(name, typeof(Texture2D)) };
            foreach (Texture t in got)
            {
                if (name == "Icon6") Assert.Equal(10, t.width);
                else Assert.Same(tex, t);
            }
        }
    }

    [Fact]
    public void AtlasFilesRewriteTheOriginalInPlaceOncePerScene()
    {
        // Late7 is bound before its atlas file exists; the load rewrites that same object to
        // 50x10.
        var late = Game.Tex("Late7");
        new Material().SetTexture("_MainTex", late);
        Game.AddImages("ATLAS-Atlas7.png:40x20", "ATLAS_Late7.png:50x10");
        Assert.Equal((50, 10), (late.width, late.height));

        // A texture made after the load is rewritten when bound, and the material keeps the same
        // object.
        var atlas = Game.Tex("Atlas7");
        var mat = new Material();
        mat.SetTexture("_MainTex", atlas);
        Assert.Same(atlas, mat.GetTexture(MainTex));
        Assert.Equal((40, 20), (atlas.width, atlas.height));

        // Binding it again and reloading with no new files must not rewrite it a second time in
        // this scene.
        mat.SetTexture("_MainTex", atlas);
        Game.AddImages();
        Assert.Equal(1, Game.Count($"ATLAS 'Atlas7' rewritten in place on texture id {atlas.GetInstanceID()} "));
    }

    [Fact]
    public void TheSweepRebindsSeenMaterialsWithinTheSweepInterval()
    {
        // Bound through a renderer before its file exists, so the material holds the 4x4 texture
        // until a sweep reaches it.
        var mat = new Material();
        mat.SetTexture("_MainTex", Game.Tex("Sweep8"));
        new GameObject("Sweeper8").AddComponent<Renderer>().sharedMaterial = mat;
        Game.AddImages("Sweep8.png:12x12");
        Assert.Equal(4, mat.GetTexture(MainTex).width);

        // SweepInterval 0.5 in the .cfg file: a sweep every second.
        Game.Frames(1.2f);
        // About 72 frames pass, enough for a sweep to rebind the material.
        Assert.Equal(12, mat.GetTexture(MainTex).width);
    }

    [Fact]
    public void TheReloadKeyReplacesAddsKeepsAndDropsFiles()
    {
        Game.AddImages("Hot9A.png:8x8", "Hot9B.png:8x8", "Hot9C.png:8x8");
        Texture a = Game.Bound("Hot9A"), b = Game.Bound("Hot9B"), c = Game.Bound("Hot9C");
        // Hot9A gets a new size and a later write time so the reload sees it as changed; Hot9D is
        // new and Hot9C is removed.
        Game.Write("Hot9A.png:16x16", "Hot9D.png:8x8");
        File.SetLastWriteTimeUtc(Path.Combine(Plugin.ImagePath, "Hot9A.png"), System.DateTime.UtcNow.AddMinutes(1));
        File.Delete(Path.Combine(Plugin.ImagePath, "Hot9C.png"));

        // Counts the refusal message so far, since other tests may have logged it.
        int refused = Game.Count("Calm the fuck down");
        PlayerLoop.PressKey(KeyCode.F10);
        PlayerLoop.RunFrame(Game.FrameTime);
        // A second press while the first reload still loads is refused, adding exactly one
        // refusal.
        PlayerLoop.PressKey(KeyCode.F10);
        PlayerLoop.RunFrame(Game.FrameTime);
        Game.FramesWhileLoading();

        Assert.Contains("F10 pressed: hot-reloading", Game.Log);
        Assert.Equal(refused + 1, Game.Count("Calm the fuck down"));
        Assert.Equal(16, Game.Bound("Hot9A").width);
        // Replaced and removed files destroy their old textures, which then convert to false; the
        // unchanged Hot9B keeps the same object.
        Assert.False(a);
        Assert.Same(b, Game.Bound("Hot9B"));
        Assert.Equal(4, Game.Bound("Hot9C").width);
        Assert.False(c);
        Assert.Equal(8, Game.Bound("Hot9D").width);

        // A reload that only removes a file queues nothing and still drops it.
        File.Delete(Path.Combine(Plugin.ImagePath, "Hot9D.png"));
        PlayerLoop.PressKey(KeyCode.F10);
        Game.FramesWhileLoading();
        Assert.Equal(4, Game.Bound("Hot9D").width);
    }

    [Fact]
    public void SceneLoadResetsCachesAndAtlasTrackingAndASweepFollows()
    {
        Game.AddImages("ATLAS-Atlas10.png:64x8");
        var atlas = Game.Tex("Atlas10");
        var mat = new Material();
        mat.SetTexture("_MainTex", atlas);
        new GameObject("Scene10").AddComponent<Renderer>().sharedMaterial = mat;
        Assert.Contains(mat.GetInstanceID(), OptimizationCore.ProcessedMaterialIDs);

        // The scene load empties both caches, so the atlas rewrite is logged a second time for the
        // same texture id.
        SceneManager.LoadScene("Level10");
        Assert.Empty(OptimizationCore.ProcessedMaterialIDs);
        Assert.Empty(OptimizationCore.MatSlotToCustomTexture);
        new Material().SetTexture("_MainTex", atlas);
        Assert.Equal(2, Game.Count($"ATLAS 'Atlas10' rewritten in place on texture id {atlas.GetInstanceID()} "));

        // Frames after the load let a sweep process the still-rendered material again.
        Game.Frames(1.2f);
        Assert.Contains(mat.GetInstanceID(), OptimizationCore.ProcessedMaterialIDs);
    }
}
