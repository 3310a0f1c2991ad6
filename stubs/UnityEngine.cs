// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// MonoBehaviour), Time, Input, and a frame runner (Engine) that calls the live components' Unity
// callbacks in Unity's order. Not Unity: nothing is drawn; it only lets the plug-in's code run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private int id = ++nextId;
        internal bool destroyed;
        private string objName = "";
        public virtual string name { get => objName; set => objName = value; }

        public Object() { Live.Add(this); }

        public int GetInstanceID() => id;

        private static bool Gone(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override string ToString() => name;

        /// <summary>
        /// Destruction is immediate here, with OnDisable and OnDestroy running inside the call.
        /// Unity's Destroy waits until the current Update loop ends, so only in this stub is the
        /// object already null on the next line.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (Gone(o)) return;
            if (o is GameObject go) { go.DestroyTree(); return; }
            if (o is Component c && c.gameObject != null) c.gameObject.Detach(c);
            o.Kill();
        }

        public static void DestroyImmediate(Object o) => Destroy(o);

        internal void Kill()
        {
            if (destroyed) return;
            // OnDestroy runs here for any MonoBehaviour, even one never woken because its object
            // was never active; Unity calls OnDestroy only on objects that were active before.
            if (this is MonoBehaviour mb)
            {
                if (mb.enabled && mb.gameObject.activeInHierarchy) Engine.Call(mb, "OnDisable");
                Engine.Call(mb, "OnDestroy");
            }
            destroyed = true;
            Live.Remove(this);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);

        /// <summary>
        /// The sort argument is ignored, so results come in creation order, whereas Unity sorts by
        /// instance ID for FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
            Live.OfType<T>().Where(o => !(o is GameObject g ? g : (o as Component)?.gameObject)?.InPrefab ?? true)
                .Where(o => inactive == FindObjectsInactive.Include || !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        /// <summary>
        /// Unity's one-argument Instantiate keeps the original's position and rotation; this stub
        /// puts the copy at the origin, unrotated.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, Vector3.zero, Quaternion.identity);

        /// <summary>Copies a prefab: the whole hierarchy with a shallow copy of each component's fields;
        /// the copy's components then wake as new ones do.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Unlike Unity, the copy keeps the source's name without a (Clone) suffix. A field
            // pointing into the copied hierarchy also still points at the original, where Unity
            // redirects it to the matching copy.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("Instantiate needs a GameObject or component");
            var woken = new List<Component>();
            GameObject copy = source.CloneTree(null, woken);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var c in woken) copy.Wake(c);
            if (original is GameObject) return copy as T;
            int index = source.components.IndexOf(original as Component);
            return copy.components[index] as T;
        }

        internal Object Copy()
        {
            var o = (Object)MemberwiseClone();
            o.id = ++nextId;
            o.destroyed = false;
            Live.Add(o);
            return o;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        private bool prefab;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.go = this;
            components.Add(t);
        }

        /// <summary>A prefab: kept outside the scene, so its components don't wake and no search
        /// finds them; Instantiate makes live copies.</summary>
        public static GameObject Prefab(string name) => new GameObject(name) { prefab = true };
        internal bool InPrefab => prefab || (transform.parent != null && transform.parent.gameObject.InPrefab);

        public GameObject gameObject => this;
        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => !prefab && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unity calls OnEnable or OnDisable only where the active-in-hierarchy state changes,
        /// running Awake first on components never woken. This stub calls it on every enabled
        /// MonoBehaviour below, even under an inactive parent, and never calls Awake.
        /// </summary>
        public void SetActive(bool on)
        {
            if (active == on) return;
            active = on;
            foreach (var mb in GetComponentsInChildren<MonoBehaviour>(true))
                if (mb.enabled) Engine.Call(mb, on ? "OnEnable" : "OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            Wake(c);
            return c;
        }

        internal void Wake(Component c)
        {
            if (!(c is MonoBehaviour mb) || !activeInHierarchy) return;
            Engine.Call(mb, "Awake");
            if (mb.enabled && !mb.destroyed) Engine.Call(mb, "OnEnable");
        }

        internal void Detach(Component c) => components.Remove(c);

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray()) c.Kill();
            transform.SetParent(null);
            Kill();
        }

        internal GameObject CloneTree(Transform parent, List<Component> woken)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, active = active };
            var t = copy.transform;
            t.localPosition = transform.localPosition;
            t.localRotation = transform.localRotation;
            t.localScale = transform.localScale;
            if (parent != null) t.SetParent(parent, false);
            foreach (var c in components.Skip(1))
            {
                var cc = (Component)c.Copy();
                cc.go = copy;
                copy.components.Add(cc);
                woken.Add(cc);
            }
            foreach (var child in transform.children) child.gameObject.CloneTree(t, woken);
            return copy;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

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

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public string tag => go.tag;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour mb && go.activeInHierarchy) Engine.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentT;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.position + parentT.rotation * Vector3.Scale(parentT.lossyScale, localPosition);
            // The setter undoes the parent's rotation and position but not its scale, so under a
            // scaled parent it stores a different local position than Unity would.
            set => localPosition = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * (value - parentT.position);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>
        /// Only world position and rotation are kept; Unity's worldPositionStays also adjusts
        /// localScale to keep the world scale.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentT)
                if (t == p) return true;
            return false;
        }
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime, unscaledDeltaTime, fixedTime;
        public static float fixedDeltaTime = 0.02f, maximumDeltaTime = 1f / 3f, timeScale = 1f;
        public static int frameCount;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKey(KeyCode k) => held.Contains(k);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    /// <summary>The frame runner: advances Time by the step, runs the fixed steps the time allows,
    /// then Update, LateUpdate and OnGUI on every live, enabled component. Exceptions are caught and
    /// kept, as Unity logs them and goes on.</summary>
    public static class Engine
    {
        public static readonly List<Exception> Errors = new List<Exception>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedLeft;

        /// <summary>Holds the key down during the next frame only.</summary>
        public static void Press(KeyCode k) { Input.down.Add(k); Input.held.Add(k); }

        public static void Run(float seconds, float step = 1f / 60f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += step) Frame(step);
        }

        public static void Frame(float step = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = step;
            Time.unscaledTime += step;
            Time.deltaTime = Mathf.Min(step, Time.maximumDeltaTime) * Time.timeScale;
            fixedLeft += Time.deltaTime;
            while (fixedLeft >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedLeft -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                float keep = Time.deltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Time.time = Time.fixedTime;
                Each("FixedUpdate");
                Time.deltaTime = keep;
            }
            Time.time = Time.fixedTime + fixedLeft;
            foreach (var mb in Behaviours()) if (!mb.started) { mb.started = true; Call(mb, "Start"); }
            Each("Update");
            foreach (var a in Object.FindObjectsByType<Animator>(FindObjectsSortMode.None))
                if (a.isActiveAndEnabled) a.Update(Time.deltaTime);
            Each("LateUpdate");
            GUI.Drawn.Clear();
            // OnGUI runs once a frame here; Unity calls it for each GUI event, often several times
            // a frame.
            Each("OnGUI");
            Input.down.Clear();
            Input.held.Clear();
        }

        /// <summary>Destroys every object and starts time again, as a new scene would.</summary>
        public static void Reset()
        {
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray())
                Object.Destroy(go);
            foreach (var o in Object.Live.ToArray()) o.Kill();
            Time.time = Time.unscaledTime = Time.fixedTime = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            fixedLeft = 0f;
            Errors.Clear();
        }

        private static IEnumerable<MonoBehaviour> Behaviours() =>
            Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Where(m => m.isActiveAndEnabled);

        private static void Each(string method)
        {
            foreach (var mb in Behaviours()) if (!mb.destroyed && mb.isActiveAndEnabled) Call(mb, method);
        }

        internal static void Call(MonoBehaviour mb, string method)
        {
            var type = mb.GetType();
            if (!methods.TryGetValue((type, method), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                Console.Error.WriteLine($"{type.Name}.{method}: {e.InnerException}");
            }
        }
    }
}
