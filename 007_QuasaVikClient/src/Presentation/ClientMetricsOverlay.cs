/*
 * A single persistent diagnostics panel is created after the first scene load, and only on
 * processes that present. Every frame it counts frames and their unscaled time. At the end of each
 * quarter-second window it recomputes FPS and frame time. While visible, it also rebuilds a text
 * summary of render, memory, build, network, camera and local-player prediction state. The toggle
 * key flips visibility and enables the sibling GUI component, which draws whatever text was last
 * pushed to it. A static instance reference keeps a second copy from running.
 */
using System;
using System.Globalization;
using System.Text;
using QuasaVik.Client.CameraControl;
using QuasaVik.Core.Movement;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;
using QuasaVik.Networking.Backend;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Profiling;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Compact runtime diagnostics. F3 toggles it during real multiplayer checks.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(200)]
    public sealed class ClientMetricsOverlay : MonoBehaviour
    {
        /// <summary>
        /// A window ends on the first frame whose accumulated time reaches this, so actual windows
        /// run slightly over 0.25 s.
        /// </summary>
        private const float RefreshSeconds = 0.25f;

        /// <summary>
        /// The one live overlay; Create and Awake both consult it, and OnDestroy clears it only if
        /// it still points here.
        /// </summary>
        private static ClientMetricsOverlay s_Instance;
        private readonly StringBuilder m_Builder = new StringBuilder(512);
        private bool m_Visible;
        private float m_SampleSeconds;
        private int m_SampleFrames;
        private float m_FramesPerSecond;
        private float m_FrameMilliseconds;
        private ClientMetricsOverlayGui m_Gui;

        public bool IsVisible => m_Visible;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Cleared at subsystem registration so a reference left from an earlier play session
            // does not stop Create from building a new overlay.
            s_Instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // Dedicated servers and headless processes never get the overlay; an existing instance
            // means there is nothing to create.
            if (!ClientContext.ShouldPresent || s_Instance != null) return;
            // DontSave keeps the host out of saved scenes, and DontDestroyOnLoad keeps it alive
            // across scene changes.
            GameObject host = new GameObject("ClientMetricsOverlay") { hideFlags = HideFlags.DontSave };
            DontDestroyOnLoad(host);
            s_Instance = host.AddComponent<ClientMetricsOverlay>();
        }

        private void Awake()
        {
            // Any second copy, such as one placed in a scene, destroys its own GameObject so only
            // s_Instance keeps running.
            if (s_Instance != null && s_Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            s_Instance = this;
            // The GUI sibling starts disabled, so it draws nothing until the first toggle shows
            // the panel.
            m_Gui = gameObject.AddComponent<ClientMetricsOverlayGui>();
            m_Gui.enabled = false;
        }

        private void OnDestroy()
        {
            if (s_Instance == this) s_Instance = null;
        }

        private void Update()
        {
            if (CameraInput.MetricsTogglePressed())
            {
                m_Visible = !m_Visible;
                if (m_Gui != null) m_Gui.enabled = m_Visible;
                // Rebuilding at once on show avoids waiting up to a full window for the first
                // text.
                if (m_Visible) RebuildText();
            }

            float dt = Time.unscaledDeltaTime;
            // Zero or non-finite deltas are skipped so they neither count as frames nor distort
            // the averages.
            if (dt > 0f && float.IsFinite(dt))
            {
                m_SampleSeconds += dt;
                m_SampleFrames++;
            }
            if (m_SampleSeconds < RefreshSeconds) return;
            // Example: 15 frames over 0.25 s give 60 FPS and 16.67 ms. The frame count is at least
            // one here, because time only accumulates alongside a counted frame.
            m_FramesPerSecond = m_SampleFrames / m_SampleSeconds;
            m_FrameMilliseconds = m_SampleSeconds * 1000f / m_SampleFrames;
            m_SampleSeconds = 0f;
            m_SampleFrames = 0;
            if (m_Visible) RebuildText();
        }

        private void RebuildText()
        {
            m_Builder.Clear();
            m_Builder.Append("QUASAVIK  |  F3 hide  |  F5 camera\n");
            m_Builder.AppendFormat(CultureInfo.InvariantCulture,
                "Render   {0:0.0} FPS  {1:0.00} ms  {2}x{3}  {4}  VSync {5}\n",
                m_FramesPerSecond, m_FrameMilliseconds, Screen.width, Screen.height,
                Screen.fullScreenMode, QualitySettings.vSyncCount);
            m_Builder.AppendFormat(CultureInfo.InvariantCulture,
                "Memory   {0:0.0} MB allocated\n", Profiler.GetTotalAllocatedMemoryLong() / 1048576f);
            m_Builder.Append("Build    ").Append(BuildStamp.BuildId)
                .Append("  protocol ").Append(BuildStamp.ProtocolVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');

            AppendNetwork();
            AppendCameraAndPlayer();
            if (m_Gui != null) m_Gui.Text = m_Builder.ToString();
        }

        private void AppendNetwork()
        {
            NetworkManager manager = ClientContext.Network;
            if (manager == null || !manager.IsListening)
            {
                m_Builder.Append("Network  offline\n");
                return;
            }

            // Host is tested first because a host is also a connected client; a listening process
            // that is neither host nor client shows as server.
            string role = manager.IsHost ? "host" : manager.IsConnectedClient ? "connected"
                : manager.IsClient ? "connecting" : "server";
            m_Builder.Append("Network  ").Append(role);
            if (manager.NetworkConfig != null)
                m_Builder.Append("  tick ").Append(manager.NetworkConfig.TickRate.ToString(CultureInfo.InvariantCulture));
            // RTT is only queried while connected as a client, and it is measured against the
            // server's client id.
            if (manager.IsClient && manager.IsConnectedClient && TryGetRtt(manager, out ulong rtt))
                m_Builder.Append("  RTT ").Append(rtt.ToString(CultureInfo.InvariantCulture)).Append(" ms");
            m_Builder.Append('\n');
        }

        private void AppendCameraAndPlayer()
        {
            ThirdPersonCameraRig rig = ThirdPersonCameraRig.Active;
            if (rig == null) m_Builder.Append("Camera   unavailable\n");
            else
            {
                m_Builder.Append("Camera   ").Append(rig.IsFirstPerson ? "first person" : "third person")
                    .Append("  ").Append(rig.Mode)
                    .AppendFormat(CultureInfo.InvariantCulture, "  yaw {0:0.0}  pitch {1:0.0}\n", rig.Yaw, rig.Pitch);
            }

            PlayerAvatar local = PlayerAvatar.Local;
            if (local == null)
            {
                // The player line is the last one, so it carries no trailing newline.
                m_Builder.Append("Player   unavailable");
                return;
            }
            Vector3 position = local.RenderPosition;
            m_Builder.AppendFormat(CultureInfo.InvariantCulture,
                "Player   x {0:0.00}  y {1:0.00}  z {2:0.00}", position.x, position.y, position.z);

            if (local.Motor == null) return;
            m_Builder.Append("  prediction ").Append(local.Motor.IsPredicting ? "on" : "off");
            MotorCorrectionStats stats = local.Motor.CorrectionStats;
            if (stats != null)
            {
                // The prediction line starts with its own newline because the player line before
                // it has none.
                m_Builder.AppendFormat(CultureInfo.InvariantCulture,
                    "\nPredict  acks {0}  corrections {1}  snaps {2}  max {3:0.000} m  mean {4:0.000} m",
                    stats.Acks, stats.Corrections, stats.Snaps, stats.MaxError, stats.MeanError);
            }
        }

        /// <summary>
        /// A missing transport or any exception it throws becomes "no RTT", so a failing query only
        /// drops that field instead of aborting the rebuild.
        /// </summary>
        private static bool TryGetRtt(NetworkManager network, out ulong rtt)
        {
            try
            {
                if (network.NetworkConfig?.NetworkTransport == null)
                {
                    rtt = 0;
                    return false;
                }
                rtt = network.NetworkConfig.NetworkTransport.GetCurrentRtt(Unity.Netcode.NetworkManager.ServerClientId);
                return true;
            }
            catch (Exception)
            {
                rtt = 0;
                return false;
            }
        }
    }

    /// <summary>OnGUI sibling that draws the overlay text; enabled only while the overlay is visible.</summary>
    [DisallowMultipleComponent]
    public sealed class ClientMetricsOverlayGui : MonoBehaviour
    {
        private const float PanelWidth = 470f;
        private const float PanelPadding = 12f;

        private GUIStyle m_TextStyle;
        public string Text { get; set; } = string.Empty;

        private void OnGUI()
        {
            if (string.IsNullOrEmpty(Text)) return;
            // The style is built lazily here because GUI.skin is only available inside OnGUI; it
            // is then reused every call.
            if (m_TextStyle == null)
            {
                m_TextStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontSize = 14,
                    wordWrap = false,
                    richText = false,
                    normal = { textColor = Color.white },
                };
            }
            GUIContent content = new GUIContent(Text);
            // Height is measured at the inner width, 470 minus twice the 12 padding, giving 446,
            // and padding is then added above and below.
            float textHeight = m_TextStyle.CalcHeight(content, PanelWidth - 2f * PanelPadding);
            Rect panel = new Rect(10f, 10f, PanelWidth, textHeight + 2f * PanelPadding);
            Color oldColor = GUI.color;
            // GUI.color tints the white texture into a dark, 90% opaque backdrop; restoring it
            // afterwards keeps the label from being tinted too.
            GUI.color = new Color(0.025f, 0.035f, 0.05f, 0.9f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = oldColor;
            GUI.Label(new Rect(panel.x + PanelPadding, panel.y + PanelPadding,
                panel.width - 24f, textHeight), content, m_TextStyle);
        }
    }
}
