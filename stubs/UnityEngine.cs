// UnityEngine.cs — STAND-IN for the Unity engine, not Unity itself: only the members that
// TextureToolbox and the example call, written from those calls. Nothing is rendered; textures
// keep their size from the PNG header. Hooked members carry NoInlining because Unity's own are
// native calls that are never inlined, so Harmony's patches always run.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum KeyCode { F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { RGBA32, DXT5 }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    public struct Vector3 { }
    public struct Quaternion { }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

        // Same name, same id.
        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }
    }

    public class Object
    {
        private static int _lastId;
        private static readonly List<Object> _live = new List<Object>();
        private int _id;
        private bool _destroyed;

        public string name { get; set; } = "";

        public Object() => Register(this);

        private static Object Register(Object o)
        {
            o._id = ++_lastId;
            _live.Add(o);
            return o;
        }

        public int GetInstanceID() => _id;

        // Unity's "fake null": a destroyed object equals null and converts to false.
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => _id;

        public static void Destroy(Object obj)
        {
            obj._destroyed = true;
            _live.Remove(obj);
        }

        public static T[] FindObjectsOfType<T>() where T : Object => _live.OfType<T>().ToArray();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Instantiate(Object original) => Clone(original);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Instantiate(Object original, Transform parent) => Clone(original);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original);

        // Copies the whole GameObject; the copied renderers share the originals' materials. A
        // component gives the copy's component in the same place.
        private static Object Clone(Object original)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var copy = new GameObject(source.name + "(Clone)");
            foreach (Component c in source.Components)
            {
                var cc = (Component)Register((Object)c.MemberwiseClone());
                cc.gameObject = copy;
                copy.Components.Add(cc);
            }
            return original is GameObject ? copy : copy.Components[source.Components.IndexOf((Component)original)];
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component { }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name) => this.name = name;

        // Like Unity, calls the new component's Awake, private or not.
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            PlayerLoop.Call(c, "Awake");
            return c;
        }

        // The stand-in has no child objects: the GameObject's own components are returned.
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(Components.OfType<T>());
        }
    }

    public class MonoBehaviour : Component
    {
        // First stepped in the next frame.
        public void StartCoroutine(IEnumerator routine) =>
            PlayerLoop.Routines.Add(new PlayerLoop.Routine { Owner = this, Body = routine });
    }

    public class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    // Stand-in only: the engine's frame, run one call at a time by the example and the tests.
    public static class PlayerLoop
    {
        internal class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
            public float ResumeAt;
        }

        internal static readonly List<Routine> Routines = new List<Routine>();

        // The key goes down in the next frame and counts for that frame only.
        public static void PressKey(KeyCode key) => Input.Pressed.Add(key);

        public static void RunFrame(float deltaTime)
        {
            Time.time += deltaTime;
            Input.Down.UnionWith(Input.Pressed);
            Input.Pressed.Clear();
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>()) Call(b, "Update");
            foreach (Routine r in Routines.ToArray())
            {
                if (!r.Owner) Routines.Remove(r);
                else if (Time.time >= r.ResumeAt)
                {
                    // yield null resumes next frame; WaitForSeconds waits game time.
                    if (!r.Body.MoveNext()) Routines.Remove(r);
                    else if (r.Body.Current is WaitForSeconds w) r.ResumeAt = Time.time + w.Seconds;
                }
            }
            Input.Down.Clear();
        }

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        // Takes the size from the PNG's IHDR header; pixels are not decoded, since nothing reads them.
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }

        public void Compress(bool highQuality) => format = TextureFormat.DXT5;

        // Nothing to upload without a GPU.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Material : Object
    {
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        private readonly List<string> _keywords = new List<string>();

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public string[] shaderKeywords => _keywords.ToArray();

        public Texture mainTexture
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _textures[MainTexId] = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTexture(string name, Texture value) => _textures[Shader.PropertyToID(name)] = value;

        // Without shaders, a material has the properties that were set on it.
        public bool HasProperty(int nameID) => _textures.ContainsKey(nameID);
        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture t) ? t : null;

        public void EnableKeyword(string keyword)
        {
            if (!_keywords.Contains(keyword)) _keywords.Add(keyword);
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public Material material
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _materials = new[] { value };
        }

        public Material sharedMaterial
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _materials = new[] { value };
        }

        public Material[] materials
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _materials = (Material[])value.Clone();
        }

        public Material[] sharedMaterials
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _materials = (Material[])value.Clone();
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(_materials);
        }
    }

    public class CanvasRenderer : Component
    {
        // Stand-in only: the texture the UI element draws with.
        public Texture texture { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTexture(Texture texture) => this.texture = texture;
    }

    public static class Resources
    {
        // Stand-in only: the game's Resources folder, filled by the game.
        public static readonly List<Object> Assets = new List<Object>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Load(string path, Type systemTypeInstance) => AssetBundle.Find(Assets, path, systemTypeInstance);
    }

    public class AssetBundle : Object
    {
        // Stand-in only: the assets in the bundle, filled by the game.
        public readonly List<Object> Assets = new List<Object>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Object LoadAsset(string name, Type type) => Find(Assets, name, type);

        internal static Object Find(List<Object> assets, string name, Type type) =>
            assets.Find(a => a.name == name && type.IsInstanceOfType(a));
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // No scene content is loaded; the game's objects stay.
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
    }
}
