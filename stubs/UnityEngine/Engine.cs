// Stand-in for Unity's player loop, Time, AsyncOperation and the coroutine scheduler. Engine is
// stand-in only API: the example host and the tests drive frames with Engine.Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    /// <summary>Stand-in only: the frame loop and the world's object table.</summary>
    public static class Engine
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<(Object obj, float at)> _destroys = new List<(Object, float)>();
        private static readonly List<IEnumerator> _coroutines = new List<IEnumerator>();
        private static readonly List<Func<bool>> _pending = new List<Func<bool>>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs at the start of every frame, before the behaviours' Update (the loader's hook).</summary>
        public static event Action OnFrame;

        internal static void Register(GameObject go) => _objects.Add(go);

        /// <summary>Every live component (or GameObject) of a type, in creation order.</summary>
        internal static IEnumerable<Object> LiveObjects(Type type)
        {
            foreach (GameObject go in _objects.ToArray())
            {
                if (go._destroyed) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (Component c in go._components.ToArray())
                    if (!c._destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        public static void StartCoroutine(IEnumerator routine) { if (routine != null) _coroutines.Add(routine); }

        /// <summary>Completes a pending operation on a later frame: the check runs once a frame until it returns true.</summary>
        internal static void AddPending(Func<bool> step) => _pending.Add(step);

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (Object.IsNull(obj)) return;
            _destroys.Add((obj, Time.time + Mathf.Max(0f, delay)));
        }

        /// <summary>Advances the clock by dt seconds and runs one frame.</summary>
        public static void Step(float dt)
        {
            Time.unscaledTime += dt;
            Time.deltaTime = dt;
            Time.time += dt;

            OnFrame?.Invoke();

            foreach (Object o in LiveObjects(typeof(MonoBehaviour)))
            {
                var mb = (MonoBehaviour)o;
                if (mb._destroyed) continue;
                if (!mb._started) { mb._started = true; Call(mb, "Start"); }
                if (!mb._destroyed) Call(mb, "Update");
            }
            foreach (Object o in LiveObjects(typeof(AI.NavMeshAgent))) ((AI.NavMeshAgent)o).Step(Time.deltaTime);

            foreach (Func<bool> p in _pending.ToArray()) if (p()) _pending.Remove(p);
            StepCoroutines();
            RunDestroys();
        }

        private static void StepCoroutines()
        {
            foreach (IEnumerator co in _coroutines.ToArray())
            {
                if (co.Current is AsyncOperation op && !op.isDone) continue;
                bool more;
                try { more = co.MoveNext(); }
                catch (Exception ex) { Console.Error.WriteLine("Coroutine threw: " + ex); more = false; }
                if (!more) _coroutines.Remove(co);
            }
        }

        private static void RunDestroys()
        {
            foreach (var d in _destroys.ToArray())
            {
                if (d.at > Time.time) continue;
                _destroys.Remove(d);
                DestroyNow(d.obj);
            }
            _objects.RemoveAll(g => g._destroyed);
        }

        private static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj)) return;
            if (obj is Transform t) { DestroyNow(t.gameObject); return; }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform._children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go._components.ToArray())
                {
                    if (c is MonoBehaviour m && !m._destroyed) Call(m, "OnDestroy");
                    c._destroyed = true;
                }
                go._destroyed = true;
                go.transform._parent?._children.Remove(go.transform);
                return;
            }
            if (obj is MonoBehaviour mb) Call(mb, "OnDestroy");
            obj._destroyed = true;
        }

        /// <summary>A scene change: every object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene()
        {
            foreach (GameObject go in _objects.ToArray())
                if (go.transform._parent == null && !go._dontDestroyOnLoad) DestroyNow(go);
            _objects.RemoveAll(g => g._destroyed);
        }

        /// <summary>Clears the whole world (tests). The clock keeps running forward.</summary>
        public static void Reset()
        {
            foreach (GameObject go in _objects.ToArray()) if (go.transform._parent == null) DestroyNow(go);
            _objects.Clear();
            _destroys.Clear();
            _coroutines.Clear();
            _pending.Clear();
            OnFrame = null;
        }

        /// <summary>Calls a message method (Update, OnDestroy ...) the way the engine does, private ones too.</summary>
        internal static void Call(Component c, string method)
        {
            Type type = c.GetType();
            if (!_methods.TryGetValue((type, method), out MethodInfo mi))
            {
                for (Type t = type; t != null && mi == null && t != typeof(Component); t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[(type, method)] = mi;
            }
            if (mi == null) return;
            try { mi.Invoke(c, null); }
            catch (TargetInvocationException ex) { Console.Error.WriteLine($"{type.Name}.{method} threw: {ex.InnerException}"); }
        }
    }
}
