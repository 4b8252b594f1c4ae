// Stand-in for UnityEngine.SceneManagement: scenes are built in code by a callback the player registers per name;
// LoadScene (Single destroys everything not marked DontDestroyOnLoad, Additive adds) completes at the start of the next frame.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneManager.SceneData m_Data;

        internal Scene(SceneManager.SceneData data) { m_Data = data; }

        internal SceneManager.SceneData data => m_Data;

        public int handle => m_Data?.handle ?? 0;
        public string name => m_Data?.name;
        public bool isLoaded => m_Data != null && m_Data.isLoaded;
        public bool IsValid() => m_Data != null && m_Data.valid;
        public int rootCount => Roots().Count;

        public GameObject[] GetRootGameObjects() => Roots().ToArray();

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(Roots());
        }

        List<GameObject> Roots()
        {
            var roots = new List<GameObject>();
            if (m_Data == null) return roots;
            foreach (GameObject go in Lifecycle.Objects)
            {
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null && go.m_Scene == m_Data) roots.Add(go);
            }
            return roots;
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Data == rhs.m_Data;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Data != rhs.m_Data;
        public bool Equals(Scene other) => m_Data == other.m_Data;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public readonly int handle;
            public string name;
            public bool isLoaded;
            public bool valid = true;
            public bool placeholder;

            public SceneData(string name)
            {
                handle = ++s_NextHandle;
                this.name = name;
            }
        }

        static int s_NextHandle;
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static readonly Dictionary<string, Action<Scene>> s_Builders = new Dictionary<string, Action<Scene>>();
        static readonly Queue<(string, LoadSceneMode)> s_Pending = new Queue<(string, LoadSceneMode)>();
        static SceneData s_Active;
        static SceneData s_Building;
        internal static readonly SceneData DontDestroyOnLoadScene = new SceneData("DontDestroyOnLoad") { isLoaded = true };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        // Objects created while a scene is built go to that scene, others to the active scene.
        internal static SceneData SceneForNewObjects => s_Building ?? s_Active ?? Placeholder(string.Empty);

        // Before the first load the active scene is the one about to be loaded (not yet loaded); objects made
        // by BeforeSceneLoad hooks end up in it, as in the engine.
        internal static SceneData Placeholder(string name)
        {
            if (s_Active == null)
            {
                s_Active = new SceneData(name) { placeholder = true };
                s_Loaded.Add(s_Active);
            }
            else if (s_Active.placeholder)
            {
                s_Active.name = name;
            }
            return s_Active;
        }

        internal static void Register(string name, Action<Scene> build) => s_Builders[name] = build;

        // Forgets the loaded scenes (after the player destroyed every object), so a new start begins from nothing.
        internal static void Reset()
        {
            s_Loaded.Clear();
            s_Pending.Clear();
            s_Active = null;
        }

        public static Scene GetActiveScene() => new Scene(s_Active ?? Placeholder(string.Empty));

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode) => s_Pending.Enqueue((sceneName, mode));

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // A null object, an invalid scene or an object that has a parent is ignored silently
            // here, whereas Unity reports each of these cases as an error.
            if (go == null || !scene.IsValid() || go.transform.parent != null) return;
            go.m_Scene = scene.data;
        }

        internal static void ProcessPending()
        {
            while (s_Pending.Count > 0)
            {
                (string name, LoadSceneMode mode) = s_Pending.Dequeue();
                Load(name, mode);
            }
        }

        static void Load(string name, LoadSceneMode mode)
        {
            if (!s_Builders.TryGetValue(name, out Action<Scene> build))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            SceneData previous = s_Active;
            SceneData scene;
            if (mode == LoadSceneMode.Single && previous != null && previous.placeholder)
            {
                scene = previous;
                scene.name = name;
                scene.placeholder = false;
                foreach (SceneData other in s_Loaded.ToArray())
                {
                    if (other != scene) Unload(other);
                }
            }
            else
            {
                if (mode == LoadSceneMode.Single)
                {
                    foreach (SceneData other in s_Loaded.ToArray()) Unload(other);
                }
                scene = new SceneData(name);
                s_Loaded.Add(scene);
            }
            if (mode == LoadSceneMode.Single) s_Active = scene;

            SceneData outer = s_Building;
            s_Building = scene;
            Lifecycle.BeginDefer();
            try
            {
                build(new Scene(scene));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                s_Building = outer;
                Lifecycle.EndDefer();
            }
            scene.isLoaded = true;

            if (mode == LoadSceneMode.Single && previous != scene) RaiseActiveSceneChanged(previous, scene);
            try
            {
                sceneLoaded?.Invoke(new Scene(scene), mode);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Unloading a scene raises no sceneUnloaded event here, unlike Unity, whose
        /// SceneManager.sceneUnloaded fires for each unloaded scene.
        /// </summary>
        static void Unload(SceneData scene)
        {
            foreach (GameObject go in new Scene(scene).GetRootGameObjects()) Lifecycle.DestroyNow(go);
            scene.isLoaded = false;
            scene.valid = false;
            s_Loaded.Remove(scene);
        }

        static void RaiseActiveSceneChanged(SceneData previous, SceneData current)
        {
            try
            {
                activeSceneChanged?.Invoke(new Scene(previous), new Scene(current));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
