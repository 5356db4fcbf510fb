// Stand-in for the Unity engine: objects, game objects, components, transforms, behaviours, the
// frame loop that the host steps, time, logging and resources. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every live object in one list that destruction removes from. The implicit bool and ==
    /// treat destroyed objects as null, and Destroy tears a tree down at once, children first,
    /// sending OnDisable where due and then OnDestroy. Behaviour messages are found by reflection
    /// up the class chain and cached per type, and any exception they throw is logged. Host.Step
    /// advances the shared clock and sends each frame message to active, enabled behaviours that
    /// belong to a scene. Transforms compose their parents' TRS matrices to get world values.
    /// </summary>
    public class Object
    {
        static int nextId;
        internal static readonly List<Object> live = new List<Object>();
        readonly int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public Object() { live.Add(this); }
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !a && !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => id;
        public override string ToString() => name;
        internal virtual Object Clone() => throw new NotSupportedException("Instantiate of " + GetType().Name);
        /// <summary>
        /// Any type that does not override Clone throws here, unlike Unity, which copies any
        /// object.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();
        /// <summary>Destroys at once (Unity waits for the end of the frame), running OnDestroy.</summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.DestroyComponent();
            else { o.destroyed = true; live.Remove(o); }
        }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            live.OfType<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid() && (!(c is Behaviour b) || b.enabled) : true).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        /// <summary>Set by the game stand-in for prefab assets, which belong to no scene.</summary>
        internal bool isPrefab;
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transform = new Transform(); transform.Attach(this); components.Add(transform); }
        public SceneManagement.Scene scene
        {
            get { Transform t = transform; while (t.parent) t = t.parent; return new SceneManagement.Scene(!t.gameObject.isPrefab && !destroyed); }
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = transform.GetComponentsInChildren<Behaviour>(true).Where(b => b.gameObject.activeInHierarchy).ToList();
            active = value;
            var after = transform.GetComponentsInChildren<Behaviour>(true).Where(b => b.gameObject.activeInHierarchy).ToList();
            foreach (var b in before.Except(after)) if (b.enabled) b.Call("OnDisable");
            foreach (var b in after.Except(before)) if (b.enabled) b.Call("OnEnable");
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            // A behaviour added while its object is inactive gets no Awake, and SetActive never
            // sends one later, unlike Unity, which runs Awake when the object first becomes
            // active.
            if (c is Behaviour b && activeInHierarchy) { b.Call("Awake"); if (!b.destroyed && b.enabled) b.Call("OnEnable"); }
            return c;
        }
        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every shape gets the unit cube's mesh and a box collider: nothing is drawn here.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(type.ToString(), Vector3.zero, Vector3.one);
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }
        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray()) if (!(c is Transform)) c.DestroyComponent();
            if (transform.parent) transform.parent.Children.Remove(transform);
            transform.destroyed = destroyed = true;
            live.Remove(transform); live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        internal void Attach(GameObject go) { gameObject = go; name = go.name; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault(c => (Object)(object)c);
        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.GetComponents<T>());
                foreach (Transform child in t.Children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent) { T c = t.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is Behaviour b && b.enabled && gameObject.activeInHierarchy) b.Call("OnDisable");
            if (this is Behaviour d) d.Call("OnDestroy");
            destroyed = true;
            gameObject.components.Remove(this);
            live.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        bool enabledSelf = true;
        public bool enabled
        {
            get => enabledSelf;
            set { if (enabledSelf == value) return; enabledSelf = value; if (gameObject.activeInHierarchy) Call(value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => enabledSelf && gameObject.activeInHierarchy;
        /// <summary>Runs a message method declared on the class or one of its bases.</summary>
        internal void Call(string message)
        {
            var key = (GetType(), message);
            if (!methods.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>The host's frame loop: the example and the tests call Step for each frame.</summary>
    public static class Host
    {
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.timeAsDouble += deltaTime;
            // FixedUpdate runs once per step whatever deltaTime is, and Start is never sent,
            // unlike Unity, which runs FixedUpdate on its own fixed timestep and Start before a
            // behaviour's first Update.
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var b in Object.live.OfType<Behaviour>().ToArray())
                    if (b && b.isActiveAndEnabled && b.gameObject.scene.IsValid()) b.Call(message);
        }
        public static void Play(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += deltaTime) Step(deltaTime);
        }
        /// <summary>Destroys every object but the built-in shaders, as a new scene load would.</summary>
        public static void Reset()
        {
            foreach (var go in Object.live.OfType<GameObject>().Where(g => !g.transform.parent).ToArray()) Object.Destroy(go);
            foreach (var o in Object.live.Where(o => !(o is Shader)).ToArray()) Object.Destroy(o);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 0.02f;
        public static double timeAsDouble { get; internal set; }
        public static float time => (float)timeAsDouble;
        /// <summary>
        /// Always equals time here because there is no timeScale, unlike Unity, where a changed
        /// timeScale makes the two differ.
        /// </summary>
        public static float unscaledTime => (float)timeAsDouble;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentTransform ? parentTransform : null; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            if (parentTransform) parentTransform.Children.Remove(this);
            parentTransform = newParent;
            if (newParent) newParent.Children.Add(this);
            if (!worldPositionStays) return;
            position = p; rotation = r;
            Vector3 ps = newParent ? newParent.lossyScale : Vector3.one;
            localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (!t) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform ancestor) { for (Transform t = this; t; t = t.parent) if (t == ancestor) return true; return false; }
        public Matrix4x4 localToWorldMatrix => (parent ? parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() => valid;
    }
}
