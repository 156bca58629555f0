// Stand-in for Unity's scene (UnityEngine): objects, components, transforms, Instantiate and
// Destroy, the player loop with coroutines, physics raycasts, the camera, the cursor, IMGUI labels and
// textures. PlayerLoop.RunFrame is the stand-in's own entry: the host calls it once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;

        public virtual string name { get; set; }
        public int GetInstanceID() => _id;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => _id;

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = Instantiate(original);
            (clone as GameObject ?? (clone as Component)?.gameObject)?.transform.SetPositionAndRotation(position, rotation);
            return clone;
        }

        /// <summary>
        /// Destroy acts at once here: OnDestroy runs and the object compares equal to null before
        /// the call returns. Unity defers destruction to the end of the frame. Passing a Transform
        /// is silently ignored here, where Unity reports an error.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            All.Add(this);
            if (types.Contains(typeof(RectTransform))) AttachComponent(new RectTransform());
            else AttachComponent(new Transform());
            foreach (var type in types) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// SetActive only flips the flag here. Unity would also call OnEnable or OnDisable on the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        internal void AttachComponent(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        /// <summary>
        /// Awake runs here even on an inactive object, and OnEnable and Start are never called.
        /// Unity holds Awake back until the object is first active.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            AttachComponent(component);
            PlayerLoop.Call(component, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal void RemoveComponent(Component component)
        {
            PlayerLoop.Call(component, "OnDestroy");
            component.destroyed = true;
            components.Remove(component);
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var component in components.ToArray()) PlayerLoop.Call(component, "OnDestroy");
            foreach (var component in components) component.destroyed = true;
            transform.SetParent(null);
            destroyed = true;
            All.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, result);
        }

        /// <summary>
        /// Inactive objects up the chain are searched here too, where Unity's default call skips
        /// them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // The stand-in's own: finds a live object by name.
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Only a direct child's exact name matches here, so a path such as "a/b", which Unity
        /// walks down the hierarchy, finds nothing.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Add(this);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            _parent?.children.Remove(this);
            _parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(position, rotation);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 scale = lossyScale;
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field, so switching it calls no OnEnable or OnDisable as Unity's
        /// property does. The player loop only reads it each frame.
        /// </summary>
        public bool enabled = true;
    }

    public class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The routine is not tied to this behaviour here, so it keeps running after the behaviour
        /// is disabled or destroyed, where Unity stops it. Whatever it yields waits only until the
        /// next frame, whatever the yielded value.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.Start(routine);
    }

    /// <summary>
    /// The stand-in's player loop: Update of every active behaviour, then the coroutines, then OnGUI.
    /// </summary>
    public static class PlayerLoop
    {
        public const float FrameTime = 0.02f;
        private static readonly List<(IEnumerator routine, int frame)> Routines = new List<(IEnumerator, int)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component component, string method)
        {
            var type = component.GetType();
            if (!Methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; info == null && t != null && t != typeof(Component); t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            if (info == null || component.destroyed) return;
            try { info.Invoke(component, null); }
            catch (TargetInvocationException ex) { System.Console.Error.WriteLine(type.Name + "." + method + " threw: " + ex.InnerException); }
        }

        internal static Coroutine Start(IEnumerator routine)
        {
            if (routine.MoveNext()) Routines.Add((routine, Time.frameCount));
            return new Coroutine();
        }

        public static void RunFrame()
        {
            GUI.BeginFrame();
            foreach (var behaviour in Behaviours()) Call(behaviour, "Update");
            foreach (var entry in Routines.ToArray())
            {
                if (entry.frame == Time.frameCount) continue;
                Routines.Remove(entry);
                try { if (entry.routine.MoveNext()) Routines.Add((entry.routine, Time.frameCount)); }
                catch (Exception ex) { System.Console.Error.WriteLine("Coroutine threw: " + ex); }
            }
            foreach (var behaviour in Behaviours()) Call(behaviour, "OnGUI");
            InputSystem.InputState.EndFrame();
            Time.Advance();
        }

        public static bool Busy => Routines.Count > 0;

        private static List<MonoBehaviour> Behaviours() => GameObject.All.ToArray()
            .Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>())
            .Where(b => b.enabled && !b.destroyed).ToList();
    }

    /// <summary>
    /// Time advances by a fixed 0.02 s a frame, so deltaTime is constant and unscaledTime equals
    /// time. Unity measures real frame times and applies a time scale.
    /// </summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static float deltaTime => PlayerLoop.FrameTime;
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            time += PlayerLoop.FrameTime;
        }
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>
    /// The screen is a fixed 1920 by 1080 here, whatever the window is.
    /// </summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    /// <summary>
    /// The old Input API never registers anything here. GetKey and GetKeyDown always give false,
    /// and mousePosition stays at the screen centre unless something assigns it.
    /// </summary>
    public static class Input
    {
        public static Vector3 mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "", "", "", "", "UI", "", "", "", "", "piece", "terrain", "static_solid", "piece_nonsolid", "ghost" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        /// <summary>
        /// A name missing from the fixed table gives -1, and 1 &lt;&lt; -1 sets bit 31 of the mask
        /// here, where Unity leaves such names out of the mask.
        /// </summary>
        public static int GetMask(params string[] names) => names.Aggregate(0, (mask, n) => mask | 1 << NameToLayer(n));
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        protected virtual Bounds LocalBounds => new Bounds();

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        protected override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        protected override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class Rigidbody : Component { }
    public class Joint : Component { }
    public class Light : Behaviour { }
    public class AudioSource : Behaviour { }
    public class ParticleSystem : Component { }
    public class ParticleSystemForceField : Behaviour { }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static void SyncTransforms() { }

        // Against the world bounds of every enabled collider of an active object on the mask's layers.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            // Each collider is tested as its world box, so a sphere is hit as a box. Triggers are
            // always skipped, where Unity hits them by default. An origin inside a box hits it at
            // distance 0, where Unity does not report that collider.
            hit = default;
            float best = maxDistance;
            direction = direction.normalized;
            foreach (var go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy || (layerMask & 1 << go.layer) == 0) continue;
                foreach (var collider in go.GetComponents<Collider>())
                {
                    if (!collider.enabled || collider.isTrigger || !Enter(collider.bounds, origin, direction, out float t) || t > best) continue;
                    best = t;
                    hit = new RaycastHit { point = origin + direction * t, distance = t, collider = collider };
                }
            }
            return hit.collider != null;
        }

        private static bool Enter(Bounds box, Vector3 origin, Vector3 direction, out float t)
        {
            float near = 0f, far = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                if (MathF.Abs(direction[axis]) < 1e-8f)
                {
                    if (origin[axis] < box.min[axis] || origin[axis] > box.max[axis]) { t = 0; return false; }
                    continue;
                }
                float a = (box.min[axis] - origin[axis]) / direction[axis], b = (box.max[axis] - origin[axis]) / direction[axis];
                near = MathF.Max(near, MathF.Min(a, b));
                far = MathF.Min(far, MathF.Max(a, b));
            }
            t = near;
            return near <= far;
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main { get; private set; }

        /// <summary>
        /// Camera.main here is the first camera to wake, not the enabled camera tagged MainCamera
        /// that Unity looks up.
        /// </summary>
        private void Awake() => main ??= this;

        // A plain pinhole projection: x and y in pixels, z the depth along the view.
        public Vector3 WorldToScreenPoint(Vector3 point)
        {
            // The focal length is the screen height, a fixed vertical view of about 53 degrees. A
            // point behind or nearly at the camera gives (0, 0, z), where Unity still projects it.
            // For example, a point 10 ahead and 1 up gives y = 540 + 1/10 × 1080 = 648.
            Vector3 local = Quaternion.Inverse(transform.rotation) * (point - transform.position);
            if (local.z <= 0.001f) return new Vector3(0f, 0f, local.z);
            float focal = Screen.height;
            return new Vector3(Screen.width / 2f + local.x / local.z * focal, Screen.height / 2f + local.y / local.z * focal, local.z);
        }
    }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Object
    {
        public int width, height;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
        }
        /// <summary>
        /// SetPixel and Apply store nothing here, so a texture has a size but no pixels.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = texture };
    }

    public static class ImageConversion
    {
        // Reads the PNG header's size; no pixels are decoded.
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            // Only PNG data is accepted here. JPEG data, which Unity also loads, gives false.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            texture.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            texture.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Font : Object { }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        /// <summary>
        /// Only alignment, size and style are copied. normal starts fresh, so the text colour is
        /// not carried over as Unity's copy constructor does.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>Immediate-mode GUI: draws nothing, but keeps this frame's labels for the host.</summary>
    public static class GUI
    {
        public static readonly List<string> Labels = new List<string>();
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        internal static void BeginFrame() => Labels.Clear();
        public static void Label(Rect rect, string text, GUIStyle style) => Labels.Add(text);
        public static void DrawTexture(Rect rect, Texture2D texture) { }
        public static void FocusControl(string name) { }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot) { }
    }

    /// <summary>
    /// Copies an object as Unity's Instantiate does: the hierarchy, every component's fields, and
    /// serializable plain objects deep; references into the copied hierarchy point at the copy.
    /// </summary>
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            copy.transform.SetParent(parent, false);
            if (parent == null) copy.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            // Awake runs on every copied component here, including those on inactive objects,
            // where Unity wakes only the active ones.
            foreach (var component in copy.GetComponentsInChildren<Component>(true)) PlayerLoop.Call(component, "Awake");
            return original is GameObject ? copy : (Object)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            Transform from = source.transform, to = copy.transform;
            if (from is RectTransform rect)
            {
                copy.components.Clear();
                copy.AttachComponent(to = new RectTransform { sizeDelta = rect.sizeDelta, anchoredPosition = rect.anchoredPosition });
            }
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[from] = to;
            foreach (var component in source.components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.AttachComponent(clone);
                map[component] = clone;
            }
            foreach (var child in from.children) CopyTree(child.gameObject, map).transform.SetParent(to, false);
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            // Every instance field is copied here, private and unserialized ones included, where
            // Unity copies only serialized fields.
            for (var type = from.GetType(); type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(to, CopyValue(field.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType || value is Delegate) return value;
            if (map.TryGetValue(value, out var mapped)) return mapped;
            if (value is Object) return value;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if ((value.GetType().Attributes & TypeAttributes.Serializable) == 0) return value;
            var plain = Activator.CreateInstance(value.GetType(), true);
            map[value] = plain;
            CopyFields(value, plain, map);
            return plain;
        }
    }
}
