// A stand-in for the Unity engine's API (UnityEngine.Object): instance ids, names, the "== null after Destroy"
// rule, deferred Destroy, Instantiate and the Find* searches over the live objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        static int _nextId;
        // Scene objects are held by the scene; other objects (meshes, textures, ...) are only remembered weakly.
        static readonly List<WeakReference<Object>> _assets = new List<WeakReference<Object>>();
        static readonly List<Object> _pending = new List<Object>();

        internal int _id;
        internal bool _destroyed, _pendingDestroy;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            _id = ++_nextId;
            if (!(this is GameObject) && !(this is Component)) lock (_assets) _assets.Add(new WeakReference<Object>(this));
        }

        public override string ToString() { return (_destroyed ? "null" : name) + " (" + GetType().FullName + ")"; }

        public override bool Equals(object other) { return other is Object o ? this == o : other == null && _destroyed; }
        public override int GetHashCode() { return _id; }

        static bool IsNull(Object o) { return o is null || o._destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object exists) { return !IsNull(exists); }

        /// <summary>Marks the object for destruction at the end of the frame (OnDestroy runs then).</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj._pendingDestroy) return;
            obj._pendingDestroy = true;
            _pending.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            DestroyNow(obj);
        }

        /// <summary>
        /// The body is empty, so nothing changes here. In Unity the call keeps the object (or the
        /// root GameObject it belongs to) alive through the next scene load instead of destroying
        /// it with the scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Runs the destroys queued during the frame.</summary>
        internal static void FlushDestroys()
        {
            while (_pending.Count > 0)
            {
                var batch = _pending.ToArray();
                _pending.Clear();
                foreach (var o in batch) if (!o._destroyed) DestroyNow(o);
            }
        }

        static void DestroyNow(Object obj)
        {
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject?.RemoveComponent(c);
            obj._destroyed = true;
        }

        /// <summary>Copy used by Instantiate for objects that are not GameObjects; Mesh and friends deepen it.</summary>
        internal virtual Object CloneObject() { return (Object)MemberwiseClone(); }

        internal void Renew()
        {
            _id = ++_nextId;
            _destroyed = _pendingDestroy = false;
            if (!(this is GameObject) && !(this is Component)) lock (_assets) _assets.Add(new WeakReference<Object>(this));
        }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            Object copy;
            if (original is GameObject go) copy = go.CloneTree(parent);
            else
            {
                copy = original.CloneObject();
                copy.Renew();
            }
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        /// <summary>Every live object of type T: components and GameObjects (active ones unless includeInactive), then the rest.</summary>
        internal static List<T> FindAll<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            foreach (var go in GameObject.All.ToArray())
            {
                if (go._destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go._components) if (c is T t && !c._destroyed) found.Add(t);
            }
            if (typeof(T) == typeof(GameObject) || typeof(Component).IsAssignableFrom(typeof(T)))
                return found;
            lock (_assets)
            {
                _assets.RemoveAll(w => !w.TryGetTarget(out var o) || o._destroyed);
                foreach (var w in _assets)
                    if (w.TryGetTarget(out var o) && o is T t) found.Add(t);
            }
            return found;
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            var all = FindAll<T>(false);
            return all.Count > 0 ? all[0] : null;
        }

        public static T FindAnyObjectByType<T>() where T : Object { return FindFirstObjectByType<T>(); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var all = FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
            if (sortMode == FindObjectsSortMode.InstanceID) all.Sort((a, b) => a._id.CompareTo(b._id));
            return all.ToArray();
        }

        /// <summary>Clears the object world (a new run or test).</summary>
        internal static void ResetWorld()
        {
            _pending.Clear();
            foreach (var go in GameObject.All.ToArray()) go._destroyed = true;
            GameObject.All.Clear();
            MonoBehaviour.All.Clear();
            lock (_assets) _assets.Clear();
        }
    }
}
