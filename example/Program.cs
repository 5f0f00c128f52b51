// Program.cs — the example game: loads TextureToolbox as BepInEx does, then makes the engine
// calls a game makes, one typed line at a time, on the stand-ins in stubs/.
//   dotnet run --project example -- GAME      (GAME: the game folder; BepInEx/ goes under it)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using TextureToolbox;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Reads game actions from standard input, one whitespace-separated line at a time, and turns each
/// into the engine call a game would make, so the plug-in's hooks and frame updates can be watched
/// by hand. Textures, materials and objects are looked up by name in shared dictionaries and made
/// on first mention, so later lines act on the same objects. After every non-blank line, accepted
/// or not, one 60 fps frame runs, which drives the plug-in's Update and coroutines. The plug-in is
/// added only after the game root is set, since adding a component runs its Awake at once.
/// </summary>
public static class Program
{
    private const float FrameTime = 1f / 60f;
    private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
    private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
    private static readonly Dictionary<string, GameObject> Objects = new Dictionary<string, GameObject>();
    /// <summary>
    /// Sorted and free of duplicates, so show lists each slot once in a steady order; seeded with
    /// _MainTex because the main action never passes through Slot.
    /// </summary>
    private static readonly SortedSet<string> Slots = new SortedSet<string> { "_MainTex" };
    private static readonly AssetBundle Bundle = new AssetBundle();

    public static void Main(string[] args)
    {
        Paths.GameRootPath = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // A null separator splits on any whitespace and RemoveEmptyEntries drops the gaps, so
            // a blank line gives no words and is skipped without running a frame.
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            try
            {
                // False means no case matched both the action and its word count, as with set
                // given only three words.
                if (!Run(w)) Console.WriteLine($"Cannot read '{line}': unknown action or missing argument.");
            }
            catch (ArgumentException ex)
            {
                // Reached by the throw in spawn and by Enum.Parse given a name KeyCode lacks; the
                // frame below still runs.
                Console.WriteLine($"Cannot read '{line}': {ex.Message}");
            }
            // A key pressed on this line is down in this very frame, since PressKey takes effect
            // in the next frame.
            PlayerLoop.RunFrame(FrameTime);
        }
    }

    private static bool Run(string[] w)
    {
        switch (w[0])
        {
            case "set" when w.Length == 4:
                Mat(w[1]).SetTexture(Slot(w[2]), Tex(w[3]));
                return true;
            case "setid" when w.Length == 4:
                Mat(w[1]).SetTexture(Shader.PropertyToID(Slot(w[2])), Tex(w[3]));
                return true;
            case "main" when w.Length == 3:
                Mat(w[1]).mainTexture = Tex(w[2]);
                return true;
            // One material goes through the sharedMaterial setter, two or more through
            // sharedMaterials; reusing a name replaces the entry while the earlier object stays
            // live.
            case "object" when w.Length >= 3:
                var renderer = new GameObject(w[1]).AddComponent<Renderer>();
                Objects[w[1]] = renderer.gameObject;
                if (w.Length == 3) renderer.sharedMaterial = Mat(w[2]);
                else renderer.sharedMaterials = w.Skip(2).Select(Mat).ToArray();
                return true;
            case "spawn" when w.Length == 2:
                // A clone is stored under its own name, so spawning Crate adds Crate(Clone), and
                // spawning that adds Crate(Clone)(Clone).
                if (!Objects.TryGetValue(w[1], out GameObject go)) throw new ArgumentException($"no object '{w[1]}'");
                var clone = (GameObject)UnityEngine.Object.Instantiate(go);
                Objects[clone.name] = clone;
                Console.WriteLine($"spawned {clone.name}");
                return true;
            case "ui" when w.Length == 2:
                var canvas = new GameObject("UI " + w[1]).AddComponent<CanvasRenderer>();
                canvas.SetTexture(Tex(w[1]));
                Console.WriteLine("ui holds " + Describe(canvas.texture));
                return true;
            case "load" when w.Length == 2:
                // Making the texture first puts it in Resources, so the lookup finds it instead of
                // returning null.
                Tex(w[1]);
                Console.WriteLine("loaded " + Describe(Resources.Load(w[1], typeof(Texture2D)) as Texture));
                return true;
            case "bundle" when w.Length == 2:
                Tex(w[1]);
                Console.WriteLine("bundle gave " + Describe(Bundle.LoadAsset(w[1], typeof(Texture2D)) as Texture));
                return true;
            case "scene" when w.Length == 2:
                SceneManager.LoadScene(w[1]);
                return true;
            case "key" when w.Length == 2:
                PlayerLoop.PressKey(Enum.Parse<KeyCode>(w[1], true));
                return true;
            case "wait" when w.Length == 2:
                // Counts down in frame steps, so wait 1 runs about 60 frames, each with a 16 ms
                // sleep to take roughly real time; zero or negative runs none.
                for (float t = float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture); t > 0; t -= FrameTime)
                {
                    PlayerLoop.RunFrame(FrameTime);
                    Thread.Sleep(16);
                }
                return true;
            case "show" when w.Length == 1:
                Show();
                return true;
        }
        return false;
    }

    // A slot name the game uses, remembered so that show can list it.
    private static string Slot(string name)
    {
        Slots.Add(name);
        return name;
    }

    // The game's texture of that name (4x4), made the first time a line names it.
    private static Texture2D Tex(string name)
    {
        if (!Textures.TryGetValue(name, out Texture2D tex))
        {
            // Registered in Resources and the bundle so load and bundle lines can find it by name.
            Textures[name] = tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            Resources.Assets.Add(tex);
            Bundle.Assets.Add(tex);
        }
        return tex;
    }

    private static Material Mat(string name)
    {
        if (!Materials.TryGetValue(name, out Material mat)) Materials[name] = mat = new Material { name = name };
        return mat;
    }

    /// <summary>
    /// Gives nothing for a null reference, destroyed for an object that converts to false after
    /// Destroy, and otherwise name, instance id, size, filter mode and whether the format is DXT5.
    /// </summary>
    private static string Describe(Texture tex)
    {
        if (tex is null) return "nothing";
        if (!tex) return "destroyed";
        string compressed = tex is Texture2D t2 && t2.format == TextureFormat.DXT5 ? "compressed" : "uncompressed";
        return $"{tex.name} id {tex.GetInstanceID()} {tex.width}x{tex.height} {tex.filterMode} {compressed}";
    }

    /// <summary>
    /// Walks every live renderer, clones included, and for each material prints keywords and the
    /// EmissiveIsBlack flag, then every remembered slot the material holds.
    /// </summary>
    private static void Show()
    {
        var mats = new List<Material>();
        foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
        {
            r.GetSharedMaterials(mats);
            foreach (Material m in mats)
            {
                bool black = (m.globalIlluminationFlags & MaterialGlobalIlluminationFlags.EmissiveIsBlack) != 0;
                Console.WriteLine($"{r.gameObject.name} / {m.name}: keywords [{string.Join(" ", m.shaderKeywords)}], EmissiveIsBlack {black}");
                foreach (string slot in Slots)
                {
                    int id = Shader.PropertyToID(slot);
                    if (m.HasProperty(id)) Console.WriteLine($"    {slot}: {Describe(m.GetTexture(id))}");
                }
            }
        }
    }
}
