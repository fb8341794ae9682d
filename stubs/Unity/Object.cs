// Stand-in for the Unity engine: objects, game objects, components and behaviours.
// Callbacks (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are found by
// name through reflection and run by Engine. Destroy takes effect at the end of the frame;
// a destroyed object then compares == null.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;
        /// <summary>
        /// Only one required type per attribute in this stub; Unity's RequireComponent also has
        /// constructors that take two or three types.
        /// </summary>
        public RequireComponent(Type t) { m_Type0 = t; }
    }

    public class Object
    {
        // Every live object in creation order; destroyed ones are dropped lazily.
        internal static readonly List<Object> all = new List<Object>();
        static int nextId;
        [NonSerialized] internal int id = ++nextId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal string m_name = "";
        public HideFlags hideFlags;

        public Object() { all.Add(this); }

        public string name
        {
            get => this is Component c ? c.gameObject.m_name : m_name;
            set { if (this is Component c) c.gameObject.m_name = value; else m_name = value; }
        }

        public int GetInstanceID() => id;
        /// <summary>
        /// Gives the short type name here, while Unity's ToString shows the full name, such as
        /// UnityEngine.GameObject.
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            Engine.destroyQueue.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub; Unity refuses to destroy an asset unless
        /// it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj is null || obj.destroyed) return;
            obj.Kill();
        }
        /// <summary>
        /// Only sets the flag, and GameObject.Kill calls it for each component, so DestroyImmediate
        /// runs no OnDisable or OnDestroy here, unlike Unity, which calls both at once.
        /// </summary>
        internal virtual void Kill() { destroyed = true; }

        // A shallow copy, for objects that are not game objects or components.
        internal virtual Object CloneSelf()
        {
            var o = (Object)MemberwiseClone();
            o.id = ++nextId;
            all.Add(o);
            return o;
        }

        /// <summary>
        /// For a child object this marks its root instead, so the whole tree is kept; Unity works
        /// only on root objects and warns when given a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keep = true;
        }


        public static Object Instantiate(Object original) => Clone.Make(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone.Make(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            Clone.Make(original, parent, instantiateInWorldSpace, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Clone.Make(original, null, false, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            Clone.Make(original, parent, false, (position, rotation));
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, position, rotation, parent);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool active = true, keep, prefab;
        public int layer;
        /// <summary>
        /// Any string is accepted here; Unity throws when a tag is assigned that is not defined in
        /// the tag manager.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            m_name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Component t = rect ? new RectTransform() : new Transform();
            t.go = this;
            comps.Add(t);
            foreach (Type c in components) if (c != typeof(RectTransform) && c != typeof(Transform)) AddComponent(c);
        }

        public Transform transform => (Transform)comps[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_parent) if (!t.go.active) return false;
                return true;
            }
        }
        public Scene scene
        {
            get
            {
                GameObject r = transform.root.gameObject;
                return r.prefab ? default : r.keep ? Scene.ddol : SceneManager.GetActiveScene();
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Sync();
        }

        // Runs the Awake/OnEnable/OnDisable that the tree's new state calls for.
        internal void Sync()
        {
            bool live = activeInHierarchy && !transform.root.gameObject.prefab;
            foreach (Component c in comps.ToArray()) if (c is Behaviour b && !b.destroyed) b.Sync(live);
            foreach (Transform ch in transform.m_children.ToArray()) ch.go.Sync();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (type == typeof(RectTransform) && !(comps[0] is RectTransform)) transform.ToRect();
                return transform;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            comps.Add(c);
            if (c is Behaviour b) b.Sync(activeInHierarchy && !transform.root.gameObject.prefab);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t)
        {
            foreach (Component c in comps) if (t.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in comps) if (c is T t && !c.destroyed) results.Add(t);
        }
        public Component[] GetComponents(Type t)
        {
            var l = new List<Component>();
            foreach (Component c in comps) if (t.IsInstanceOfType(c) && !c.destroyed) l.Add(c);
            return l.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type t) => GetComponentInChildren(t, false);
        public Component GetComponentInChildren(Type t, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            Component c = GetComponent(t);
            if (c != null) return c;
            foreach (Transform ch in transform.m_children)
            {
                if (!includeInactive && !ch.go.active) continue;
                c = ch.go.GetComponentInChildren(t, includeInactive);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            GetComponentsInChildren(includeInactive, l);
            return l.ToArray();
        }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            if (includeInactive || activeInHierarchy) Collect(includeInactive, results);
        }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false)
        {
            var l = new List<Component>();
            foreach (Component c in GetComponentsInChildren<Component>(includeInactive)) if (t.IsInstanceOfType(c)) l.Add(c);
            return l.ToArray();
        }
        void Collect<T>(bool includeInactive, List<T> results)
        {
            foreach (Component c in comps) if (c is T t && !c.destroyed) results.Add(t);
            foreach (Transform ch in transform.m_children)
                if (includeInactive || ch.go.active) ch.go.Collect(includeInactive, results);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type t, bool includeInactive = false)
        {
            for (Transform p = transform; p != null; p = p.m_parent)
            {
                if (!includeInactive && !p.go.activeInHierarchy) continue;
                Component c = p.go.GetComponent(t);
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>
        /// The name is matched whole against m_name, so a slash is literal here, while Unity's Find
        /// treats a name containing '/' as a hierarchy path.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (Object o in all)
                if (o is GameObject g && !g.destroyed && g.m_name == name && g.scene.IsValid() && g.activeInHierarchy) return g;
            return null;
        }

        internal override void Kill()
        {
            if (destroyed) return;
            foreach (Transform ch in transform.m_children.ToArray()) ch.go.Kill();
            for (int i = comps.Count - 1; i >= 1; i--) comps[i].Kill();
            transform.Detach();
            destroyed = true;
            comps[0].destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public Component[] GetComponents(Type t) => go.GetComponents(t);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => go.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => go.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => go.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t, bool includeInactive = false) => go.GetComponentInParent(t, includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        [NonSerialized] internal bool awoken, on, started;

        public Behaviour() { if (this is MonoBehaviour m) Engine.behaviours.Add(m); }

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (go != null) Sync(go.activeInHierarchy && !transform.root.gameObject.prefab);
            }
        }
        public bool isActiveAndEnabled => on;

        internal void Sync(bool live)
        {
            if (live && !awoken)
            {
                awoken = true;
                Engine.Call(this, "Awake");
                if (destroyed) return;
            }
            bool want = live && m_Enabled;
            if (want == on) return;
            on = want;
            Engine.Call(this, want ? "OnEnable" : "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string methodName, float time) => Engine.invokes.Add((this, methodName, Time.time + time));
        public void CancelInvoke() => Engine.invokes.RemoveAll(i => i.b == this);
        public void CancelInvoke(string methodName) => Engine.invokes.RemoveAll(i => i.b == this && i.name == methodName);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var s = (ScriptableObject)Activator.CreateInstance(t, true);
            Engine.Call(s, "Awake");
            Engine.Call(s, "OnEnable");
            return s;
        }
    }

    public static class Resources
    {
        // All live objects of the type, prefabs and inactive ones included.
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            Object.all.RemoveAll(o => o.destroyed);
            var res = new List<Object>();
            foreach (Object o in Object.all) if (type.IsInstanceOfType(o)) res.Add(o);
            return res.ToArray();
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Array.ConvertAll(FindObjectsOfTypeAll(typeof(T)), o => (T)o);
    }
}
