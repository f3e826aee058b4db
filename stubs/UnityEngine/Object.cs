// Stand-in for Unity's UnityEngine.Object, GameObject, Component, Transform and MonoBehaviour: a plain
// object world with Unity's null semantics (a destroyed object equals null), deferred Destroy,
// DontDestroyOnLoad, FindObjectOfType and Instantiate. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        internal int _id;
        internal bool _destroyed;
        private string _name = string.Empty;

        public Object() { _id = Interlocked.Increment(ref _nextId); }

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _id;

        public static void Destroy(Object obj) => Engine.ScheduleDestroy(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.ScheduleDestroy(obj, t);

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is Component c) target = c.gameObject;
            // This marks the hierarchy's root, while Unity applies DontDestroyOnLoad only to a
            // root GameObject and, for a child, warns and does nothing.
            if (target is GameObject go) go.transform.root.gameObject._dontDestroyOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Engine.LiveObjects(typeof(T))) return (T)o;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Engine.LiveObjects(typeof(T))) list.Add((T)o);
            return list.ToArray();
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("Instantiate: the original is null or not a scene object.");
            GameObject copy = source.CloneTree(null);
            copy.name = source.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            if (original is GameObject) return copy as T;
            return copy.GetComponent<T>();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _dontDestroyOnLoad;
        internal readonly bool _isAsset;

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool isAsset)
        {
            this.name = name;
            _isAsset = isAsset;
            var t = new Transform();
            t._go = this;
            _components.Add(t);
            if (!isAsset) Engine.Register(this);
        }

        public Transform transform => (Transform)_components[0];
        public int layer { get; set; }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c._go = this;
            _components.Add(c);
            if (!_isAsset) Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components) if (!c._destroyed && c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : default;
        }

        /// <summary>Nothing here is ever inactive, so includeInactive changes nothing.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list);
            return list.ToArray();
        }

        private void Collect<T>(List<T> into)
        {
            if (_destroyed) return;
            foreach (Component c in _components) if (!c._destroyed && c is T t) into.Add(t);
            foreach (Transform child in transform._children) child.gameObject.Collect(into);
        }

        internal GameObject CloneTree(Transform parent)
        {
            var copy = new GameObject(name, false) { layer = layer, hideFlags = hideFlags };
            Transform src = transform, dst = copy.transform;
            if (parent != null) dst.SetParent(parent, false);
            dst.localPosition = src.localPosition;
            dst.localRotation = src.localRotation;
            dst.localScale = src.localScale;
            for (int i = 1; i < _components.Count; i++)
            {
                Component c = _components[i];
                if (c._destroyed) continue;
                Component clone = c.CloneFor(copy);
                copy._components.Add(clone);
            }
            foreach (Transform child in src._children) child.gameObject.CloneTree(dst);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public override string name { get => _go?.name; set { if (_go != null) _go.name = value; } }

        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Copies this component onto a cloned GameObject (Instantiate).</summary>
        internal virtual Component CloneFor(GameObject go)
        {
            // MemberwiseClone copies fields shallowly, so references to objects in the source
            // hierarchy still point there; Unity's Instantiate remaps such references to the
            // matching clones.
            var c = (Component)MemberwiseClone();
            c._go = go;
            c._id = new Object()._id;
            c._destroyed = false;
            c.OnCloned();
            return c;
        }

        internal virtual void OnCloned() { }
    }

    public class MonoBehaviour : Component
    {
        internal bool _started;
    }

    public sealed class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            // Only position and rotation are kept when worldPositionStays is true; Unity also
            // adjusts localScale to keep the world scale.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                return _parent == null ? s : Vector3.Scale(_parent.lossyScale, s);
            }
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

        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }
    }
}
