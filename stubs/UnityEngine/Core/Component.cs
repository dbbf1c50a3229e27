// A stand-in for the Unity engine's API: Component, Behaviour, MonoBehaviour and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject { get { return _gameObject; } }

        /// <summary>A component's name is its GameObject's.</summary>
        public override string name
        {
            get { return _gameObject == null ? base.name : _gameObject.name; }
            set { if (_gameObject == null) base.name = value; else _gameObject.name = value; }
        }
        public Transform transform { get { return _gameObject == null ? null : _gameObject.transform; } }

        public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return _gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return _gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void SendMessage(string methodName) { _gameObject.SendMessage(methodName); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the flag here, whereas Unity also calls OnEnable or
        /// OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        internal bool _awoken, _started;
        internal int _guiDepth;

        public Coroutine StartCoroutine(IEnumerator routine) { return Coroutine.Start(this, routine); }

        internal void RunAwake()
        {
            if (_awoken) return;
            _awoken = true;
            Messages.Call(this, Messages.Awake);
        }

        internal void RunStart()
        {
            _started = true;
            if (Messages.Call(this, Messages.Start) is IEnumerator routine) StartCoroutine(routine);
        }

        internal void RunOnDestroy()
        {
            if (!_awoken || _destroyed) return;
            _awoken = false;
            Messages.Call(this, Messages.OnDestroy);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            // Only Awake runs here, while Unity also calls OnEnable on a new ScriptableObject.
            var awake = Messages.Find(type, "Awake");
            if (awake != null) Messages.Invoke(so, awake);
            return so;
        }
    }
}
