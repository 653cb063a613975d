// Stand-in for UnityEngine's GameObject/Component/MonoBehaviour (no rendering): components, activity, lookups.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] private bool active = true;
        public int layer;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddRaw(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        // For Instantiate: an object with a transform of the given type and no lifecycle calls yet.
        internal GameObject(string name, Transform transform) { this.name = name; AddRaw(transform); }

        internal void AddRaw(Component c) { c.go = this; components.Add(c); }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            Engine.Reactivate(this, () => active = value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform)) return EnsureRect();
            if (typeof(EventSystems.UIBehaviour).IsAssignableFrom(type)) EnsureRect();
            // RequireComponent and DisallowMultipleComponent are not looked at, and only a UI
            // behaviour gets a RectTransform first; Unity adds every required component and
            // refuses a second disallowed one.
            var c = (Component)Activator.CreateInstance(type, true);
            AddRaw(c);
            Engine.Attached(c);
            return c;
        }

        // Unity turns a Transform into a RectTransform when a UI component needs one.
        private RectTransform EnsureRect()
        {
            if (transform is RectTransform rt) return rt;
            var old = transform;
            rt = new RectTransform();
            rt.go = this;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
            rt.parentT = old.parentT;
            rt.children.AddRange(old.children);
            foreach (var c in rt.children) c.parentT = rt;
            rt.LocalPos = old.LocalPos;
            rt.rotation = old.rotation;
            rt.localScale = old.localScale;
            components[0] = rt;
            old.Destroyed();
            return rt;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Engine.Tree(this).Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parentT)
                if (t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.components.OfType<T>()) return c;
            return default;
        }
    }

    public class MonoBehaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [NonSerialized] internal bool awoken, started, enabledState;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (awoken && go != null)
                    if (value && go.activeInHierarchy) Engine.Activate(this); else Engine.Deactivate(this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && go != null && go.activeInHierarchy;
    }
}
