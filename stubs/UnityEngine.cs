// Stand-in for the Unity engine (UnityEngine), not Unity: only the members that LanvaTor, the game's
// stand-in and the example call. EngineLoop sends the Unity messages one frame a Step; transforms
// form a hierarchy; Physics sphere-casts against box colliders; GUI hit-tests clicks and drags
// through groups and GUI.matrix and keeps what each repaint drew in GUI.Drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        public string name { get; set; }
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        public static void Destroy(Object value)
        {
            // Destroys at once, running OnDisable and OnDestroy before returning, unlike Unity,
            // which delays destruction to the end of the frame.
            if (value) value.Teardown();
        }
        private protected virtual void Teardown() => destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            All.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeInHierarchy => this && active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag: no OnEnable or OnDisable is sent, unlike Unity's SetActive, which
        /// sends them to the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour) EngineLoop.Attach(behaviour);
            return component;
        }

        private protected override void Teardown()
        {
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            foreach (var component in components.ToArray()) Destroy(component);
            All.Remove(this);
            base.Teardown();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.Descendants().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        private protected override void Teardown()
        {
            gameObject.components.Remove(this);
            base.Teardown();
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool isActiveAndEnabled => this && isEnabled && gameObject.activeInHierarchy;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                var was = isActiveAndEnabled;
                isEnabled = value;
                if (was != isActiveAndEnabled) EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        private protected override void Teardown()
        {
            if (isActiveAndEnabled) EngineLoop.Send(this, "OnDisable");
            EngineLoop.Send(this, "OnDestroy");
            EngineLoop.Behaviours.Remove(this);
            base.Teardown();
        }
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            // Parent scale is ignored here, unlike Unity, whose world position also scales the
            // local position by the parents' scale.
            get => parent ? parent.position + parent.rotation * localPosition : localPosition;
            set => localPosition = parent ? Quaternion.Inverse(parent.rotation) * (value - parent.position) : value;
        }

        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;

        public void SetParent(Transform value, bool worldPositionStays)
        {
            var kept = position;
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
            // Only world position is kept; Unity also keeps world rotation and scale when
            // worldPositionStays is true.
            if (worldPositionStays) position = kept;
        }

        internal IEnumerable<Transform> Descendants() => children.SelectMany(c => c.Descendants()).Prepend(this);
    }

    /// <summary>Stand-in for Unity's player loop: Step runs one frame of messages on live behaviours.</summary>
    public static class EngineLoop
    {
        internal static readonly List<Behaviour> Behaviours = new();
        private static readonly HashSet<Behaviour> started = new();
        private static readonly List<Event> events = new();

        internal static void Attach(Behaviour behaviour)
        {
            Behaviours.Add(behaviour);
            Send(behaviour, "Awake");
            if (behaviour.isActiveAndEnabled) Send(behaviour, "OnEnable");
        }

        /// <summary>Queues a mouse event at a screen point for the next frame's OnGUI passes.</summary>
        public static void Mouse(EventType type, float x, float y) => events.Add(new Event { type = type, x = x, y = y });

        public static void Step(float deltaTime)
        {
            Time.time += deltaTime;
            foreach (var behaviour in Live()) if (started.Add(behaviour)) Send(behaviour, "Start");
            foreach (var behaviour in Live()) Send(behaviour, "Update");
            foreach (var behaviour in Live()) Send(behaviour, "LateUpdate");
            // Each event gets one OnGUI pass per live behaviour with no Layout event before it,
            // unlike Unity, which sends one first.
            events.Add(new Event { type = EventType.Repaint });
            foreach (var current in events.ToArray())
            {
                Event.current = current;
                if (current.type == EventType.Repaint) GUI.Drawn.Clear();
                foreach (var behaviour in Live())
                {
                    GUI.BeginPass();
                    Send(behaviour, "OnGUI");
                }
            }
            events.Clear();
            Input.Down.Clear();
        }

        /// <summary>Destroys every object and restarts the clock, so a new world starts empty.</summary>
        public static void Reset()
        {
            foreach (var gameObject in GameObject.All.ToArray()) Object.Destroy(gameObject);
            Time.time = 0f;
            events.Clear();
            Input.Down.Clear();
            GUIUtility.hotControl = 0;
        }

        private static Behaviour[] Live() => Behaviours.Where(b => b.isActiveAndEnabled).ToArray();

        internal static void Send(Behaviour behaviour, string message)
        {
            var method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            // An exception thrown by a message propagates out of Step and ends the frame, unlike
            // Unity, which logs it and goes on with the other behaviours.
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException exception) { ExceptionDispatchInfo.Throw(exception.InnerException); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime => time;
    }

    public enum KeyCode { None, F8, F10 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        /// <summary>A key pressed by the host, down for the next frame.</summary>
        public static void Press(KeyCode key) => Down.Add(key);
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Takes the first enabled camera and ignores tags, unlike Unity, which takes the first
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => EngineLoop.Behaviours.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public static Vector3 zero => default;
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        // Unity's order: z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);

        private static Quaternion Axis(Vector3 axis, float degrees)
        {
            var half = degrees * Mathf.Deg2Rad / 2f;
            var sin = MathF.Sin(half);
            return new Quaternion(axis.x * sin, axis.y * sin, axis.z * sin, MathF.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(axis, v);
            return v + q.w * t + Vector3.Cross(axis, t);
        }
    }

    public struct Matrix4x4
    {
        private Vector3 translation, scale;
        private Quaternion rotation;
        public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new() { translation = pos, rotation = q, scale = s };
        public Vector3 MultiplyPoint(Vector3 point) => translation + rotation * Vector3.Scale(scale, point);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
        internal bool Contains(float px, float py) => px >= x && px < x + width && py >= y && py < y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
        public static Color white => new(1f, 1f, 1f);
        /// <summary>
        /// Compares exactly, unlike Unity's Color equality, which tolerates tiny differences as
        /// Vector4 equality does.
        /// </summary>
        public static bool operator ==(Color p, Color q) => p.r == q.r && p.g == q.g && p.b == q.b && p.a == q.a;
        public static bool operator !=(Color p, Color q) => !(p == q);
    }

    public static class ColorUtility
    {
        /// <summary>Reads #RGB, #RGBA, #RRGGBB or #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string text, out Color color)
        {
            color = default;
            // Only # forms are read; Unity also accepts colour names such as red.
            if (text is null || !text.StartsWith('#')) return false;
            var hex = text[1..];
            if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(c => $"{c}{c}"));
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value)) return false;
            color = new Color((value >> 24) / 255f, (value >> 16 & 255) / 255f, (value >> 8 & 255) / 255f, (value & 255) / 255f);
            return true;
        }

        public static string ToHtmlStringRGB(Color color) => $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";
        private static int Byte(float channel) => Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f);
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = PI / 180f;
        /// <summary>
        /// With no values this throws, unlike Unity's Mathf.Min, which returns 0.
        /// </summary>
        public static float Min(params float[] values) => values.Min();
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Round(float value) => MathF.Round(value);
        public static int RoundToInt(float value) => (int)MathF.Round(value);
        public static float Sin(float value) => MathF.Sin(value);
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public int[] triangles { get; set; }
    }

    public sealed class Shader : Object
    {
        private static readonly string[] Shipped = ["Standard", "Unlit/Color"];
        private static readonly Dictionary<string, int> ids = new();
        public static Shader Find(string name) => Shipped.Contains(name) ? new Shader { name = name } : null;
        public static int PropertyToID(string name) => ids.TryGetValue(name, out var id) ? id : ids[name] = ids.Count + 1;
    }

    public sealed class Material(Shader shader) : Object
    {
        public Shader shader { get; } = shader;
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, Color> colors = new();
        public bool isEmpty => colors.Count == 0;
        public void SetColor(int id, Color color) => colors[id] = color;
        public Color GetColor(int id) => colors.GetValueOrDefault(id);
    }

    public class Renderer : Component
    {
        private Dictionary<int, Color> block = new();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new(properties.colors);
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.colors = new(block);
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => (this.width, this.height) = (width, height);
        public static Texture2D whiteTexture { get; } = new(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

        /// <summary>Takes a PNG's size from its IHDR chunk; refuses bytes that are not a PNG.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            // Only the PNG header's size is read and no pixels are decoded; JPEG data is refused,
            // unlike Unity, which also loads JPEG.
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(Signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            texture.width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            texture.height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return texture.width > 0 && texture.height > 0;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public float distance { get; internal set; }
    }

    public sealed class BoxCollider : Component
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public static class LayerMask
    {
        private static readonly string[] Layers = ["Default", "World", "Terrain"];
        public static int GetMask(params string[] names) => names.Select(n => Array.IndexOf(Layers, n)).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public static class Physics
    {
        /// <summary>
        /// Sweeps the sphere against axis-aligned box colliders, each grown by the radius; boxes the
        /// sphere starts inside are not hit.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var best = float.PositiveInfinity;
            // Only BoxCollider components are tested, and their rotation and the transform's scale
            // are ignored, unlike Unity, which sweeps every collider type in its true pose.
            foreach (var box in GameObject.All.Where(o => o.activeInHierarchy && (layerMask & 1 << o.layer) != 0).SelectMany(o => o.components.OfType<BoxCollider>()))
            {
                float near = float.NegativeInfinity, far = maxDistance;
                var center = box.transform.position + box.center;
                for (var axis = 0; axis < 3; axis++)
                {
                    // Growing each axis by the radius makes the corners square, so hits near a
                    // box's edge come earlier than Unity's rounded sphere sweep would give.
                    float start = origin[axis], step = direction[axis], half = box.size[axis] / 2f + radius;
                    if (MathF.Abs(step) < 1e-6f)
                    {
                        if (MathF.Abs(start - center[axis]) > half) far = -1f;
                        continue;
                    }
                    // Distances are counted in lengths of direction, so they equal world units
                    // only for a unit direction; Unity normalises the direction first.
                    float t1 = (center[axis] - half - start) / step, t2 = (center[axis] + half - start) / step;
                    near = MathF.Max(near, MathF.Min(t1, t2));
                    far = MathF.Min(far, MathF.Max(t1, t2));
                }
                if (near >= 0f && near <= far) best = MathF.Min(best, near);
            }
            hitInfo = new RaycastHit { distance = best };
            return best <= maxDistance;
        }
    }

    public enum EventType { MouseDown, MouseUp, MouseDrag, Repaint }

    public sealed class Event
    {
        internal float x, y;
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
        public EventType rawType => type;
    }

    public enum TextAnchor { UpperLeft, MiddleRight }
    public enum ScaleMode { StretchToFill, ScaleToFit }

    public sealed class GUIContent(string text)
    {
        public string text { get; } = text;
    }

    public sealed class GUIStyle
    {
        public string name;
        public int fontSize;
        public TextAnchor alignment;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) => (name, fontSize, alignment) = (other.name, other.fontSize, other.alignment);
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new() { name = "label" };
        public GUIStyle button { get; } = new() { name = "button" };
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
    }

    /// <summary>What a repaint drew: the kind of control, its text, where on screen, highlighted.</summary>
    public readonly record struct GUIDrawing(string Kind, string Text, Rect Screen, bool On);

    public static class GUI
    {
        private static readonly Stack<Vector3> groups = new();
        private static Vector3 offset;
        private static int lastId;
        public static readonly List<GUIDrawing> Drawn = new();
        public static GUISkin skin { get; } = new();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// depth is stored but never read, so it changes neither drawing order nor which control
        /// gets a click, unlike Unity.
        /// </summary>
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool changed { get; set; }
        public static bool enabled { get; set; } = true;

        internal static void BeginPass()
        {
            lastId = 0;
            changed = false;
            groups.Clear();
            offset = Vector3.zero;
            matrix = Matrix4x4.identity;
        }

        public static void BeginGroup(Rect position)
        {
            groups.Push(offset);
            offset += new Vector3(position.x, position.y, 0f);
        }

        public static void EndGroup() => offset = groups.Pop();

        public static void Label(Rect position, string text, GUIStyle style = null) => Draw("Label", text, position, false);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true) =>
            Draw(image == Texture2D.whiteTexture ? "Fill" : "Texture", image == Texture2D.whiteTexture ? "#" + ColorUtility.ToHtmlStringRGB(color) : image.name, position, false);

        public static bool Button(Rect position, string text, GUIStyle style = null)
        {
            Draw("Button", text, position, backgroundColor != Color.white);
            return Click(++lastId, ToScreen(position));
        }

        public static int Toolbar(Rect position, int selected, GUIContent[] contents, GUIStyle style)
        {
            var width = position.width / contents.Length;
            var result = selected;
            for (var index = 0; index < contents.Length; index++)
            {
                var cell = new Rect(position.x + index * width, position.y, width, position.height);
                Draw("Toolbar", contents[index].text, cell, index == selected);
                if (Click(++lastId, ToScreen(cell))) (result, changed) = (index, true);
            }
            return result;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            var id = ++lastId;
            var screen = ToScreen(position);
            var current = Event.current;
            Draw("Slider", value.ToString("0.###", CultureInfo.InvariantCulture), position, false);
            if (enabled && current.type == EventType.MouseDown && screen.Contains(current.x, current.y)) GUIUtility.hotControl = id;
            else if (current.type == EventType.MouseUp && GUIUtility.hotControl == id) GUIUtility.hotControl = 0;
            if (GUIUtility.hotControl != id || current.type == EventType.Repaint) return value;
            var dragged = leftValue + Mathf.Clamp01((current.x - screen.x) / screen.width) * (rightValue - leftValue);
            changed |= dragged != value;
            return dragged;
        }

        // A click is a MouseDown that takes the control and a MouseUp over it that lets it go.
        private static bool Click(int id, Rect screen)
        {
            var current = Event.current;
            if (!enabled) return false;
            if (current.type == EventType.MouseDown && screen.Contains(current.x, current.y)) GUIUtility.hotControl = id;
            else if (current.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                return screen.Contains(current.x, current.y);
            }
            return false;
        }

        private static Rect ToScreen(Rect local)
        {
            var min = matrix.MultiplyPoint(offset + new Vector3(local.x, local.y, 0f));
            var max = matrix.MultiplyPoint(offset + new Vector3(local.x + local.width, local.y + local.height, 0f));
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        private static void Draw(string kind, string text, Rect position, bool on)
        {
            if (Event.current.type == EventType.Repaint) Drawn.Add(new GUIDrawing(kind, text, ToScreen(position), on));
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active;
        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>Makes the named scene the active one; the host swaps the world's contents.</summary>
        public static void LoadScene(string sceneName)
        {
            // Switches at once and fires activeSceneChanged before returning; Unity's LoadScene
            // completes in the next frame and unloads the current scene's objects.
            var previous = active;
            active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}
