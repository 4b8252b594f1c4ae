// Stand-in for Netcode's NetworkSceneManager: the server loads a scene through the engine's
// SceneManager; when it has loaded, the server spawns the scene's NetworkObjects and, on the next
// network update, reports the load complete for every connected client (all of them are in this
// process) through OnSceneEvent and OnLoadEventCompleted.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using EngineSceneManager = UnityEngine.SceneManagement.SceneManager;

namespace Unity.Netcode
{
    public enum SceneEventProgressStatus
    {
        None,
        Started,
        SceneEventInProgress,
        ServerOnlyAction
    }

    public enum SceneEventType
    {
        Load,
        Unload,
        Synchronize,
        LoadComplete,
        UnloadComplete,
        LoadEventCompleted,
        UnloadEventCompleted,
        SynchronizeComplete
    }

    public class SceneEvent
    {
        public SceneEventType SceneEventType;
    }

    public class NetworkSceneManager
    {
        public delegate void SceneEventDelegate(SceneEvent sceneEvent);

        public delegate void OnEventCompletedDelegateHandler(string sceneName, LoadSceneMode loadSceneMode,
            List<ulong> clientsCompleted, List<ulong> clientsTimedOut);

        public event SceneEventDelegate OnSceneEvent;
        public event OnEventCompletedDelegateHandler OnLoadEventCompleted;

        private readonly NetworkManager m_NetworkManager;
        private string m_Loading;
        private LoadSceneMode m_Mode;
        private bool m_Loaded;
        private double m_Deadline;

        internal NetworkSceneManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
            EngineSceneManager.sceneLoaded += OnSceneLoaded;
        }

        public SceneEventProgressStatus LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            if (!m_NetworkManager.IsServer)
            {
                return SceneEventProgressStatus.ServerOnlyAction;
            }
            if (m_Loading != null)
            {
                return SceneEventProgressStatus.SceneEventInProgress;
            }
            m_Loading = sceneName;
            m_Mode = loadSceneMode;
            m_Loaded = false;
            m_Deadline = Time.unscaledTimeAsDouble + m_NetworkManager.NetworkConfig.LoadSceneTimeOut;
            Raise(new SceneEvent { SceneEventType = SceneEventType.Load });
            EngineSceneManager.LoadScene(sceneName, loadSceneMode);
            return SceneEventProgressStatus.Started;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (m_Loading == null || m_Loaded || scene.name != m_Loading || !m_NetworkManager.IsListening)
            {
                return;
            }
            m_Loaded = true;
            m_NetworkManager.SpawnManager.SpawnSceneObjects(scene);
        }

        internal void Update()
        {
            if (m_Loading == null)
            {
                return;
            }
            if (!m_Loaded)
            {
                if (Time.unscaledTimeAsDouble >= m_Deadline)
                {
                    m_NetworkManager.Log(LogLevel.Normal, "[Netcode] Loading scene " + m_Loading + " timed out");
                    m_Loading = null;
                }
                return;
            }
            string sceneName = m_Loading;
            m_Loading = null;
            var completed = new List<ulong>();
            if (!m_NetworkManager.ConnectedClients.ContainsKey(NetworkManager.ServerClientId))
            {
                completed.Add(NetworkManager.ServerClientId);
            }
            completed.AddRange(m_NetworkManager.ConnectedClientsIds);
            var timedOut = new List<ulong>();
            foreach (ulong clientId in completed)
            {
                Raise(new SceneEvent { SceneEventType = SceneEventType.LoadComplete });
            }
            Raise(new SceneEvent { SceneEventType = SceneEventType.LoadEventCompleted });
            if (OnLoadEventCompleted != null)
            {
                foreach (OnEventCompletedDelegateHandler handler in OnLoadEventCompleted.GetInvocationList())
                {
                    try
                    {
                        handler(sceneName, m_Mode, completed, timedOut);
                    }
                    catch (System.Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                }
            }
        }

        private void Raise(SceneEvent sceneEvent)
        {
            if (OnSceneEvent == null)
            {
                return;
            }
            foreach (SceneEventDelegate handler in OnSceneEvent.GetInvocationList())
            {
                try
                {
                    handler(sceneEvent);
                }
                catch (System.Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        internal void Dispose()
        {
            EngineSceneManager.sceneLoaded -= OnSceneLoaded;
        }
    }
}
