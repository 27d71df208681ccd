// Stand-in for Unity's UnityEngine.GameObject, Component and Behaviour (engine core): components, activation
// (Awake/OnEnable/OnDisable as Unity runs them), hierarchy searches, end-of-frame destruction.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        private Transform _transform;
        internal Scene OwnScene;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            OwnScene = SceneManager.GetActiveScene();
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            _transform = (Transform)AddComponent(transformType);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform => _transform;
        /// <summary>
        /// In this stub any string is stored as the tag. Unity throws when a tag that is not
        /// defined in the project's tag list is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Scene scene
        {
            get
            {
                Transform root = _transform;
                while (root.parent != null)
                {
                    root = root.parent;
                }
                return root.gameObject.KeepOnLoad ? SceneManager.DontDestroyScene : OwnScene;
            }
        }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (_transform.parent is null || _transform.parent.gameObject.activeInHierarchy);

        internal override bool InActiveScene() => activeInHierarchy;

        public void SetActive(bool value)
        {
            if (_activeSelf != value)
            {
                _activeSelf = value;
                RefreshTree();
            }
        }

        /// <summary>Brings every behaviour in this subtree in line with its active/enabled state.</summary>
        internal void RefreshTree()
        {
            foreach (Component c in Components.ToArray())
            {
                (c as Behaviour)?.Refresh();
            }
            foreach (Transform child in _transform.Children.ToArray())
            {
                child.gameObject.RefreshTree();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Owner = this;
            Components.Add(component);
            (component as Behaviour)?.Refresh();
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        private IEnumerable<GameObject> Subtree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }
            yield return this;
            foreach (Transform child in _transform.Children.ToArray())
            {
                foreach (GameObject go in child.gameObject.Subtree(includeInactive))
                {
                    yield return go;
                }
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            Subtree(includeInactive).SelectMany(g => g.Components).OfType<T>().FirstOrDefault();

        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            Subtree(includeInactive).SelectMany(g => g.Components).FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Subtree(includeInactive).SelectMany(g => g.Components).OfType<T>().ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = _transform; t != null; t = t.parent)
            {
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T found && found != null)
                {
                    return found;
                }
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (!Alive)
            {
                return;
            }
            _activeSelf = false;
            RefreshTree();
            foreach (Transform child in _transform.Children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component c in Components.ToArray())
            {
                c.DestroyNow();
            }
            _transform.Detach();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;
        public string tag { get => Owner.tag; set => Owner.tag = value; }
        internal override string GetName() => Owner != null ? Owner.name : base.GetName();
        internal override void SetName(string value) => Owner.name = value;
        internal override bool InActiveScene() => Owner != null && Owner.activeInHierarchy;

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public Component GetComponent(Type type) => Owner.GetComponent(type);
        public T[] GetComponents<T>() => Owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => Owner.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t, bool includeInactive) => Owner.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => Owner.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>();

        internal override void MarkForDestroy()
        {
            if (this is Transform)
            {
                return; // Unity refuses to destroy a Transform on its own.
            }
            base.MarkForDestroy();
        }

        internal override void DestroyNow()
        {
            if (!Alive)
            {
                return;
            }
            if (this is Behaviour b)
            {
                b.Shutdown();
            }
            Owner.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool Awoken, Started, Running;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    Refresh();
                }
            }
        }

        public bool isActiveAndEnabled => Running;

        /// <summary>Runs Awake/OnEnable/OnDisable as the object's active state and the enabled flag require.</summary>
        internal void Refresh()
        {
            if (!Alive || Owner is null)
            {
                return;
            }
            if (!Owner.activeInHierarchy)
            {
                if (Running)
                {
                    Running = false;
                    Message("OnDisable");
                }
                if (this is MonoBehaviour mb)
                {
                    Coroutines.StopAll(mb);
                }
                return;
            }
            if (!Awoken)
            {
                Awoken = true;
                Message("Awake");
                if (!Alive || !Owner.activeInHierarchy)
                {
                    return;
                }
            }
            if (_enabled && !Running)
            {
                Running = true;
                Message("OnEnable");
            }
            else if (!_enabled && Running)
            {
                Running = false;
                Message("OnDisable");
            }
        }

        internal void Shutdown()
        {
            if (Running)
            {
                Running = false;
                Message("OnDisable");
            }
            if (this is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
            }
            if (Awoken)
            {
                Message("OnDestroy");
            }
        }

        internal virtual void Message(string name) { }
    }
}
