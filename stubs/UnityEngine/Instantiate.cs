// Stand-in for the Unity engine's Object.Instantiate: clones a GameObject with its children and
// components. Components are created afresh (their field initialisers run again), then the serialized
// field values are copied: public or [SerializeField] fields of primitives, strings, enums, structs,
// [Serializable] classes and arrays/lists of those, and Object references, which are remapped to the
// clone's own objects when they point inside the cloned hierarchy. The stand-in's own engine components
// copy all their fields. Other fields keep what their initialisers made.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly engine = typeof(Object).Assembly;

        internal static T Instantiate<T>(T original, Transform parent, bool placed, Vector3 position, Quaternion rotation) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            // Only GameObjects and components can be cloned here. Unity's Instantiate also clones
            // other Objects, such as ScriptableObjects, but this stub throws NotSupportedException
            // for them.
            if (source == null) throw new NotSupportedException("The stand-in clones GameObjects and components only.");

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject root = Build(source, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            root.name = source.name + "(Clone)";

            Transform rt = root.transform;
            if (placed)
            {
                rt.SetParentQuiet(parent);
                rt.position = position;
                rt.rotation = rotation;
            }
            else if (parent != null) rt.SetParentQuiet(parent);   // keeps the original's local placement
            else { rt.position = source.transform.position; rt.rotation = source.transform.rotation; }
            SceneRegistry.Refresh(root);
            return (T)map[original];
        }

        static GameObject Build(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var dst = new GameObject(src.name) { layer = src.layer, tag = src.tag, clonedFrom = src };
            if (!src.activeSelf) dst.SetActiveQuiet(false);
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.clonedFrom = c;
                if (c is Behaviour b) ((Behaviour)copy).SetEnabledQuiet(b.enabled);
                dst.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in src.transform.children)
                if (!child.destroyed) Build(child.gameObject, map, pairs).transform.SetParentQuiet(dst.transform);
            return dst;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map, int depth = 0)
        {
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool all = t.Assembly == engine;
                foreach (var f in t.GetFields(Fields))
                {
                    if (!all && (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !(f.IsPublic || f.IsDefined(typeof(SerializeField))))) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (TryCopy(f.GetValue(from), f.FieldType, map, all, depth, out object value)) f.SetValue(to, value);
                }
            }
        }

        static bool TryCopy(object value, Type declared, Dictionary<object, object> map, bool all, int depth, out object copy)
        {
            copy = value;
            // A null field of a [Serializable] class type stays null in the clone. Unity's
            // serializer never keeps such a field null: it gives it a new default instance.
            if (value == null) return Copyable(declared, all);
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is decimal) return true;
            if (value is Object o) { if (map.TryGetValue(o, out var mapped)) copy = mapped; return true; }
            // Any struct value is copied as-is, whether or not its type is marked [Serializable].
            // Unity copies only serializable structs, so a field of any other struct type keeps
            // the value its initialiser made.
            if (t.IsValueType) return true;
            // Two fields that pointed at one plain object both get the same single copy, and
            // CloneObject creates that copy with the value's runtime type. Unity instead copies
            // each such field separately by its declared type, so shared references split and
            // subclass data is dropped.
            if (map.TryGetValue(value, out var done)) { copy = done; return true; }
            if (depth > 10) return false;
            if (value is Array array)
            {
                Type e = t.GetElementType();
                if (array.Rank != 1 || !Copyable(e, all)) return false;
                var result = Array.CreateInstance(e, array.Length);
                map[value] = result;
                for (int i = 0; i < array.Length; i++)
                    if (TryCopy(array.GetValue(i), e, map, all, depth + 1, out object item)) result.SetValue(item, i);
                copy = result; return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type e = t.GetGenericArguments()[0];
                if (!Copyable(e, all)) return false;
                var result = (IList)Activator.CreateInstance(t);
                map[value] = result;
                foreach (var item in (IList)value)
                    result.Add(TryCopy(item, e, map, all, depth + 1, out object c) ? c : null);
                copy = result; return true;
            }
            if (!Copyable(t, all)) return false;
            copy = CloneObject(value, map, depth + 1);
            return true;
        }

        /// <summary>Whether a value of this type is copied: see the file's header.</summary>
        static bool Copyable(Type t, bool all)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsPointer) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && Copyable(t.GetElementType(), all);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Copyable(t.GetGenericArguments()[0], all);
            if (t.Assembly == engine) return true;
            string asm = t.Assembly.GetName().Name;
            return !all && t.IsDefined(typeof(SerializableAttribute), false) && !asm.StartsWith("Unity") && !asm.StartsWith("System")
                && !asm.StartsWith("Microsoft") && asm != "mscorlib" && !t.IsGenericType;
        }

        static object CloneObject(object value, Dictionary<object, object> map, int depth)
        {
            Type t = value.GetType();
            object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            map[value] = copy;
            CopyFields(value, copy, map, depth);
            return copy;
        }
    }
}
