// Stand-in for the engine's script lifecycle (not a Unity API): the message calls (Awake, OnEnable, Start, Update,
// LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit) in DefaultExecutionOrder order, activation, and deferred
// destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        internal sealed class Messages
        {
            public Action Awake, OnEnable, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
            public MethodInfo Start;
        }

        const BindingFlags k_Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly string[] s_MessageNames = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy", "OnApplicationQuit", "OnGUI" };
        static readonly Dictionary<Type, MethodInfo[]> s_MessageCache = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, int> s_OrderCache = new Dictionary<Type, int>();

        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Component> s_Deferred = new List<Component>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static MonoBehaviour[] s_Snapshot = new MonoBehaviour[64];
        static long s_Sequence;
        static int s_DeferDepth;
        static int s_AssetDepth;

        internal static bool BuildingAsset => s_AssetDepth > 0;
        internal static IReadOnlyList<GameObject> Objects => s_Objects;

        internal static void Register(GameObject go) => s_Objects.Add(go);

        internal static MethodInfo FindMessage(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, k_Flags, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        static MethodInfo[] MessagesOf(Type type)
        {
            if (!s_MessageCache.TryGetValue(type, out MethodInfo[] found))
            {
                found = new MethodInfo[s_MessageNames.Length];
                for (int i = 0; i < found.Length; i++) found[i] = FindMessage(type, s_MessageNames[i]);
                s_MessageCache[type] = found;
            }
            return found;
        }

        static Action Bind(MethodInfo m, object target) =>
            m == null || m.ReturnType != typeof(void) ? null : (Action)m.CreateDelegate(typeof(Action), target);

        static Messages BindMessages(MonoBehaviour mb)
        {
            MethodInfo[] m = MessagesOf(mb.GetType());
            return new Messages
            {
                Awake = Bind(m[0], mb),
                OnEnable = Bind(m[1], mb),
                Start = m[2],
                Update = Bind(m[3], mb),
                LateUpdate = Bind(m[4], mb),
                OnDisable = Bind(m[5], mb),
                OnDestroy = Bind(m[6], mb),
                OnApplicationQuit = Bind(m[7], mb),
                OnGUI = Bind(m[8], mb),
            };
        }

        static int ExecutionOrder(Type type)
        {
            if (!s_OrderCache.TryGetValue(type, out int order))
            {
                var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                order = attr != null ? attr.order : 0;
                s_OrderCache[type] = order;
            }
            return order;
        }

        internal static void Call(Action message)
        {
            if (message == null) return;
            try
            {
                message();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // Calls a parameterless message on a ScriptableObject or any other object by name.
        internal static void SendMessage(object target, string name)
        {
            MethodInfo m = FindMessage(target.GetType(), name);
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void BeginDefer() => s_DeferDepth++;

        // Leaves a build scope; at the outermost level the queued components get Awake/OnEnable in the order they were added.
        internal static void EndDefer()
        {
            if (--s_DeferDepth > 0) return;
            while (s_Deferred.Count > 0)
            {
                Component[] queued = s_Deferred.ToArray();
                s_Deferred.Clear();
                foreach (Component c in queued)
                {
                    if (!c.m_Destroyed && c.m_GameObject.activeInHierarchy) Activate(c);
                }
            }
        }

        internal static void BeginAsset() => s_AssetDepth++;
        internal static void EndAsset() => s_AssetDepth--;

        internal static void OnComponentAdded(Component c)
        {
            if (c is Collider collider) Physics.Register(collider);
            if (c.m_GameObject.m_IsAsset) return;
            if (c is MonoBehaviour mb)
            {
                mb.m_Order = ExecutionOrder(mb.GetType());
                mb.m_Messages = BindMessages(mb);
            }
            if (s_DeferDepth > 0)
            {
                s_Deferred.Add(c);
                return;
            }
            if (c.m_GameObject.activeInHierarchy) Activate(c);
        }

        static void Activate(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.m_Destroyed || mb.m_Messages == null) return;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                mb.m_Sequence = ++s_Sequence;
                Insert(mb);
                Call(mb.m_Messages.Awake);
            }
            if (mb.enabled && !mb.m_EnableCalled && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
            {
                mb.m_EnableCalled = true;
                Call(mb.m_Messages.OnEnable);
            }
        }

        static void Deactivate(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            Coroutines.StopAll(mb);
            if (!mb.m_EnableCalled) return;
            mb.m_EnableCalled = false;
            Call(mb.m_Messages.OnDisable);
        }

        static void Insert(MonoBehaviour mb)
        {
            int lo = 0, hi = s_Behaviours.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                MonoBehaviour other = s_Behaviours[mid];
                if (other.m_Order < mb.m_Order || (other.m_Order == mb.m_Order && other.m_Sequence < mb.m_Sequence)) lo = mid + 1;
                else hi = mid;
            }
            s_Behaviours.Insert(lo, mb);
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || mb.m_Destroyed || mb.m_Messages == null) return;
            if (mb.enabled)
            {
                if (mb.m_Awoken && !mb.m_EnableCalled && mb.m_GameObject.activeInHierarchy)
                {
                    mb.m_EnableCalled = true;
                    Call(mb.m_Messages.OnEnable);
                }
            }
            else if (mb.m_EnableCalled)
            {
                mb.m_EnableCalled = false;
                Call(mb.m_Messages.OnDisable);
            }
        }

        // Runs OnEnable/OnDisable (and first Awake) for a subtree whose activeInHierarchy changed.
        internal static void PropagateActive(GameObject go, bool active)
        {
            if (go.m_IsAsset || go.m_Destroyed) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                if (active)
                {
                    if (!go.activeInHierarchy) return;
                    if (s_DeferDepth > 0) s_Deferred.Add(c);
                    else Activate(c);
                }
                else
                {
                    Deactivate(c);
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                if (child.m_GameObject.activeSelf) PropagateActive(child.m_GameObject, active);
            }
        }

        static int TakeSnapshot()
        {
            int n = s_Behaviours.Count;
            if (s_Snapshot.Length < n) s_Snapshot = new MonoBehaviour[Math.Max(n, s_Snapshot.Length * 2)];
            s_Behaviours.CopyTo(s_Snapshot);
            return n;
        }

        internal static void RunStarts()
        {
            int n = TakeSnapshot();
            for (int i = 0; i < n; i++)
            {
                MonoBehaviour mb = s_Snapshot[i];
                if (mb.m_Started || mb.m_Destroyed || !mb.isActiveAndEnabled) continue;
                mb.m_Started = true;
                MethodInfo start = mb.m_Messages.Start;
                if (start == null) continue;
                try
                {
                    object result = start.Invoke(mb, null);
                    if (result is IEnumerator routine) Coroutines.Start(mb, routine);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        internal static void RunUpdates(bool late) => Run(mb => late ? mb.m_Messages.LateUpdate : mb.m_Messages.Update);

        // The GUI pass of a presenting player, once a frame: the labels drawn in it replace the last frame's.
        internal static void RunGui()
        {
            GUI.s_Labels.Clear();
            Run(mb => mb.m_Messages.OnGUI);
        }

        // A message on every started, active and enabled behaviour.
        static void Run(Func<MonoBehaviour, Action> message)
        {
            int n = TakeSnapshot();
            for (int i = 0; i < n; i++)
            {
                MonoBehaviour mb = s_Snapshot[i];
                if (!mb.m_Started || mb.m_Destroyed || !mb.isActiveAndEnabled) continue;
                Call(message(mb));
            }
            Array.Clear(s_Snapshot, 0, n);
        }

        internal static void RunApplicationQuit()
        {
            int n = TakeSnapshot();
            for (int i = 0; i < n; i++)
            {
                MonoBehaviour mb = s_Snapshot[i];
                if (!mb.m_Destroyed) Call(mb.m_Messages.OnApplicationQuit);
            }
            Array.Clear(s_Snapshot, 0, n);
        }

        internal static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed || obj.m_DestroyPending) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            obj.m_DestroyPending = true;
            s_PendingDestroy.Add(obj);
        }

        internal static void ProcessDestroys()
        {
            while (s_PendingDestroy.Count > 0)
            {
                Object[] pending = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (Object o in pending) DestroyNow(o);
            }
            s_Behaviours.RemoveAll(mb => mb.m_Destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) PropagateActive(go, false);
                    DestroyTree(go);
                    go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
                    go.m_Transform.m_Parent = null;
                    break;
                case Transform _:
                    break;
                case Component c:
                    Deactivate(c);
                    DestroyComponent(c);
                    c.m_GameObject.m_Components.Remove(c);
                    break;
                case ScriptableObject so:
                    SendMessage(so, "OnDisable");
                    SendMessage(so, "OnDestroy");
                    so.m_Destroyed = true;
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray()) DestroyComponent(c);
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) DestroyTree(child.m_GameObject);
            go.m_Destroyed = true;
            s_Objects.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                if (mb.m_Awoken) Call(mb.m_Messages.OnDestroy);
            }
            if (c is Collider collider) Physics.Unregister(collider);
            c.m_Destroyed = true;
        }

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            foreach (GameObject go in s_Objects.ToArray())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go))
                {
                    yield return go;
                    continue;
                }
                foreach (Component c in go.m_Components)
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            }
        }

        // Destroys every object (OnDisable, OnDestroy), as the player does when it shuts down.
        internal static void DestroyAll()
        {
            foreach (GameObject go in s_Objects.ToArray())
            {
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null) DestroyNow(go);
            }
            s_Behaviours.RemoveAll(mb => mb.m_Destroyed);
            s_PendingDestroy.Clear();
        }
    }
}
