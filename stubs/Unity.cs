// Stand-in for the Unity engine (UnityEngine): only the members that the plugin and the game
// stand-in call. Objects, components, the hierarchy, textures, sprites and the life cycle of
// Awake, Start, coroutines and OnDestroy work as Unity runs them; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
#pragma warning disable 660, 661
    public class Object
    {
        public string name { get; set; }
        internal bool destroyed;
        static Object Live(Object o) { return o is null || o.destroyed ? null : o; }
        // A destroyed object compares equal to null, as Unity's do.
        public static bool operator ==(Object a, Object b) { return ReferenceEquals(Live(a), Live(b)); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// Destroys at once, with OnDestroy run inside this call; Unity destroys at the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object o) { if (Live(o) != null) o.Dispose(); }
        internal virtual void Dispose() { destroyed = true; }
        /// <summary>
        /// The clone runs no Awake and keeps the original's name, where Unity calls Awake on active
        /// clones and appends (Clone).
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject c = original.Clone();
            c.transform.SetParent(parent, worldPositionStays);
            return c;
        }
        internal static void Call(object o, string method)
        {
            MethodInfo m = o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(o, null);
        }
    }
#pragma warning restore 660, 661

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; private set; }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            foreach (Type t in components) if (t != typeof(RectTransform)) AddComponent(t);
        }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only sets the flag; Unity also calls OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) { active = value; }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        Component AddComponent(Type t)
        {
            Component c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            // Awake runs even on an inactive object; Unity waits until the object is first active.
            Call(c, "Awake");
            return c;
        }
        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is Transform) transform = (Transform)c;
            if (c is MonoBehaviour) MonoBehaviour.Live.Add((MonoBehaviour)c);
        }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.Find(type.IsInstanceOfType); }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components) if (c is T) found.Add((T)(object)c);
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
        internal GameObject Clone()
        {
            GameObject go = (GameObject)MemberwiseClone();
            go.components = new List<Component>();
            foreach (Component c in components) go.Attach(c.Copy());
            foreach (Transform child in transform.children) child.gameObject.Clone().transform.SetParent(go.transform, false);
            return go;
        }
        internal override void Dispose()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Dispose();
            foreach (Component c in components.ToArray()) c.Dispose();
            transform.SetParent(null, false);
            transform.destroyed = destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        internal virtual Component Copy() { return (Component)MemberwiseClone(); }
        internal override void Dispose()
        {
            // Destroying a Transform is silently ignored here; Unity refuses it with an error.
            if (this is Transform) return;
            gameObject.components.Remove(this);
            base.Dispose();
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            // worldPositionStays is ignored; Unity keeps the world position when it is true.
            if (parent != null) parent.children.Remove(this);
            parent = p;
            if (p != null) p.children.Add(this);
        }
        /// <summary>
        /// Matches direct children by exact name only; Unity's Find also takes a path through
        /// descendants separated by slashes.
        /// </summary>
        public Transform Find(string n) { return children.Find(c => c.gameObject.name == n); }
        public void SetAsLastSibling() { if (parent != null) { parent.children.Remove(this); parent.children.Add(this); } }
        internal override Component Copy()
        {
            Transform t = (Transform)base.Copy();
            t.children = new List<Transform>();
            t.parent = null;
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
        public RectTransform() { anchorMin = anchorMax = pivot = new Vector2(0.5f, 0.5f); sizeDelta = new Vector2(100f, 100f); }
        // Screen rect from the parents' rects; the topmost RectTransform's own size is the screen.
        internal Rect ScreenRect()
        {
            RectTransform p = parent as RectTransform;
            // Ignores scale, rotation and any Canvas scaling, which Unity's layout takes into
            // account.
            if (p == null) return new Rect(0, 0, sizeDelta.x, sizeDelta.y);
            Rect r = p.ScreenRect();
            float w = (anchorMax.x - anchorMin.x) * r.width + sizeDelta.x, h = (anchorMax.y - anchorMin.y) * r.height + sizeDelta.y;
            float x = r.x + (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) * r.width + anchoredPosition.x;
            float y = r.y + (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) * r.height + anchoredPosition.y;
            return new Rect(x - pivot.x * w, y - pivot.y * h, w, h);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// cam is not used; for a ScreenSpaceCamera canvas Unity maps the point through it.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Rect r = rect.ScreenRect();
            return screenPoint.x >= r.x && screenPoint.x <= r.x + r.width && screenPoint.y >= r.y && screenPoint.y <= r.y + r.height;
        }
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal static double Clock { get; private set; }
        List<Coroutine> routines = new List<Coroutine>();
        bool started;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { routine = routine };
            if (routine.MoveNext()) routines.Add(c);
            return c;
        }
        public void StopAllCoroutines() { routines.Clear(); }
        // The host's one call that Unity doesn't have: real time passes, then one frame runs.
        public static void RunFrame(float seconds)
        {
            Clock += seconds;
            foreach (MonoBehaviour b in Live.ToArray())
            {
                // A deactivated object's coroutines resume here when it is active again; Unity
                // stops them on deactivation.
                if (b.destroyed || !b.gameObject.activeInHierarchy) continue;
                if (!b.started && b.enabled) { b.started = true; Call(b, "Start"); }
                foreach (Coroutine c in b.routines.ToArray())
                {
                    // Any other yielded value waits one frame, a yielded Coroutine included, which
                    // Unity waits on until it ends.
                    WaitForSecondsRealtime w = c.routine.Current as WaitForSecondsRealtime;
                    if (b.routines.Contains(c) && (w == null || Clock >= w.until) && !c.routine.MoveNext()) b.routines.Remove(c);
                }
            }
        }
        internal override Component Copy()
        {
            MonoBehaviour b = (MonoBehaviour)base.Copy();
            b.routines = new List<Coroutine>();
            b.started = false;
            return b;
        }
        internal override void Dispose()
        {
            Live.Remove(this);
            routines.Clear();
            Call(this, "OnDestroy");
            base.Dispose();
        }
    }

    public sealed class Coroutine { internal IEnumerator routine; }
    public sealed class WaitForSecondsRealtime
    {
        internal readonly double until;
        public WaitForSecondsRealtime(float time) { until = MonoBehaviour.Clock + time; }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
    }
    public sealed class Camera : Behaviour { }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

    public static class Input { public static Vector3 mousePosition { get; set; } }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect }

    public sealed class Texture2D : Object
    {
        Color32[] pixels;
        bool readable = true;
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { Resize(width, height, new Color32[width * height]); }
        internal void Resize(int w, int h, Color32[] px) { width = w; height = h; pixels = px; }
        Color32[] Readable() { if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable."); return pixels; }
        public Color32[] GetPixels32() { return (Color32[])Readable().Clone(); }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, Readable(), pixels.Length); }
        public void Apply() { Readable(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { Readable(); if (makeNoLongerReadable) readable = false; }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult img;
            // Also accepts formats such as BMP or TGA that the decoder reads, which Unity's
            // LoadImage does not.
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            // Unity keeps rows bottom-up; the decoder gives them top-down.
            Color32[] px = new Color32[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            tex.Resize(img.Width, img.Height, px);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            // pivot, pixelsPerUnit, extrude and meshType are dropped; the sprite keeps only its
            // texture and rect.
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float sqrMagnitude { get { return x * x + y * y; } }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        /// <summary>
        /// Prints plain numbers such as (1, 2); Unity prints a fixed count of decimals.
        /// </summary>
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
    }
}
