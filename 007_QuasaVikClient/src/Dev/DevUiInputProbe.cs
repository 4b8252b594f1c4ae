/*
 * Runs a one-shot development check that the Hub's UI input gate blocks synthesized mouse and
 * keyboard input. After a scene loads in a presenting development process with the launch key, a
 * persistent host is created. Its Start coroutine polls every enabled UIDocument for the settings
 * button and overlay. It then clicks the button with the gate detached, closes the overlay with
 * Esc, reattaches the gate and audio hooks, and repeats a click plus Enter with the gate attached.
 * The log listener sets a shared flag that confirms the button opened the overlay, and the gate's
 * drop counters are compared across the gated phase; each exit logs a pass, fail or inconclusive
 * result and destroys the host.
 */
using System;
using System.Collections;
using QuasaVik.Client.Audio;
using QuasaVik.Client.Presentation;
using QuasaVik.Client.UI;
using QuasaVik.Core;
using QuasaVik.Networking;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace QuasaVik.Client.Dev
{
    [DisallowMultipleComponent]
    public sealed class DevUiInputProbe : MonoBehaviour
    {
        const string LogCategory = "Dev";
        const string ProbeKey = "devUiInputProbe";
        const string ButtonName = "hub-settings-button";
        const string SurfaceName = "hub-settings";
        /// <summary>
        /// OnLog searches every Unity log message for this substring, and the ungated phase needs
        /// both this line and a shown overlay, so an overlay opened some other way does not count
        /// as a button click.
        /// </summary>
        const string OpenButtonLine = "Settings overlay open source=button";

        // The Splash scene alone is 30 to 60 seconds in a clean world, so bounding
        // this by the splash watchdog would expire the probe before the Hub appears.
        const float HubWaitSeconds = 90f;
        /// <summary>
        /// OpenWaitSeconds bounds each early-exit poll (open, then Esc close); GatedWaitSeconds is
        /// always waited in full, because any frame in it that shows the overlay counts as opened.
        /// </summary>
        const float OpenWaitSeconds = 1f;
        const float GatedWaitSeconds = 2f;

        bool m_SawOpenButton;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void CreateIfRequested()
        {
            // Only the non-development case logs; a missing key or a non-presenting client returns
            // silently and creates nothing.
            if (!LaunchArguments.Current.HasKey(ProbeKey))
            {
                return;
            }

            if (!NetworkSimulatorSetup.IsDevelopmentProcess)
            {
                GqLog.Info(LogCategory, "-devUiInputProbe ignored: development builds only.");
                return;
            }

            if (!ClientContext.ShouldPresent)
            {
                return;
            }

            var host = new GameObject("DevUiInputProbe");
            // The host must outlive scene changes, because the Hub can appear only after the
            // Splash scene, inside the 90-second wait.
            DontDestroyOnLoad(host);
            host.AddComponent<DevUiInputProbe>();
        }

        void Awake()
        {
            // The handler is removed in OnDestroy, which Verdict triggers through Destroy, so it
            // lives exactly as long as the probe.
            Application.logMessageReceived += OnLog;
        }

        void OnDestroy()
        {
            Application.logMessageReceived -= OnLog;
        }

        void OnLog(string condition, string stackTrace, LogType type)
        {
            if (condition != null && condition.IndexOf(OpenButtonLine, StringComparison.Ordinal) >= 0)
            {
                m_SawOpenButton = true;
            }
        }

        IEnumerator Start()
        {
            GqLog.Info(LogCategory, "UI input probe waiting for the Hub's SETTINGS button.");

            VisualElement root = null;
            Button button = null;
            VisualElement surface = null;
            // Deadlines use unscaled real time, so a paused or slowed time scale does not stretch
            // the waits.
            float deadline = Time.realtimeSinceStartup + HubWaitSeconds;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (TryFindHub(out root, out button, out surface))
                {
                    break;
                }

                yield return null;
            }

            // TryFindHub clears its outputs on every call and fills all three only on success, so
            // a null button means the deadline passed without a match.
            if (button == null)
            {
                Verdict("inconclusive", "the Hub's SETTINGS button never showed");
                yield break;
            }

            // Give the document one more frame before probing.
            yield return null;

            // An overlay that is already open would make the ungated open signal meaningless.
            if (IsShown(surface))
            {
                Verdict("fail", "the Settings overlay was open before the probe");
                yield break;
            }

            // The gate must already be attached to the Hub's root, otherwise the gated
            // phase below would test nothing.
            if (!UiInputGate.IsAttached(root))
            {
                Verdict("fail", "the input gate is not attached to the Hub (a -bot window must gate its UI)");
                yield break;
            }

            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;
            // Click and Press read Mouse.current and Keyboard.current themselves, so both devices
            // must exist before any input is queued.
            if (mouse == null || keyboard == null)
            {
                Verdict("inconclusive", "no mouse or keyboard device");
                yield break;
            }

            // Phase 1, ungated: a synthesized click must open the overlay, which proves
            // the button is live.
            UiInputGate.Detach(root);
            // Cleared after detaching, so only a log line emitted after the ungated click can set
            // it.
            m_SawOpenButton = false;

            yield return Click(button);

            float until = Time.realtimeSinceStartup + OpenWaitSeconds;
            // Exits as soon as both signals hold; an overlay that shows without the log line keeps
            // the loop waiting until the one-second deadline.
            while (Time.realtimeSinceStartup < until && (!IsShown(surface) || !m_SawOpenButton))
            {
                yield return null;
            }

            bool ungatedOpened = IsShown(surface) && m_SawOpenButton;
            GqLog.Info(LogCategory, ungatedOpened
                ? "UI input probe phase=ungated opened=true"
                : "UI input probe phase=ungated opened=false");

            // Esc is sent whenever the overlay shows, even when ungatedOpened is false because the
            // log line never came.
            if (IsShown(surface))
            {
                yield return Press(Key.Escape);
                until = Time.realtimeSinceStartup + OpenWaitSeconds;
                while (Time.realtimeSinceStartup < until && IsShown(surface))
                {
                    yield return null;
                }
            }

            // Restore the Hub's own wiring: the input gate and the UI audio hooks.
            UiInputGate.Attach(root);
            GameAudio.DetachUi(root);
            GameAudio.AttachUi(root);
            // This is reached with the gate already reattached, so this exit also leaves the Hub
            // gated.
            if (IsShown(surface))
            {
                Verdict("inconclusive", "Esc did not close the overlay after the ungated phase");
                yield break;
            }

            // Phase 2, gated: neither a click on the button nor Enter on the focused
            // button may open the overlay, and the gate must have dropped them.
            int pointerDrops = UiInputGate.PointerDrops;
            int otherDrops = UiInputGate.NavigationDrops + UiInputGate.KeyDrops;

            yield return Click(button);

            // Focus the button so the Enter below is aimed at it.
            button.Focus();
            yield return null;

            yield return Press(Key.Enter);

            bool gatedOpened = false;
            until = Time.realtimeSinceStartup + GatedWaitSeconds;
            while (Time.realtimeSinceStartup < until)
            {
                // The OR latches, so an overlay seen on any single frame counts even if it closes
                // again before the window ends.
                gatedOpened |= IsShown(surface);
                yield return null;
            }

            bool pointerGated = UiInputGate.PointerDrops > pointerDrops;
            bool otherGated = UiInputGate.NavigationDrops + UiInputGate.KeyDrops > otherDrops;
            GqLog.Info(LogCategory, gatedOpened
                ? "UI input probe phase=gated opened=true"
                : "UI input probe phase=gated opened=false");
            GqLog.Info(LogCategory, "UI input probe gated drops pointer=" + (pointerGated ? "true" : "false")
                + " navigationOrKey=" + (otherGated ? "true" : "false"));

            // A gated open fails outright, ahead of the inconclusive cases; a pass needs all of
            // these: the ungated click opened the overlay, the gated phase did not, and both drop
            // counters rose.
            if (gatedOpened)
            {
                Verdict("fail", "the gated phase opened the Settings overlay");
            }
            else if (!ungatedOpened)
            {
                Verdict("inconclusive", "the ungated click did not open the overlay: synthetic input did not reach the panel");
            }
            else if (!pointerGated || !otherGated)
            {
                Verdict("inconclusive", "the gated phase did not drop both a pointer and a navigation or key event");
            }
            else
            {
                Verdict("pass", "ungated click opened the overlay, gated click and Enter were dropped");
            }
        }

        void Verdict(string result, string reason)
        {
            GqLog.Info(LogCategory, "UI input probe: " + reason + ".");
            GqLog.Info(LogCategory, "UI input probe result=" + result);
            // Destroying the host stops this coroutine and runs OnDestroy, which unsubscribes the
            // log handler.
            Destroy(gameObject);
        }

        static bool TryFindHub(out VisualElement root, out Button button, out VisualElement surface)
        {
            root = null;
            button = null;
            surface = null;
            // Inactive objects are excluded and disabled documents are skipped; the first document
            // that passes every check wins.
            foreach (UIDocument document in FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude))
            {
                VisualElement candidateRoot = document != null && document.enabled
                    ? document.rootVisualElement
                    : null;
                Button candidateButton = candidateRoot?.Q<Button>(ButtonName);
                VisualElement candidateSurface = candidateRoot?.Q<VisualElement>(SurfaceName);
                if (candidateButton == null || candidateSurface == null || candidateButton.panel == null || !IsShown(candidateButton))
                {
                    continue;
                }

                Rect world = candidateButton.worldBound;
                // A NaN or non-positive size means layout has not run yet, and a click point
                // computed from it would be meaningless, so polling continues.
                if (float.IsNaN(world.width) || world.width <= 0f || world.height <= 0f)
                {
                    continue;
                }

                root = candidateRoot;
                button = candidateButton;
                surface = candidateSurface;
                return true;
            }

            return false;
        }

        // display: none on the element or any ancestor hides it, so walk up the hierarchy.
        static bool IsShown(VisualElement element)
        {
            for (VisualElement current = element; current != null; current = current.parent)
            {
                if (current.resolvedStyle.display == DisplayStyle.None)
                {
                    return false;
                }
            }

            // A null element skips the loop and returns false here.
            return element != null;
        }

        static Vector2 ScreenPointOf(VisualElement element)
        {
            // Scales the element's center from panel space to screen pixels, with y flipped.
            Rect panel = element.panel.visualTree.worldBound;
            Vector2 center = element.worldBound.center;
            // A zero-sized panel falls back to scale 1. Example: a 960x540 panel on a 1920x1080
            // screen maps center (480, 100) to (960, 1080 - 200 = 880), since Input System screen
            // y grows upward.
            float scaleX = panel.width > 0f ? Screen.width / panel.width : 1f;
            float scaleY = panel.height > 0f ? Screen.height / panel.height : 1f;
            return new Vector2((center.x - panel.x) * scaleX, Screen.height - (center.y - panel.y) * scaleY);
        }

        static IEnumerator Click(VisualElement element)
        {
            Mouse mouse = Mouse.current;
            Vector2 point = ScreenPointOf(element);
            // Move, press and release are each held for two frames before the next state is
            // queued, so they arrive as separate state changes rather than in one update.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = point });
            yield return null;
            yield return null;
            InputSystem.QueueStateEvent(mouse, new MouseState { position = point }.WithButton(MouseButton.Left, true));
            yield return null;
            yield return null;
            InputSystem.QueueStateEvent(mouse, new MouseState { position = point }.WithButton(MouseButton.Left, false));
            yield return null;
            yield return null;
        }

        static IEnumerator Press(Key key)
        {
            Keyboard keyboard = Keyboard.current;
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(key));
            yield return null;
            yield return null;
            // A default KeyboardState has no keys down, which releases the key pressed above.
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            yield return null;
        }
    }
}
