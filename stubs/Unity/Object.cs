// Stand-in for UnityEngine's object lifetime (no rendering): destroyed objects compare equal to null, deferred Destroy, Instantiate.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        [NonSerialized] private readonly int id = ++nextId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName = "";

        // Every live object, for Resources.FindObjectsOfTypeAll and FindObjectsOfType.
        internal static readonly List<Object> Live = new List<Object>();

        public Object() { Live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        private static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool aa = Alive(a), ba = Alive(b);
            if (!aa || !ba) return aa == ba;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => id;

        // Unity completes Destroy at the end of the frame; outside a frame it completes at the end of the next one.
        public static void Destroy(Object obj) { if (Alive(obj)) Engine.PendingDestroy.Add(obj); }

        /// <summary>
        /// Only GameObjects can be copied here; Unity's Instantiate takes any Object, including
        /// components and ScriptableObjects.
        /// </summary>
        public static GameObject Instantiate(GameObject original) => Cloner.Clone(original, null);
        public static GameObject Instantiate(GameObject original, Transform parent) => Cloner.Clone(original, parent);

        /// <summary>Live objects of the type; components only on active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        // Called when the object is really destroyed.
        internal void Destroyed() { destroyed = true; Live.Remove(this); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            // Only Awake is called here; Unity also calls OnEnable on a new ScriptableObject right
            // after Awake.
            Engine.Call(so, "Awake");
            return so;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.Error.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Exception] " + exception);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
        public static int frameCount { get; internal set; }
    }
}
