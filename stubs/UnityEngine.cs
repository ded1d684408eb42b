/*
 * Stand-in for the Unity engine (UnityEngine): an object model with no renderer. It keeps the
 * hierarchy, active state and components, runs Awake on AddComponent and OnDestroy on Destroy,
 * clones hierarchies on Instantiate, and works out RectTransform places without rotation or scale.
 * Input and Time are set by the host's frames (Host.cs). Only the members the plug-in uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private string objectName = "";
        internal bool destroyed;
        public HideFlags hideFlags;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return base.GetHashCode(); }

        // Destroyed at once (Unity waits for the frame's end); a destroyed object == null.
        public static void Destroy(Object o)
        {
            if ((object)o == null || o.destroyed) return;
            if (o is GameObject g) g.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.destroyed = true;
        }
        public static void DestroyImmediate(Object o) { Destroy(o); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }

        // Clones the whole GameObject (or the one holding a component) under parent. References
        // to objects inside the clone point at their copies; delegates and runtime listeners are
        // not copied, as in Unity.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // An original that is neither a GameObject nor a Component, such as a Material, fails
            // this cast here, while Unity clones such an object on its own.
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            // The root copy keeps the original's name unchanged, while Unity adds "(Clone)" to the
            // name of the object it instantiates.
            var copy = source.CloneTree(map);
            foreach (var clone in map.Values.OfType<Component>()) Remap(clone, map);
            copy.transform.SetParent(parent, worldPositionStays);
            // Awake runs here on every cloned behaviour, even one on an inactive copy or under an
            // inactive parent; Unity wakes only those in an active hierarchy and waits with the
            // rest until they are activated.
            foreach (var clone in map.Values.OfType<MonoBehaviour>()) clone.Call("Awake");
            return (T)map[original];
        }

        private static void Remap(Component clone, Dictionary<Object, Object> map)
        {
            for (var t = clone.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(clone);
                    if (v is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(clone, mapped);
                    else if (v is Delegate) f.SetValue(clone, null);
                    else if (v is Events.UnityEventBase) f.SetValue(clone, Activator.CreateInstance(v.GetType()));
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Attach(types.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform());
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        private GameObject(bool bare) { }

        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only sets the flag; Unity also sends OnEnable or OnDisable to the behaviours beneath and
        /// wakes any not yet woken.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour m) MonoBehaviour.live.Add(m);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>
        /// Awake runs at once even on an inactive object, and nothing here calls OnEnable or Start;
        /// Unity waits with Awake until the object is active and then also calls OnEnable and later
        /// Start.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            (c as MonoBehaviour)?.Call("OnDestroy");
            components.Remove(c);
            if (c is MonoBehaviour m) MonoBehaviour.live.Remove(m);
            c.destroyed = true;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray()) { (c as MonoBehaviour)?.Call("OnDestroy"); if (c is MonoBehaviour m) MonoBehaviour.live.Remove(m); c.destroyed = true; }
            transform.SetParent(null, false);
            destroyed = true;
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(true) { name = name, active = active, hideFlags = hideFlags };
            map[this] = copy;
            foreach (var c in components)
            {
                var clone = c.CloneComponent();
                map[c] = clone;
                copy.Attach(clone);
            }
            foreach (var child in transform.children) child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        // Depth first, this object's own components before its children's.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Inactive objects up the chain are searched too, unlike Unity, whose overload without
        /// includeInactive skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        internal virtual Component CloneComponent() { return (Component)MemberwiseClone(); }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Every live behaviour, so the host's frame can call Update as Unity's player loop does.
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        internal void Call(string message)
        {
            for (var t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }

        // Update on every active and enabled behaviour, in the order they were added.
        public static void UpdateAll()
        {
            foreach (var m in live.ToArray())
                if (!m.destroyed && m.enabled && m.gameObject.activeInHierarchy) m.Call("Update");
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 local;

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public int childCount { get { return children.Count; } }

        internal override Component CloneComponent()
        {
            var t = (Transform)base.CloneComponent();
            t.children = new List<Transform>();
            t.parentTransform = null;
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var world = position;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        // A path of child names separated by '/', inactive children included.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        /// <summary>
        /// An object with no parent gives 0 here, and SetSiblingIndex leaves it where it is, while
        /// Unity orders such objects among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() { return parentTransform == null ? 0 : parentTransform.children.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            var list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public virtual Vector3 localPosition { get { return local; } set { local = value; } }
        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.position + localPosition; }
            set { localPosition = parentTransform == null ? value : value - parentTransform.position; }
        }
        public Vector3 InverseTransformPoint(Vector3 p) { return p - position; }
        public Vector3 TransformVector(Vector3 v) { return v; }
    }

    // Places its pivot at anchoredPosition from the anchor point in the parent's rect; size is the
    // anchors' span of the parent plus sizeDelta.
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);
        private float z;

        private Rect ParentRect { get { return parent is RectTransform p ? p.rect : default(Rect); } }

        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorPoint
        {
            get
            {
                var p = ParentRect;
                var a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return p.min + Vector2.Scale(p.size, a);
            }
        }

        public override Vector3 localPosition
        {
            get { var v = AnchorPoint + anchoredPosition; return new Vector3(v.x, v.y, z); }
            set { anchoredPosition = (Vector2)value - AnchorPoint; z = value.z; }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            var p = position;
            corners[0] = p + new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = p + new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = p + new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = p + new Vector3(r.xMax, r.yMin, 0f);
        }
    }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public Camera worldCamera;

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    root = t.gameObject.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public static class RectTransformUtility
    {
        // The overlay canvas puts world space on screen space, so a screen point is a world point.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        private readonly Color32[] pixels;
        public readonly int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;

        /// <summary>
        /// The format and mipChain arguments are ignored here, unlike Unity, which uses them to set
        /// up the texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        /// <summary>
        /// Does nothing here, while Unity's Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot and pixelsPerUnit arguments are ignored here, unlike Unity, which keeps them
        /// on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public class Font : Object { }

    public class Material : Object
    {
        public readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        public bool HasProperty(string property) { return vectors.ContainsKey(property); }
        public Vector4 GetVector(string property) { return vectors[property]; }
    }

    public static class Debug
    {
        // What was logged, for the host to print; BepInEx's log sources write here too.
        public static readonly List<string> Lines = new List<string>();
        public static void Log(object message) { Lines.Add("[Info   : Unity] " + message); }
        public static void LogWarning(object message) { Lines.Add("[Warning: Unity] " + message); }
        public static void LogError(object message) { Lines.Add("[Error  : Unity] " + message); }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float timeScale = 1f;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None = 0, Backspace = 8, Return = 13, Escape = 27, Space = 32, A = 97, B = 98, C = 99, V = 118, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, Mouse0 = 323, Mouse1 = 324 }

    // Keys held, and those that went down this frame, as the host's frame set them.
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; internal set; }
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
    }
}
