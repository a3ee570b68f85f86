// Stand-in for the Unity engine (which can't be had here): objects, components, frames and the value
// types that the plugin uses. Nothing is rendered; Engine runs frames for the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal bool _destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>
        /// Destroy takes effect at once here, and OnDestroy runs inside the call; Unity delays the
        /// destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyAll();
            else if (obj is Component c && !c._destroyed) c.gameObject.RemoveComponent(c);
            else if (obj != null) obj._destroyed = true;
        }

        /// <summary>A copy of the object with its own instance id, not yet destroyed.</summary>
        internal Object Copy()
        {
            var o = (Object)MemberwiseClone();
            o._id = ++_nextId;
            o._destroyed = false;
            return o;
        }

        /// <summary>Copies a (prefab) object with its components and children, active.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position)
        {
            // The clone keeps the original's name and is always made active; Unity appends
            // "(Clone)" to the name and leaves the clone inactive when the original is inactive.
            // Fields are copied member by member, so references to objects inside the original
            // keep pointing there, whereas Unity redirects them to the matching copies.
            var go = original.CloneTree(null);
            go.transform.position = position;
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Only behaviours that were added as MonoBehaviours are searched, so asking for another
        /// component type, such as Transform or Image, gives an empty array here, unlike Unity.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Behaviours.Where(b => b && b.gameObject.activeInHierarchy).OfType<T>().ToArray();

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) =>
            Alive(a) || Alive(b) ? ReferenceEquals(a, b) && Alive(a) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        private List<Component> _components = new List<Component>();
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            _components.Add(transform);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb) Engine.Added(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject._components.OfType<T>());
            foreach (var child in t.Children) Collect(child, includeInactive, found);
        }

        public void SetActive(bool value)
        {
            // No OnEnable or OnDisable is sent here or anywhere in this stub, for this call or for
            // changes to enabled; Unity sends them.
            activeSelf = value;
            // An object that becomes active wakes its behaviours, and its children's, that have
            // not had Awake yet.
            if (activeInHierarchy)
                foreach (var mb in GetComponentsInChildren<MonoBehaviour>(false)) Engine.Wake(mb);
        }

        internal GameObject CloneTree(Transform parent)
        {
            var go = (GameObject)Copy();
            go.transform = (Transform)transform.Copy();
            go.transform.gameObject = go;
            go.transform.Children = new List<Transform>();
            go.transform.parent = null;
            go.transform.SetParent(parent);
            go._components = new List<Component> { go.transform };
            go.activeSelf = false;
            foreach (var c in _components)
            {
                if (c is Transform) continue;
                var cc = (Component)c.Copy();
                cc.gameObject = go;
                go._components.Add(cc);
                if (cc is MonoBehaviour mb) { mb._awake = mb._started = false; Engine.Added(mb); }
            }
            foreach (var child in transform.Children)
                child.gameObject.CloneTree(go.transform).activeSelf = child.gameObject.activeSelf;
            return go;
        }

        internal void RemoveComponent(Component c)
        {
            _components.Remove(c);
            c._destroyed = true;
            if (c is MonoBehaviour mb) Engine.Removed(mb);
        }

        internal void DestroyAll()
        {
            if (_destroyed) return;
            _destroyed = true;
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyAll();
            foreach (var c in _components.ToList()) RemoveComponent(c);
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awake, _started;
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new List<Transform>();
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; internal set; }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        /// <summary>
        /// Only a direct child with exactly that name is found; Unity also accepts a path of names
        /// separated by slashes.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.gameObject.name == n);

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            // Only the parent link changes: position is stored per transform and does not follow
            // the parent, and worldPositionStays is ignored, whereas in Unity position is a world
            // position derived through the parents.
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    /// <summary>
    /// The host's side of the engine: runs frames and quits. Each frame: Start before a behaviour's
    /// first Update, Update, LateUpdate, then OnGUI for each event (see GUI).
    /// </summary>
    public static partial class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Added(MonoBehaviour mb)
        {
            Behaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy) Wake(mb);
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (mb._awake || mb._destroyed) return;
            mb._awake = true;
            Send(mb, "Awake");
        }

        internal static void Removed(MonoBehaviour mb)
        {
            Behaviours.Remove(mb);
            if (mb._awake) Send(mb, "OnDestroy");
        }

        internal static void Send(MonoBehaviour mb, string message)
        {
            var type = mb.GetType();
            if (!Messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            try { m?.Invoke(mb, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"Exception in {type.Name}.{message}: {e.InnerException}"); }
        }

        private static List<MonoBehaviour> Live() =>
            Behaviours.Where(b => b && b._awake && b.enabled && b.gameObject.activeInHierarchy).ToList();

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Frame(float dt = 0.1f)
        {
            Time.deltaTime = dt;
            foreach (var b in Live()) if (b && !b._started) { b._started = true; Send(b, "Start"); }
            foreach (var b in Live()) if (b) Send(b, "Update");
            foreach (var b in Live()) if (b) Send(b, "LateUpdate");
            GUI.RunEvents(Live());
        }

        /// <summary>Quits: OnApplicationQuit, then every object is destroyed (OnDestroy), the newest first.</summary>
        public static void Quit()
        {
            foreach (var b in Live()) Send(b, "OnApplicationQuit");
            foreach (var b in Enumerable.Reverse(Behaviours.ToList())) if (b) Object.Destroy(b.gameObject.transform.root());
            Behaviours.Clear();
            GUI.Reset();
        }

        private static GameObject root(this Transform t) => t.parent == null ? t.gameObject : t.parent.root();
    }

    public static class Time { public static float deltaTime { get; internal set; } }

    public static class Screen
    {
        /// <summary>
        /// Screen size is settable here; in Unity width and height are read-only.
        /// </summary>
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => (x, y).GetHashCode();
        public override string ToString() => $"({x:0.0}, {y:0.0})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
        /// <summary>
        /// Components are compared exactly; Unity's == for vectors treats nearly equal vectors as
        /// equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", x, y, z);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0}, {1:0}, {2:0}x{3:0})", x, y, width, height);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        // Unity rounds halves to even, as Math.Round does.
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        public void SetPixels(Color[] colors) => colors.CopyTo(_pixels, 0);
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, name = texture.name };
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public bool preserveAspect { get; set; }
        /// <summary>
        /// Throws when the object was made with a plain Transform: adding an Image here never swaps
        /// in a RectTransform as Unity does.
        /// </summary>
        public RectTransform rectTransform => (RectTransform)transform;
    }
}
