// Stand-in for Unity's player loop: Engine.Frame runs Start/Update, completes Destroy; magic methods found by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> magic = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame: time, Start of new behaviours, Update, pending destroys, then clears this frame's keys.</summary>
        public static void Frame(float deltaSeconds)
        {
            // Time.time and Time.unscaledTime both grow by the given seconds, and deltaTime takes
            // them unchanged, with no time scale applied; in Unity, time and deltaTime follow
            // Time.timeScale. fixedTime also grows by the whole frame here, where Unity steps it
            // by the fixed timestep.
            Time.deltaTime = deltaSeconds;
            Time.time += deltaSeconds;
            Time.unscaledTime += deltaSeconds;
            Time.fixedTime += deltaSeconds;
            Time.realtimeSinceStartupAsDouble += deltaSeconds;
            Time.frameCount++;
            foreach (var b in Behaviours.ToArray())
                if (b && b.enabledState && !b.started) { b.started = true; Call(b, "Start"); }
            // Frame calls only Start and Update, where Unity's player loop also runs FixedUpdate
            // and LateUpdate each frame.
            foreach (var b in Behaviours.ToArray())
                if (b && b.enabledState && b.started) Call(b, "Update");
            FlushDestroys();
            Input.EndFrame();
        }

        internal static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        /// <summary>Calls a Unity magic method (private or public, no parameters) if the type has one; exceptions are logged as Unity does.</summary>
        internal static void Call(object target, string method)
        {
            var type = target.GetType();
            if (!magic.TryGetValue((type, method), out var info))
            {
                for (var t = type; t != null && info == null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                magic[(type, method)] = info;
            }
            if (info == null) return;
            try { info.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // A component joined an object: behaviours are tracked and woken if the object is active.
        internal static void Attached(Component c)
        {
            if (c is not MonoBehaviour b) return;
            Behaviours.Add(b);
            if (c.gameObject.activeInHierarchy) Activate(b);
        }

        internal static void Activate(MonoBehaviour b)
        {
            if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
            if (b && b.enabled && !b.enabledState && b.gameObject.activeInHierarchy) { b.enabledState = true; Call(b, "OnEnable"); }
        }

        internal static void Deactivate(MonoBehaviour b)
        {
            if (b.enabledState) { b.enabledState = false; Call(b, "OnDisable"); }
        }

        // Runs a change to the tree below root (SetActive, SetParent) and wakes or disables the behaviours whose activity changed.
        internal static void Reactivate(GameObject root, Action change)
        {
            var before = Tree(root).Select(g => (g, g.activeInHierarchy)).ToList();
            change();
            foreach (var (g, was) in before)
            {
                bool now = g.activeInHierarchy;
                if (now == was) continue;
                foreach (var b in g.components.OfType<MonoBehaviour>().ToArray())
                    if (now) Activate(b); else Deactivate(b);
            }
        }

        internal static IEnumerable<GameObject> Tree(GameObject root)
        {
            yield return root;
            foreach (var child in root.transform.children.ToArray())
                foreach (var g in Tree(child.gameObject)) yield return g;
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
                    return;
                case Component c:
                    if (c is MonoBehaviour mb) { Deactivate(mb); if (mb.awoken) Call(mb, "OnDestroy"); Behaviours.Remove(mb); }
                    c.gameObject.components.Remove(c);
                    c.Destroyed();
                    return;
                case GameObject go:
                    var all = Tree(go).ToList();
                    foreach (var b in all.SelectMany(g => g.components).OfType<MonoBehaviour>()) Deactivate(b);
                    foreach (var b in all.SelectMany(g => g.components).OfType<MonoBehaviour>())
                    {
                        if (b.awoken) Call(b, "OnDestroy");
                        Behaviours.Remove(b);
                    }
                    go.transform.parentT?.children.Remove(go.transform);
                    foreach (var g in all)
                    {
                        foreach (var c in g.components) c.Destroyed();
                        g.Destroyed();
                    }
                    return;
                default:
                    obj.Destroyed();
                    return;
            }
        }
    }
}
