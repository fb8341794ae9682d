// Stand-in for the Unity engine: the frame loop (Engine.Step, stand-in only), Time, Screen and
// scenes. Engine.MakePrefab(go) is stand-in only too: it takes a tree out of the scene, as a
// prefab asset is (scene.IsValid() is false, no callbacks run on it, it is not a root of the
// active scene); Object.Instantiate of it gives a live copy in the scene.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        internal static readonly List<(MonoBehaviour b, string name, float at)> invokes = new List<(MonoBehaviour, string, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Runs one frame of 1/60 s, or as long as asked (a hitch).
        public static void Step(float seconds = FrameTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            Time.deltaTime = seconds;
            Time.time += Time.deltaTime;
            behaviours.RemoveAll(b => b.destroyed);
            if (Time.frameCount % 600 == 0) Object.all.RemoveAll(o => o.destroyed);
            MonoBehaviour[] list = behaviours.ToArray();
            foreach (MonoBehaviour b in list)
                if (b.on && !b.started && !b.destroyed) { b.started = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in list) if (b.on && b.started && !b.destroyed) Call(b, "Update");
            foreach (var inv in invokes.ToArray())
            {
                if (inv.at > Time.time || !invokes.Remove(inv)) continue;
                if (!inv.b.destroyed) Call(inv.b, inv.name);
            }
            foreach (MonoBehaviour b in list) if (b.on && b.started && !b.destroyed) Call(b, "LateUpdate");
            Canvas.RaiseWillRender();
            foreach (var d in destroyQueue.ToArray())
            {
                if (d.at > Time.time) continue;
                destroyQueue.Remove(d);
                d.obj.Kill();
            }
        }

        public static void MakePrefab(GameObject go)
        {
            go.transform.SetParent(null, false);
            go.prefab = true;
            go.Sync();
        }

        // Calls a callback by name on the object (private ones too), if it has one.
        internal static void Call(object target, string name)
        {
            Type t = target.GetType();
            if (!methods.TryGetValue((t, name), out MethodInfo m))
            {
                for (Type b = t; b != null && m == null; b = b.BaseType)
                    m = b.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                methods[(t, name)] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Log(e.InnerException); }
        }

        // An exception out of a callback is printed, as the engine logs it, and the frame goes on.
        internal static void Log(Exception e) => Console.Error.WriteLine("frame " + Time.frameCount + ": " + e);
    }

    public static class Time
    {
        public static float time, deltaTime, unscaledTime, unscaledDeltaTime;
        public static int frameCount;
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
        internal static Vector2 size => new Vector2(width, height);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        internal static Scene active => new Scene { handle = 1 };
        internal static Scene ddol => new Scene { handle = 2 };
        public string name => handle == 1 ? "main" : handle == 2 ? "DontDestroyOnLoad" : null;
        public bool IsValid() => handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            var res = new List<GameObject>();
            foreach (Object o in Object.all)
                if (o is GameObject g && !g.destroyed && g.transform.m_parent == null && g.scene.handle == handle) res.Add(g);
            return res.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => Scene.active;
    }
}
