// Stand-in for UnityEngine.Object: the engine object base with "destroyed compares equal to null",
// Instantiate (hierarchy clone), Destroy (deferred to the end of the frame), DontDestroyOnLoad and the Find functions.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public class Object
    {
        static int s_NextInstanceId;

        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal bool m_DestroyPending;
        [NonSerialized] readonly int m_InstanceId = System.Threading.Interlocked.Increment(ref s_NextInstanceId);
        [NonSerialized] string m_Name = string.Empty;
        [NonSerialized] HideFlags m_HideFlags;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? string.Empty;

        public HideFlags hideFlags
        {
            get => m_HideFlags;
            set => m_HideFlags = value;
        }

        public int GetInstanceID() => m_InstanceId;

        static bool IsNull(Object o) => (object)o == null || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        // `if (obj)`: alive and not destroyed.
        public static implicit operator bool(Object exists) => !IsNull(exists);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_Destroyed;
        }

        public override int GetHashCode() => m_InstanceId;

        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Lifecycle.Destroy(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj)) Lifecycle.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_Scene = SceneManager.DontDestroyOnLoadScene;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Instantiate(original, parent, worldPositionStays, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Instantiate(original, null, false, new Pose(position, rotation));

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (Object o in Lifecycle.FindObjects(typeof(T), false)) return (T)o;
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Lifecycle.FindObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) list.Add((T)o);
            return list.ToArray();
        }
    }
}
