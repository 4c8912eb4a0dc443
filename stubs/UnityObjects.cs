/*
 * Stand-in for the Unity engine's objects, written from the add-on's calls: game objects,
 * transforms, behaviours, a perspective camera, and rendering and audio assets that keep what is
 * set. Nothing is drawn or played. Engine (in Engine.cs) runs the behaviours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        public string name { get; set; }
        /// <summary>Destroys at once: a GameObject takes its components and children with it.</summary>
        public static void Destroy(Object item)
        {
            if (item == null) return;
            // Unity defers destroying an object until after the current Update loop. This stub
            // marks it destroyed and runs OnDestroyed immediately, so it already compares equal to
            // null on the next line.
            item.destroyed = true;
            item.OnDestroyed();
        }
        internal virtual void OnDestroyed() { }
        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject(string name) { this.name = name; transform = new Transform(); transform.gameObject = this; components.Add(transform); }
        /// <summary>
        /// In Unity, SetActive also sends OnDisable or OnEnable to the object's behaviours. This
        /// stub only flips the flag.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>Creates the component; a behaviour joins the engine's loop and gets Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this; components.Add(component);
            // Unity runs Awake only when the game object is active in the hierarchy, and it also
            // sends OnEnable. This stub calls Awake regardless and sends no OnEnable.
            if (component is MonoBehaviour behaviour) { Engine.Behaviours.Add(behaviour); behaviour.Call("Awake"); }
            return component;
        }
        public T GetComponent<T>() where T : Component => (T)components.Find(c => c is T);
        public T[] GetComponents<T>() where T : Component => components.OfType<T>().ToArray();
        internal override void OnDestroyed()
        {
            foreach (Component component in components.ToArray()) Destroy(component);
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        /// <summary>Calls a message method of the behaviour, private ones included, when it has one.</summary>
        internal void Call(string message)
            => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        internal override void OnDestroyed() { Engine.Behaviours.Remove(this); Call("OnDestroy"); }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>Keeps the local position, rotation and scale.</summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            // The worldPositionStays argument is ignored. Given true, Unity recomputes the local
            // values so the world pose is kept. This stub always acts as if it were false.
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? local : parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parent != null) point = parent.InverseTransformPoint(point);
            Vector3 p = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60;
        public float aspect { get; set; } = 16f / 9f;
        /// <summary>Perspective projection: x and y run 0..1 across the view, z is the depth along forward.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float half = Mathf.Sin(fieldOfView * Mathf.Deg2Rad / 2) / Mathf.Cos(fieldOfView * Mathf.Deg2Rad / 2);
            return new Vector3(.5f + p.x / (p.z * half * aspect) / 2, .5f + p.y / (p.z * half) / 2, p.z);
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum MeshTopology { Triangles = 0 }
    public enum ColorSpace { Gamma, Linear }
    public enum AudioRolloffMode { Logarithmic }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Gamma;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public Vector4[] tangents { get; set; }
        public Color32[] colors32 { get; set; }
        public int[] triangles { get; private set; }
        public Bounds bounds { get; set; }
        public void MarkDynamic() { }
        /// <summary>
        /// The submesh and calculateBounds arguments are ignored here and in SetIndices. Unity
        /// recalculates bounds when calculateBounds is true, but here bounds keeps whatever value
        /// was last assigned.
        /// </summary>
        public void SetTriangles(int[] value, int submesh, bool calculateBounds) => triangles = (int[])value.Clone();
        public void SetIndices(int[] indices, int start, int length, MeshTopology topology, int submesh, bool calculateBounds)
            { triangles = new int[length]; Array.Copy(indices, start, triangles, 0, length); }
        /// <summary>
        /// Empty. Unity uploads the data to the GPU and, when markNoLongerReadable is true,
        /// releases the CPU copy; here the arrays stay readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class Shader : Object
    {
        private static readonly string[] BuiltIn = { "Standard", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit" };
        /// <summary>
        /// Fixed at true, whereas Unity reports whether the shader can run on the current hardware.
        /// </summary>
        public bool isSupported => true;
        /// <summary>The engine's built-in shaders by name; null for any other.</summary>
        public static Shader Find(string name) => Array.IndexOf(BuiltIn, name) >= 0 ? new Shader { name = name } : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetFloat(string key, float value) => properties[key] = value;
        public void SetInt(string key, int value) => properties[key] = (float)value;
        public void SetColor(string key, Color value) => properties[key] = value;
        public void SetTexture(string key, Texture value) => properties[key] = value;
        public Color GetColor(string key) => properties.TryGetValue(key, out object v) ? (Color)v : new Color(1, 1, 1);
        public Texture GetTexture(string key) => properties.TryGetValue(key, out object v) ? (Texture)v : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        public string GetTag(string tag, bool searchFallbacks) => tags.TryGetValue(tag, out string v) ? v : "";
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public int anisoLevel { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        /// <summary>Decodes a PNG or JPEG and takes its size; rows run bottom-up, as in Unity.</summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); } catch (Exception) { return false; }
            width = image.Width; height = image.Height; pixels = new Color32[width * height];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
                {
                    int source = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(image.Data[source], image.Data[source + 1], image.Data[source + 2], image.Data[source + 3]);
                }
            return true;
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public sealed class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples) { Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels)); return true; }
        public bool GetData(float[] values, int offsetSamples) { Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels)); return true; }
    }

    /// <summary>Keeps its settings and whether it plays; nothing is heard.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Unity's isPlaying turns false by itself when a non-looping clip finishes. Here it stays
        /// true until Stop is called.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public static class Random
    {
        private static readonly System.Random generator = new System.Random();
        public static float Range(float min, float max) => min + (float)generator.NextDouble() * (max - min);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here, whereas in Unity Screen.width and height are read-only and report the
        /// actual window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum CullMode { Off }
    public enum BlendMode { One = 1, OneMinusSrcAlpha = 10 }
}
