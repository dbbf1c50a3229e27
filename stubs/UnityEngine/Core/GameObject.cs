// A stand-in for the Unity engine's API (UnityEngine.GameObject): components, activation, the hierarchy searches,
// Find and SendMessage. GameObject.CreatePrimitive lives with the graphics part of the stand-in.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        readonly Transform _transform;
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            _transform._gameObject = this;
            _components.Add(_transform);
            All.Add(this);
        }

        public Transform transform { get { return _transform; } }
        public bool activeSelf { get { return _active; } }

        public bool activeInHierarchy
        {
            get
            {
                for (var t = _transform; t != null; t = t._parent) if (!t._gameObject._active) return false;
                return !_destroyed;
            }
        }

        /// <summary>
        /// Any number is accepted here, while Unity rejects layers outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        internal Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb)
            {
                MonoBehaviour.All.Add(mb);
                // Only Awake runs here, whereas Unity also calls OnEnable when it adds a behaviour
                // to an active object.
                if (activeInHierarchy) mb.RunAwake();
            }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) mb.RunOnDestroy();
            _components.Remove(c);
            c._destroyed = true;
        }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            // No OnEnable or OnDisable calls are made here, unlike Unity's SetActive.
            if (activeInHierarchy) AwakeTree();
        }

        /// <summary>Runs Awake on the behaviours that are now active in the hierarchy and have not had it yet.</summary>
        internal void AwakeTree()
        {
            if (!_active || _destroyed) return;
            foreach (var c in _components.ToArray()) if (c is MonoBehaviour mb && !mb._destroyed) mb.RunAwake();
            foreach (var child in _transform._children.ToArray()) child._gameObject.AwakeTree();
        }

        internal void DestroyTree()
        {
            // Only OnDestroy runs here, while Unity calls OnDisable on active behaviours first.
            CallOnDestroy();
            MarkDestroyed();
            var parent = _transform._parent;
            if (parent != null) parent._children.Remove(_transform);
            _transform._parent = null;
        }

        void CallOnDestroy()
        {
            foreach (var c in _components.ToArray()) if (c is MonoBehaviour mb) mb.RunOnDestroy();
            foreach (var child in _transform._children.ToArray()) child._gameObject.CallOnDestroy();
        }

        void MarkDestroyed()
        {
            foreach (var child in _transform._children) child._gameObject.MarkDestroyed();
            foreach (var c in _components) c._destroyed = true;
            _destroyed = true;
        }

        /// <summary>Instantiate: a copy of this object, its components (shallow copies) and its children.</summary>
        internal GameObject CloneTree(Transform parent)
        {
            var copy = CloneInto(parent);
            copy.name = name + "(Clone)";
            if (copy.activeInHierarchy) copy.AwakeTree();
            return copy;
        }

        GameObject CloneInto(Transform parent)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, hideFlags = hideFlags };
            copy._active = _active;
            if (parent != null) copy._transform.SetParent(parent, false);
            copy._transform.localPosition = _transform.localPosition;
            copy._transform.localRotation = _transform.localRotation;
            copy._transform.localScale = _transform.localScale;
            foreach (var c in _components)
            {
                if (c is Transform || c._destroyed) continue;
                // Unity's Instantiate points references to objects inside the copied hierarchy at
                // their copies, which this shallow copy does not do.
                var cc = (Component)c.CloneObject();
                cc.Renew();
                cc._gameObject = copy;
                copy._components.Add(cc);
                if (cc is MonoBehaviour mb)
                {
                    mb._awoken = mb._started = false;
                    MonoBehaviour.All.Add(mb);
                }
            }
            foreach (var child in _transform._children) child._gameObject.CloneInto(copy._transform);
            return copy;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components) if (c is T t && !c._destroyed) return t;
            return default(T);
        }

        public T GetComponentInChildren<T>()
        {
            var all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (_destroyed || (!includeInactive && !activeInHierarchy)) return;
            foreach (var c in _components) if (c is T t && !c._destroyed) found.Add(t);
            foreach (var child in _transform._children) child._gameObject.Collect(found, includeInactive);
        }

        internal T GetComponentInParent<T>()
        {
            for (var t = _transform; t != null; t = t._parent)
            {
                var go = t._gameObject;
                if (!go.activeInHierarchy) continue;
                var c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        /// <summary>The first active GameObject with this name.</summary>
        public static GameObject Find(string name)
        {
            foreach (var go in All) if (!go._destroyed && go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        /// <summary>Calls the named method (any visibility, no arguments) on every MonoBehaviour of this object, at once.</summary>
        internal void SendMessage(string methodName)
        {
            bool any = false;
            // Messages go to the behaviours even when the object is inactive, while Unity sends
            // none to inactive objects.
            foreach (var c in _components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb._destroyed) continue;
                var m = Messages.Find(mb.GetType(), methodName);
                if (m == null) continue;
                any = true;
                Messages.Invoke(mb, m);
            }
            if (!any) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
    }
}
