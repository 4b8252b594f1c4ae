// Stand-in for Netcode's NetworkSceneManager: the server loads a scene through the engine's
// SceneManager and tells the clients of other processes to load it too; when it has loaded, the server
// spawns the scene's NetworkObjects and, once every remote client has loaded it (or the load time-out
// passed), reports the load complete through OnSceneEvent and OnLoadEventCompleted, with the clients of
// its own process completed. A client loads what the server tells it, on connecting its active scene.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using EngineSceneManager = UnityEngine.SceneManagement.SceneManager;

namespace Unity.Netcode
{
    /// <summary>
    /// Netcode's enum has further results, such as InvalidSceneName and SceneManagementNotEnabled,
    /// that this stub never returns.
    /// </summary>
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

    /// <summary>
    /// Netcode's SceneEvent also carries the scene name, the client id, the load mode and the
    /// completed and timed-out client lists. This stub's carries only the type, so the per-client
    /// LoadComplete events raised in Update don't tell which client finished.
    /// </summary>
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
        private readonly HashSet<ulong> m_Waiting = new HashSet<ulong>();
        private string m_ClientLoading;
        private bool m_ClientSync;

        /// <summary> Client: a scene the server named is still loading. </summary>
        internal bool IsClientLoading => m_ClientLoading != null;

        internal NetworkSceneManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
            EngineSceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Netcode first checks that scene management is enabled and that the scene name is valid.
        /// This stub does neither check: it refuses only non-servers and a load already in
        /// progress.
        /// </summary>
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
            m_Waiting.Clear();
            foreach (ulong clientId in m_NetworkManager.ConnectedClientsIds)
            {
                if (m_NetworkManager.Messaging.IsRemote(clientId))
                {
                    m_Waiting.Add(clientId);
                }
            }
            Raise(new SceneEvent { SceneEventType = SceneEventType.Load });
            m_NetworkManager.Messaging.SendSceneLoad(sceneName, loadSceneMode);
            // Netcode loads through LoadSceneAsync. This stub calls the engine's LoadScene
            // instead, and that call also finishes the load in a later frame, where OnSceneLoaded
            // picks it up.
            EngineSceneManager.LoadScene(sceneName, loadSceneMode);
            return SceneEventProgressStatus.Started;
        }

        /// <summary> Server: a remote client has loaded `sceneName`. </summary>
        internal void OnClientLoaded(ulong clientId, string sceneName)
        {
            if (sceneName == m_Loading)
            {
                m_Waiting.Remove(clientId);
            }
        }

        /// <summary> Client: loads a scene the server named (`sync`: the server's scene when connecting, not reported back),
        /// so that its scene objects are counted as the server counted them. </summary>
        internal void ClientLoad(string sceneName, LoadSceneMode mode, bool sync)
        {
            m_ClientLoading = sceneName;
            m_ClientSync = sync;
            Raise(new SceneEvent { SceneEventType = sync ? SceneEventType.Synchronize : SceneEventType.Load });
            EngineSceneManager.LoadScene(sceneName, mode);
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!m_NetworkManager.IsServer && scene.name == m_ClientLoading)
            {
                m_ClientLoading = null;
                if (!m_ClientSync)
                {
                    FastBufferWriter writer = NetworkMessaging.Begin(MessageType.SceneLoaded);
                    writer.WriteValueSafe(scene.name);
                    m_NetworkManager.Messaging.Send(NetworkManager.ServerClientId, writer);
                }
                Raise(new SceneEvent { SceneEventType = m_ClientSync ? SceneEventType.SynchronizeComplete : SceneEventType.LoadComplete });
                return;
            }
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
            bool late = Time.unscaledTimeAsDouble >= m_Deadline;
            if (!m_Loaded)
            {
                if (late)
                {
                    m_NetworkManager.Log(LogLevel.Normal, "[Netcode] Loading scene " + m_Loading + " timed out");
                    m_Loading = null;
                }
                return;
            }
            m_Waiting.RemoveWhere(clientId => !m_NetworkManager.ConnectedClients.ContainsKey(clientId));
            if (m_Waiting.Count > 0 && !late)
            {
                return;
            }
            string sceneName = m_Loading;
            m_Loading = null;
            var completed = new List<ulong>();
            if (!m_NetworkManager.ConnectedClients.ContainsKey(NetworkManager.ServerClientId))
            {
                completed.Add(NetworkManager.ServerClientId);
            }
            var timedOut = new List<ulong>(m_Waiting);
            foreach (ulong clientId in m_NetworkManager.ConnectedClientsIds)
            {
                if (!m_Waiting.Contains(clientId))
                {
                    completed.Add(clientId);
                }
            }
            m_Waiting.Clear();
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
