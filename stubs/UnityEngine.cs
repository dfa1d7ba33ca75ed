// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.Rendering).
// Only the members the plug-in calls, plus the few a host needs to set up its world. Nothing is
// drawn: objects, materials, scenes and asset bundles are kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        // Every object made, so Resources.FindObjectsOfTypeAll finds it
        internal static readonly List<Object> All = new List<Object>();
        private static int lastNewID;
        private static int lastAssetID;
        private int instanceID;

        public Object()
        {
            instanceID = --lastNewID;
            All.Add(this);
        }

        public string name { get; set; } = "";

        public int GetInstanceID() => instanceID;

        // Objects made with new have negative IDs, assets loaded from a bundle positive ones
        internal void MarkAsAsset() => instanceID = ++lastAssetID;

        /// <summary>
        /// Only null converts to false here, so an object passed to Destroy still converts to true,
        /// unlike Unity, where a destroyed object converts to false.
        /// </summary>
        public static implicit operator bool(Object obj) => obj is not null;

        // Scenes here never unload objects, so every object already outlives a scene load
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => All.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Destroy here only drops the object from the list at once; unlike Unity, it does not wait
        /// for the end of the frame, and the object does not then compare equal to null.
        /// </summary>
        public static void Destroy(Object obj) => All.Remove(obj);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }

    public static class Application
    {
        /// <summary>
        /// A fixed name here, unlike Unity, which returns the product name set in the player
        /// settings.
        /// </summary>
        public static string productName => "TheGame";

        // Ends the session: every object, scene, scene listener and enabled input action is
        // forgotten, so a host can start anew
        public static void Quit()
        {
            Object.All.Clear();
            SceneManager.Reset();
            AssetBundle.LoadedPaths.Clear();
            InputSystem.InputSystem.EnabledActions.Clear();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine($"[Info:Unity Log] {message}");
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // No frames pass here, so a routine runs to its end at once
        public void StartCoroutine(IEnumerator routine)
        {
            // Yielded values are ignored, so a WaitForSeconds pauses nothing and a yielded nested
            // routine is not run, unlike Unity, which waits or steps into it.
            while (routine.MoveNext())
            {
            }
        }
    }

    public class WaitForEndOfFrame
    {
    }

    public class WaitForSeconds
    {
        public WaitForSeconds(float seconds)
        {
        }
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }

        // As in the engine, a new component's Awake runs as it is added
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this, name = name };
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
    }

    public class Shader : Object
    {
        // The declared properties in order, the keywords a new material starts with, and the tags
        public readonly List<(string Name, ShaderPropertyType Type)> Properties = new List<(string, ShaderPropertyType)>();
        public readonly List<string> Keywords = new List<string>();
        public readonly Dictionary<string, string> Tags = new Dictionary<string, string>();

        public Shader(string name)
        {
            this.name = name;
        }

        public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);

        public int GetPropertyCount() => Properties.Count;

        public string GetPropertyName(int index) => Properties[index].Name;

        public ShaderPropertyType GetPropertyType(int index) => Properties[index].Type;
    }

    public class Texture : Object
    {
    }

    public enum MaterialPropertyType
    {
        Float,
        Int,
        Vector,
        Matrix,
        Texture
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4
    }

    public class Material : Object
    {
        // Every shader here draws in the geometry queue
        private const int ShaderQueue = 2000;
        private Shader currentShader;
        private int queue = -1;
        // Values stored by kind (a MaterialPropertyType name, or an array, offset or scale) and name
        private Dictionary<(string Kind, string Name), object> values = new Dictionary<(string, string), object>();
        private List<string> keywords;

        public Material(Shader shader)
        {
            currentShader = shader;
            keywords = new List<string>(shader.Keywords);
        }

        public Material(Material source)
        {
            name = source.name;
            currentShader = source.currentShader;
            queue = source.queue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            enableInstancing = source.enableInstancing;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader
        {
            get => currentShader;
            // As in the engine, a new shader brings its own render queue back
            set
            {
                currentShader = value;
                queue = -1;
            }
        }

        public int renderQueue
        {
            get => queue < 0 ? ShaderQueue : queue;
            set => queue = value;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public bool enableInstancing { get; set; }

        public string[] shaderKeywords => keywords.ToArray();

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword))
                keywords.Add(keyword);
        }

        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        /// <summary>
        /// searchFallbacks is ignored and only this shader's own tags are read, unlike Unity, which
        /// also searches fallback shaders when it is true.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => currentShader.Tags.GetValueOrDefault(tag, "");

        public bool HasProperty(string name) => currentShader.Properties.Any(p => p.Name == name);

        public bool HasFloat(string name) =>
            values.ContainsKey(("Float", name)) ||
            currentShader.Properties.Any(p => p.Name == name && (p.Type == ShaderPropertyType.Float || p.Type == ShaderPropertyType.Range));

        /// <summary>
        /// A value never set reads as the type's default (0, a zero vector, a null texture), unlike
        /// Unity, where a new material starts with its shader's default property values.
        /// </summary>
        private T Get<T>(string kind, string name, T fallback = default) =>
            values.TryGetValue((kind, name), out object value) ? (T)value : fallback;

        private void Set(string kind, string name, object value) => values[(kind, name)] = value;

        public float GetFloat(string name) => Get<float>("Float", name);
        public void SetFloat(string name, float value) => Set("Float", name, value);
        public int GetInt(string name) => Get<int>("Int", name);
        public void SetInt(string name, int value) => Set("Int", name, value);
        public int GetInteger(string name) => GetInt(name);
        public void SetInteger(string name, int value) => SetInt(name, value);
        public Color GetColor(string name) => Get<Vector4>("Vector", name);
        public void SetColor(string name, Color value) => Set("Vector", name, (Vector4)value);
        public Vector4 GetVector(string name) => Get<Vector4>("Vector", name);
        public void SetVector(string name, Vector4 value) => Set("Vector", name, value);
        public Texture GetTexture(string name) => Get<Texture>("Texture", name);
        public void SetTexture(string name, Texture value) => Set("Texture", name, value);
        public Vector2 GetTextureOffset(string name) => Get("Offset", name, new Vector2(0, 0));
        public void SetTextureOffset(string name, Vector2 value) => Set("Offset", name, value);
        public Vector2 GetTextureScale(string name) => Get("Scale", name, new Vector2(1, 1));
        public void SetTextureScale(string name, Vector2 value) => Set("Scale", name, value);
        public Matrix4x4 GetMatrix(string name) => Get<Matrix4x4>("Matrix", name);
        public void SetMatrix(string name, Matrix4x4 value) => Set("Matrix", name, value);

        // The names of the values of one type stored on the material
        public string[] GetPropertyNames(MaterialPropertyType type) =>
            values.Keys.Where(k => k.Kind == type.ToString()).Select(k => k.Name).ToArray();

        // The texture properties the shader declares
        public string[] GetTexturePropertyNames() =>
            currentShader.Properties.Where(p => p.Type == ShaderPropertyType.Texture).Select(p => p.Name).ToArray();

        public void CopyPropertiesFromMaterial(Material source)
        {
            values = new Dictionary<(string, string), object>(source.values);
            keywords = new List<string>(source.keywords);
        }
    }

    public record struct Vector2(float x, float y);

    public record struct Vector4(float x, float y, float z, float w)
    {
        public static Vector4 zero => default;
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    }

    public record struct Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3);

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class TerrainData : Object
    {
        // Nothing is drawn here, so there are no prototypes to rebuild
        public void RefreshPrototypes()
        {
        }
    }

    public class Terrain : Behaviour
    {
        public Material materialTemplate { get; set; }

        public TerrainData terrainData { get; set; }

        // Nothing is drawn here, so there is nothing to flush
        public void Flush()
        {
        }
    }

    public class ShaderVariantCollection : Object
    {
        public bool isWarmedUp { get; private set; }

        /// <summary>
        /// Only sets the flag and compiles nothing, unlike Unity, which compiles the collection's
        /// shader variants.
        /// </summary>
        public void WarmUp() => isWarmedUp = true;
    }

    /// <summary>
    /// A plain-text bundle: one asset a line, its fields split by '|' (README describes the format).
    /// Its assets are made and registered as it loads.
    /// </summary>
    public class AssetBundle : Object
    {
        // The files of the bundles loaded and not yet unloaded
        internal static readonly HashSet<string> LoadedPaths = new HashSet<string>();
        private readonly List<Object> assets = new List<Object>();
        private string path;

        // As in the engine, a bundle that is still loaded can't be loaded again
        public static AssetBundle LoadFromFile(string path)
        {
            path = Path.GetFullPath(path);
            if (!File.Exists(path) || !LoadedPaths.Add(path))
                return null;
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path), path = path };
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                    continue;
                string[] fields = line.Split('|').Select(f => f.Trim()).ToArray();
                (string kind, string assetName) = SplitWord(fields[0]);
                Object asset = kind switch
                {
                    "Shader" => ReadShader(assetName, fields),
                    "Material" => bundle.ReadMaterial(assetName, fields),
                    "ShaderVariantCollection" => new ShaderVariantCollection { name = assetName },
                    _ => throw new InvalidDataException($"Unknown asset kind '{kind}' in {path}")
                };
                asset.MarkAsAsset();
                bundle.assets.Add(asset);
            }
            return bundle;
        }

        private static (string Word, string Remainder) SplitWord(string field)
        {
            int space = field.IndexOf(' ');
            return space < 0 ? (field, "") : (field[..space], field[(space + 1)..].Trim());
        }

        private static Shader ReadShader(string name, string[] fields)
        {
            Shader shader = new Shader(name);
            foreach (string field in fields.Skip(1))
            {
                (string word, string rest) = SplitWord(field);
                if (word == "Keyword")
                    shader.Keywords.Add(rest);
                else
                    shader.Properties.Add((rest, Enum.Parse<ShaderPropertyType>(word)));
            }
            return shader;
        }

        // The first field names the material's shader, which this bundle must hold
        private Material ReadMaterial(string name, string[] fields)
        {
            (_, string shaderName) = SplitWord(fields[1]);
            Shader shader = assets.OfType<Shader>().FirstOrDefault(s => s.name == shaderName)
                ?? throw new InvalidDataException($"Material {name} names unknown shader '{shaderName}'");
            Material material = new Material(shader) { name = name };
            foreach (string field in fields.Skip(2))
            {
                (string word, string rest) = SplitWord(field);
                if (word == "Keyword")
                {
                    material.EnableKeyword(rest);
                    continue;
                }
                (string property, string value) = SplitWord(rest);
                float[] numbers = value.Split(',').Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
                switch (Enum.Parse<ShaderPropertyType>(word))
                {
                    case ShaderPropertyType.Int:
                        material.SetInt(property, (int)numbers[0]);
                        break;
                    case ShaderPropertyType.Color:
                    case ShaderPropertyType.Vector:
                        material.SetVector(property, new Vector4(numbers[0], numbers[1], numbers[2], numbers[3]));
                        break;
                    default:
                        material.SetFloat(property, numbers[0]);
                        break;
                }
            }
            return material;
        }

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();

        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);

        // The bundle lets go of its assets; with false they stay loaded for those who hold them
        public void Unload(bool unloadAllLoadedObjects)
        {
            LoadedPaths.Remove(path);
            if (unloadAllLoadedObjects)
                All.RemoveAll(assets.Contains);
            assets.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static readonly List<Scene> loaded = new List<Scene>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount => loaded.Count;

        public static Scene GetSceneAt(int index) => loaded[index];

        // The first scene stays active until a single load replaces them all
        public static Scene GetActiveScene() => loaded.Count > 0 ? loaded[0] : default;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
                loaded.Clear();
            Scene scene = new Scene { name = sceneName };
            loaded.Add(scene);
            // The load completes and sceneLoaded fires within this call, unlike Unity, where a
            // scene loaded this way finishes loading in a later frame.
            sceneLoaded?.Invoke(scene, mode);
        }

        internal static void Reset()
        {
            loaded.Clear();
            sceneLoaded = null;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture,
        Int
    }
}
