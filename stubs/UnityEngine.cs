// Stand-in for the Unity engine: not the engine, only the members that the plug-in, the example
// host and the tests use, doing their plain work so that the plug-in's jobs run outside the game.
// Installed fonts are read with SixLabors.Fonts; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using SixLabors.Fonts;
using SixLabors.Fonts.Unicode;
using UnityEngine.SceneManagement;
using Face = SixLabors.Fonts.Font;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> live = new List<Object>();
        bool destroyed;

        public Object() { live.Add(this); }

        public virtual string name { get; set; }

        /// <summary>Marks the object destroyed at once; a game object takes its components and children with it.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            live.Remove(obj);
            if (obj is GameObject go)
            {
                foreach (var child in live.OfType<Transform>().Where(t => ReferenceEquals(t.parent, go.transform)).ToArray()) Destroy(child.gameObject);
                foreach (var component in go.components.ToArray()) Destroy(component);
            }
            if (obj is Component c) c.gameObject.components.Remove(c);
        }

        /// <summary>As in the engine, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        internal static T[] Live<T>() => live.OfType<T>().ToArray();

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; }
        /// <summary>Every object here is made at run time, so it lies in the one loaded scene.</summary>
        public Scene scene => new Scene(1);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = Attach(type);
            // Only Awake runs here; the engine also calls OnEnable at once on an active object and
            // Start before its first Update, and this stub calls neither.
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        public Transform parent { get; set; }
        /// <summary>
        /// worldPositionStays is ignored because the stub keeps no positions; the engine would
        /// adjust the local position to keep the world one.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, offsetMin, offsetMax;
    }

    public sealed class CanvasRenderer : Component { }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>Stand-in only: the engine's player loop, one frame a call.</summary>
    public static class FrameLoop
    {
        /// <summary>Advances the unscaled time by step, then calls LateUpdate on every live behaviour that has one.</summary>
        public static void RunFrame(float step)
        {
            Time.unscaledTime += step;
            foreach (var behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                if (behaviour != null) Object.Call(behaviour, "LateUpdate");
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Abs(float f) => Math.Abs(f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object other) => other is Color c && this == c;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    /// <summary>Holds no pixels: nothing is drawn here.</summary>
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }
        public void LoadRawTextureData(byte[] data) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public enum TextureFormat { Alpha8 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }

    /// <summary>The game ships TextMeshPro's shaders, so every name is found.</summary>
    public sealed class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public void SetFloat(string name, float value) => floats[name] = value;
        /// <summary>
        /// True only for names already set through SetFloat; Unity asks the shader, so a property
        /// that the shader declares counts before any value is set.
        /// </summary>
        public bool HasProperty(string name) => floats.ContainsKey(name);
    }

    /// <summary>An installed font, read with SixLabors.Fonts.</summary>
    public sealed class Font : Object
    {
        readonly Face face;

        Font(string name, Face face) { this.name = name; this.face = face; }

        public string[] fontNames => new[] { face.Family.Name };

        public static string[] GetOSInstalledFontNames() => SystemFonts.Families.Select(f => f.Name).ToArray();

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) =>
            SystemFonts.TryGet(fontname, out var family) ? new Font(fontname, family.CreateFont(size)) : null;

        /// <summary>
        /// Empty in this stub; Unity renders the characters into the font's texture so that they
        /// can be drawn.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }

        /// <summary>True only when the font maps the character to a real glyph (glyph id 0 is the missing glyph).</summary>
        public bool HasCharacter(char c) => face.TryGetGlyphs(new CodePoint(c), out var glyphs) && glyphs[0].GlyphMetrics.GlyphId != 0;
    }

    public enum FontStyle { Normal }
    public enum TextAnchor { UpperLeft }
    public enum HorizontalWrapMode { Wrap }
    public enum VerticalWrapMode { Truncate }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public bool IsValid() => handle != 0;
        public bool isLoaded => handle != 0;
    }
}
