// Stand-in for the UnityEngine core: objects that are destroyed at the end of the frame and then
// compare equal to null, GameObjects with components and a parent chain, Transform/RectTransform
// with Unity's layout formulas, textures with real pixels, the frame clock and the keyboard.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppObjectBase
    {
        /// <summary>Every object not destroyed yet, in creation order.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<Object> DestroyQueue = new List<Object>();

        private bool _destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { Live.Add(this); }

        public Object(IntPtr pointer) : base(pointer) { Live.Add(this); }

        /// <summary>Marks the object for destruction at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null && !DestroyQueue.Contains(obj)) DestroyQueue.Add(obj);
        }

        /// <summary>Runs at the end of every frame: destroys what was marked.</summary>
        internal static void DestroyMarked()
        {
            while (DestroyQueue.Count > 0)
            {
                Object obj = DestroyQueue[0];
                DestroyQueue.RemoveAt(0);
                if (!obj._destroyed) obj.DestroyImmediate();
            }
        }

        internal virtual void DestroyImmediate()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        /// <summary>A copy of the object and, for a GameObject, of its children and components.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            T copy = (T)original.CloneInto(map);
            copy.name = original.name + "(Clone)";
            foreach (Object clone in map.Values) clone.RemapReferences(map);
            // Parenting happens only when the original is a GameObject. A component original is
            // copied alone: its gameObject still points at the original's object, and the parent
            // argument is ignored. Unity instead copies the component's whole GameObject, parents
            // it, and returns the copied component.
            if (copy is GameObject go && parent != null) go.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        internal virtual Object CloneInto(Dictionary<Object, Object> map)
        {
            var clone = (Object)MemberwiseClone();
            clone.NewPointer();
            Live.Add(clone);
            map[this] = clone;
            return clone;
        }

        /// <summary>References to objects that were copied along now point at their copies.</summary>
        private void RemapReferences(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(this) is Object old && map.TryGetValue(old, out Object copy))
                        f.SetValue(this, copy);
        }

        private static bool IsNull(Object o) => o is null || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);

        public override int GetHashCode() => Pointer.GetHashCode();

        public override string ToString() => name;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not, assets included.</summary>
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Object.Live.OfType<T>().ToArray());
    }

    public sealed class GameObject : Object
    {
        private List<Component> _components = new List<Component>();
        private bool _active = true;

        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// This only flips the flag. Unity also runs OnEnable or OnDisable on the object's
        /// behaviours when it is activated or deactivated.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T)))
            {
                if (transform is T existing) return existing;
                var rect = new T();
                ((Transform)(Component)rect).TakeOver(transform);
                _components.Remove(transform);
                transform.DestroyImmediate();
                Attach(rect);
                return rect;
            }
            var component = new T();
            Attach(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
            if (component is Transform t) transform = t;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in _components)
                if (c is T match && c != null) return match;
            return null;
        }

        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go._components)
                if (c is T match && c != null) found.Add(match);
            foreach (Transform child in go.transform.Children)
                Collect(child.gameObject, includeInactive, found);
        }

        internal void RemoveComponent(Component component) => _components.Remove(component);

        internal IEnumerable<Component> Components => _components;

        internal override void DestroyImmediate()
        {
            transform.SetParent(null, false);
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyImmediate();
            foreach (Component c in _components.ToArray()) c.DestroyImmediate();
            base.DestroyImmediate();
        }

        internal override Object CloneInto(Dictionary<Object, Object> map)
        {
            var clone = (GameObject)base.CloneInto(map);
            clone._components = new List<Component>();
            foreach (Component c in _components) clone.Attach((Component)c.CloneInto(map));
            foreach (Transform child in transform.Children)
                ((GameObject)child.gameObject.CloneInto(map)).transform.SetParent(clone.transform, false);
            return clone;
        }
    }

    public class Component : Object
    {
        public Component() { }

        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal override void DestroyImmediate()
        {
            gameObject?.RemoveComponent(this);
            base.DestroyImmediate();
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }

        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<Type, MethodInfo> UpdateMethods = new Dictionary<Type, MethodInfo>();

        public MonoBehaviour() { }

        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        /// <summary>Calls Update, by name as Unity does, on every enabled behaviour of an active object.</summary>
        internal static void UpdateAll()
        {
            // This loop sends only Update. Unity also sends Awake, Start, LateUpdate and its other
            // messages to behaviours.
            foreach (MonoBehaviour b in Live.OfType<MonoBehaviour>().ToArray())
            {
                if (b == null || !b.enabled || b.gameObject == null || !b.gameObject.activeInHierarchy) continue;
                Type type = b.GetType();
                if (!UpdateMethods.TryGetValue(type, out MethodInfo update))
                    UpdateMethods[type] = update = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                update?.Invoke(b, null);
            }
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        private List<Transform> _children = new List<Transform>();

        public Transform parent => _parent;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localPosition { get => LocalPosition; set => SetLocalPosition(value); }

        internal IReadOnlyList<Transform> Children => _children;

        private Vector3 _localPosition;

        internal virtual Vector3 LocalPosition => _localPosition;

        internal virtual void SetLocalPosition(Vector3 value) => _localPosition = value;

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = TransformPoint(Vector3.zero);
            Vector3 scale = lossyScale;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            if (!worldPositionStays) return;
            localPosition = newParent == null ? world : newParent.InverseTransformPoint(world);
            localScale = newParent == null ? scale : Vector3.Divide(scale, newParent.lossyScale);
        }

        /// <summary>
        /// Only position and scale are applied, since this stub has no rotation. Unity's
        /// TransformPoint also applies each level's rotation.
        /// </summary>
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 local = LocalPosition + Vector3.Scale(localScale, position);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 inParent = _parent == null ? position : _parent.InverseTransformPoint(position);
            return Vector3.Divide(inParent - LocalPosition, localScale);
        }

        /// <summary>Takes the place of the transform it replaces, as a RectTransform does.</summary>
        internal void TakeOver(Transform old)
        {
            localScale = old.localScale;
            SetLocalPosition(old.LocalPosition);
            _parent = old._parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(old)] = this;
            old._parent = null;
            _children = old._children;
            old._children = new List<Transform>();
            foreach (Transform child in _children) child._parent = this;
        }

        internal override Object CloneInto(Dictionary<Object, Object> map)
        {
            var clone = (Transform)base.CloneInto(map);
            clone._parent = null;
            clone._children = new List<Transform>();
            return clone;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        /// <summary>The rectangle in local space: its size minus the pivot's share.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parent is RectTransform p) size += Vector2.Scale(anchorMax - anchorMin, p.rect.size);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The pivot's place in the parent: the anchor reference point plus anchoredPosition.</summary>
        internal override Vector3 LocalPosition
        {
            get
            {
                if (parent is not RectTransform p) return anchoredPosition;
                Rect r = p.rect;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return r.position + Vector2.Scale(anchor, r.size) + anchoredPosition;
            }
        }

        internal override void SetLocalPosition(Vector3 value) =>
            anchoredPosition += (Vector2)(value - LocalPosition);
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public abstract class Texture : Object
    {
        /// <summary>The pixels the GPU draws, row 0 at the bottom.</summary>
        internal Color32[] GpuPixels;

        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        /// <summary>
        /// This always takes the nearest pixel and clamps the coordinates to the edge, ignoring
        /// filterMode and wrapMode. Unity filters bilinearly when filterMode is Bilinear and tiles
        /// the texture when wrapMode is Repeat.
        /// </summary>
        internal Color32 Sample(float u, float v)
        {
            int x = Math.Clamp((int)MathF.Floor(u * width), 0, width - 1);
            int y = Math.Clamp((int)MathF.Floor(v * height), 0, height - 1);
            return GpuPixels[y * width + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _cpuPixels;
        private readonly bool _readable;

        /// <summary>
        /// format and mipChain are ignored here. Pixels are always stored as Color32 and no mip
        /// levels exist, whereas Unity stores the texture in the requested format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, true) { }

        private Texture2D(int width, int height, bool readable)
        {
            this.width = width;
            this.height = height;
            _readable = readable;
            _cpuPixels = new Color32[width * height];
            GpuPixels = new Color32[width * height];
        }

        /// <summary>A texture as a built game ships it: drawable, but its pixels are not readable.</summary>
        internal static Texture2D Asset(string name, int width, int height, Color32[] pixels)
        {
            var texture = new Texture2D(width, height, false) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            texture.GpuPixels = (Color32[])pixels.Clone();
            return texture;
        }

        public Il2CppStructArray<Color32> GetPixels32()
        {
            if (!_readable) throw new UnityException($"Texture '{name}' is not readable.");
            return new Il2CppStructArray<Color32>(_cpuPixels);
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            if (!_readable) throw new UnityException($"Texture '{name}' is not readable.");
            if (colors.Length != _cpuPixels.Length) throw new ArgumentException("Array size must be width * height.");
            for (int i = 0; i < colors.Length; i++) _cpuPixels[i] = colors[i];
        }

        /// <summary>Uploads the CPU pixels to the GPU copy.</summary>
        public void Apply()
        {
            if (!_readable) throw new UnityException($"Texture '{name}' is not readable.");
            GpuPixels = (Color32[])_cpuPixels.Clone();
        }

        /// <summary>Reads pixels of the active render texture into this texture's CPU pixels.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active ?? throw new UnityException("ReadPixels needs an active RenderTexture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    // Pixels falling outside either texture are skipped without notice. Unity
                    // reports reading outside the active render texture as an error.
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height)
                        _cpuPixels[dy * width + dx] = rt.GpuPixels[sy * rt.width + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        private RenderTexture(int width, int height)
        {
            this.width = width;
            this.height = height;
            GpuPixels = new Color32[width * height];
        }

        /// <summary>
        /// This always builds a new texture and ignores depthBuffer, format and readWrite. Unity
        /// pools temporaries and can hand back one that was released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height) { name = "TempBuffer" };

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Draws the source over the whole destination, sampling it at uv * scale + offset.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // The destination is not made the active render texture here. Unity's Blit leaves dest
            // as RenderTexture.active afterwards.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.GpuPixels[y * dest.width + x] = source.Sample(
                        (x + 0.5f) / dest.width * scale.x + offset.x,
                        (y + 0.5f) / dest.height * scale.y + offset.y);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public Vector2 pivot { get; private set; }

        /// <summary>
        /// The pivot is stored exactly as given, in the same 0–1 units. Unity takes a normalised
        /// pivot but reports Sprite.pivot in pixels: a pivot of (0.5, 0.5) on a 64×32 rect reads
        /// back as (32, 16).
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, textureRect = rect, pivot = pivot };
    }

    public static class Application
    {
        /// <summary>Set by the host: "VRisingServer" for the server, the game's name for the client.</summary>
        public static string productName { get; set; } = "VRising";
    }

    public static class Time
    {
        /// <summary>
        /// Each frame advances the clocks by exactly this step, whatever real time passed. Unity's
        /// unscaledTime and realtimeSinceStartup follow the actual elapsed time.
        /// </summary>
        public const float FrameSeconds = 1f / 60f;

        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        internal static void NextFrame()
        {
            frameCount++;
            unscaledTime += FrameSeconds;
            realtimeSinceStartup += FrameSeconds;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> DownThisFrame = new HashSet<KeyCode>();

        /// <summary>The host presses a key: it goes down on the next frame and stays held until released.</summary>
        public static void Press(KeyCode key)
        {
            Held.Add(key);
            Pressed.Add(key);
        }

        public static void Release(KeyCode key) => Held.Remove(key);

        internal static void NextFrame()
        {
            DownThisFrame.Clear();
            DownThisFrame.UnionWith(Pressed);
            Pressed.Clear();
        }

        public static bool GetKeyDown(KeyCode key) => DownThisFrame.Contains(key);

        public static bool GetKey(KeyCode key) => Held.Contains(key) || DownThisFrame.Contains(key);
    }

    public enum KeyCode
    {
        /// <summary>
        /// Members here are numbered in sequence, not with Unity's values (Unity has Backspace as 8
        /// and A as 97), so only the names match Unity.
        /// </summary>
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, AltGr,
    }
}
