// Stand-in for the engine's object cloning behind Object.Instantiate (not a Unity API): a GameObject hierarchy is
// copied with its components; each component is constructed anew and gets the source's serialized field values
// (public or [SerializeField], not [NonSerialized]; engine components: all their fields), with references to objects
// inside the copied hierarchy pointed at their copies. Awake/OnEnable run once the whole copy is in place.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags k_Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        const int k_MaxDepth = 10;

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Pose? pose)
        {
            if ((object)original == null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            if (source == null)
            {
                Object copy = CloneObject(original, map);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject)
                {
                    Lifecycle.SendMessage(copy, "Awake");
                    Lifecycle.SendMessage(copy, "OnEnable");
                }
                return copy;
            }

            Lifecycle.BeginDefer();
            try
            {
                var pairs = new List<(Component, Component)>();
                GameObject root = CloneTree(source, map, pairs);
                root.name = source.name + "(Clone)";
                if (source.transform.parent != null && parent == null)
                {
                    root.transform.localPosition = source.transform.position;
                    root.transform.localRotation = source.transform.rotation;
                }
                foreach ((Component from, Component to) in pairs) CopyFields(from.GetType(), from, to, map, 0);
                foreach ((Component _, Component to) in pairs) Lifecycle.OnComponentAdded(to);
                if (parent != null) root.transform.SetParent(parent, worldPositionStays);
                if (pose.HasValue) root.transform.SetPositionAndRotation(pose.Value.position, pose.Value.rotation);
            }
            finally
            {
                Lifecycle.EndDefer();
            }
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name);
            copy.layer = source.layer;
            copy.m_ActiveSelf = source.m_ActiveSelf;
            copy.hideFlags = source.hideFlags;
            Transform from = source.transform, to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[source] = copy;
            map[from] = to;
            foreach (Component c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.m_GameObject = copy;
                copy.m_Components.Add(clone);
                map[c] = clone;
                pairs.Add((c, clone));
            }
            foreach (Transform child in from.m_Children)
            {
                GameObject childCopy = CloneTree(child.m_GameObject, map, pairs);
                childCopy.m_Transform.m_Parent = to;
                to.m_Children.Add(childCopy.m_Transform);
            }
            return copy;
        }

        static Object CloneObject(Object original, Dictionary<Object, Object> map)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            map[original] = copy;
            CopyFields(original.GetType(), original, copy, map, 0);
            return copy;
        }

        internal static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly;

        // Fields the engine serializes: public or [SerializeField], not [NonSerialized], not static/readonly/const.
        internal static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            if (IsEngineType(f.DeclaringType)) return true;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
            return IsSerializableType(f.FieldType);
        }

        internal static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // Through this recursion a nested collection such as int[][] or List<int[]> counts as
            // serializable here, while Unity's serializer does not serialize multilevel arrays or
            // lists.
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (t.IsGenericTypeDefinition || t.IsAbstract || t.IsInterface) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || IsEngineType(t);
        }

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var levels = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType) levels.Add(t);
            for (int i = levels.Count - 1; i >= 0; i--)
            {
                foreach (FieldInfo f in levels[i].GetFields(k_Fields))
                {
                    if (IsSerializedField(f)) yield return f;
                }
            }
        }

        static void CopyFields(Type type, object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in SerializedFields(type))
            {
                f.SetValue(to, CloneValue(f.GetValue(from), map, depth));
            }
        }

        static object CloneValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                // Null is copied as null here, while Unity's serializer keeps no null for arrays,
                // Lists or [Serializable] class fields, so in Unity's copy such a field gets an
                // empty collection or a new instance.
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                    {
                        var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map, depth), i);
                        return copy;
                    }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list) copy.Add(CloneValue(item, map, depth));
                        return copy;
                    }
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || IsEngineType(t) || depth >= k_MaxDepth) return value;
            object clone = t.IsValueType ? value : Activator.CreateInstance(t, true);
            CopyFields(t, value, clone, map, depth + 1);
            return clone;
        }
    }
}
