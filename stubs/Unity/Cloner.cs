// Stand-in for Unity's Instantiate: copies a GameObject tree with its components' serialized fields, re-pointing inner references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Copies what Unity serializes: public or [SerializeField] instance fields that are not [NonSerialized] or readonly.
    /// References to objects inside the copied tree point to their copies; others stay. Lists, arrays and plain
    /// classes are copied deeply ([Serializable] not required); a UnityEvent comes fresh (runtime listeners are not
    /// copied, as in Unity); dictionaries, sets, delegates and interface/object-typed fields keep the new object's default.
    /// </summary>
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            if (!source) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);
            if (parent != null) { root.transform.parentT = parent; parent.children.Add(root.transform); }
            foreach (var g in Engine.Tree(root).ToList())
                foreach (var c in g.components.ToArray())
                    if (c) Engine.Attached(c);
            return root;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, (Transform)Activator.CreateInstance(source.transform.GetType(), true));
            copy.layer = source.layer;
            if (!source.activeSelf) copy.SetActive(false);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.components.Skip(1))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.AddRaw(cc);
                map[c] = cc;
            }
            foreach (var child in source.transform.children)
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.parentT = copy.transform;
                copy.transform.children.Add(cc.transform);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    if (TryCopy(f.GetValue(from), f.FieldType, map, out var value)) f.SetValue(to, value);
                }
        }

        private static bool TryCopy(object value, Type type, Dictionary<object, object> map, out object copy)
        {
            copy = value;
            if (value == null || value is string || type.IsPrimitive || type.IsEnum) return true;
            if (value is Object o) { if (map.TryGetValue(o, out var mapped)) copy = mapped; return true; }
            // A struct is kept as it is, so an object reference held in a struct field still
            // points at the original even when that object was copied; Unity's Instantiate
            // re-points references inside serialized structs too.
            if (type.IsValueType) return true;
            if (value is UnityEventBase) { copy = Activator.CreateInstance(value.GetType(), true); return true; }
            if (type.IsInterface || type == typeof(object) || value is Delegate || value is IDictionary) return false;
            var vt = value.GetType();
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(HashSet<>)) return false;
            // An object reached twice gives one shared copy, and a cycle is copied as a cycle;
            // Unity serializes plain classes inline, so after Instantiate each field that shared
            // an object holds its own copy, and a cycle is cut off at its depth limit.
            if (map.TryGetValue(value, out var seen)) { copy = seen; return true; }
            if (value is Array array)
            {
                var element = vt.GetElementType();
                var a = Array.CreateInstance(element, array.Length);
                map[value] = a;
                for (int i = 0; i < array.Length; i++) if (TryCopy(array.GetValue(i), element, map, out var e)) a.SetValue(e, i);
                copy = a;
                return true;
            }
            if (value is IList list && vt.IsGenericType)
            {
                var element = vt.GetGenericArguments()[0];
                var l = (IList)Activator.CreateInstance(vt);
                map[value] = l;
                foreach (var item in list) l.Add(TryCopy(item, element, map, out var e) ? e : null);
                copy = l;
                return true;
            }
            var plain = vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(vt, true) : RuntimeHelpers.GetUninitializedObject(vt);
            map[value] = plain;
            CopyFields(value, plain, map);
            copy = plain;
            return true;
        }
    }
}
