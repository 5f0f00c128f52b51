// Game.cs — the tests' game: a temporary game folder with a .cfg file that sets three of the four
// settings, TextureToolbox created once as BepInEx does, and the calls a game makes.
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using TextureToolbox;
using UnityEngine;

public static class Game
{
    public const float FrameTime = 1f / 60f;
    private static readonly StringWriter Output = new StringWriter();

    public static string Log => Output.ToString();

    static Game()
    {
        Paths.GameRootPath = Path.Combine(Path.GetTempPath(), "TextureToolbox-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.welreto.texturetoolbox.cfg"),
            "[Performance]\nCompressTextures = false\nSweepInterval = 0.5\n\n[Visuals]\nTextureFilterMode = Trilinear\n");
        Console.SetOut(TextWriter.Synchronized(Output));
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        FramesWhileLoading();
    }

    // Called by each test, so the plug-in exists before the test's first step.
    public static void Start() { }

    // Files as "Name.png:WxH"; a PNG header is all the stand-in reads.
    public static void Write(params string[] files)
    {
        foreach (string f in files)
        {
            string[] p = f.Split(':', 'x');
            var png = new byte[33];
            new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }.CopyTo(png, 0);
            BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), int.Parse(p[1]));
            BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), int.Parse(p[2]));
            string path = Path.Combine(Plugin.ImagePath, p[0]);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, png);
        }
    }

    // Writes the files and reloads the folder to the end without running a frame, so no sweep runs.
    public static void AddImages(params string[] files)
    {
        Write(files);
        ImageVault.ReloadAll();
        WhileLoading(ImageVault.Tick);
    }

    public static void Frames(float seconds)
    {
        for (float t = 0; t < seconds; t += FrameTime) PlayerLoop.RunFrame(FrameTime);
    }

    public static void FramesWhileLoading() => WhileLoading(() => PlayerLoop.RunFrame(FrameTime));

    // Repeats the step while the vault loads, for 10 seconds at the most, and once more to finalize.
    private static void WhileLoading(Action step)
    {
        var clock = Stopwatch.StartNew();
        do
        {
            Thread.Sleep(1);
            step();
        }
        while (ImageVault.Loading && clock.ElapsedMilliseconds < 10000);
        step();
    }

    public static int Count(string logText) => Regex.Matches(Log, Regex.Escape(logText)).Count;

    // A texture of the game's own (4x4).
    public static Texture2D Tex(string name) => new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };

    // What a new material holds after the game sets a texture of that name in the slot.
    public static Texture Bound(string texture, string slot = "_MainTex")
    {
        var mat = new Material();
        mat.SetTexture(slot, Tex(texture));
        return mat.GetTexture(Shader.PropertyToID(slot));
    }
}
