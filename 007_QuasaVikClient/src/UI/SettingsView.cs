using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Client.Settings;
using QuasaVik.Core;
using QuasaVik.Networking;
using UnityEngine;
using UnityEngine.UIElements;
using Screen = UnityEngine.Screen;

namespace QuasaVik.Client.UI
{
    // The settings page, reached from the pause overlay and the main menu. Controls, audio,
    // video and feel apply as soon as they change, and nothing is written to disk until the
    // page is left, so holding the edge of a volume slider does not hit the disk once per
    // pixel. Display is the one exception to "apply and keep": a size or mode change starts a
    // keep-or-revert countdown, so a change the player cannot see can still be undone.
    public sealed class SettingsView : IDisposable
    {
        public const string RootName = "settings-root";
        public const string CloseButtonName = "settings-close";
        public const string TabsName = "settings-tabs";
        public const string ScrollName = "settings-scroll";

        // tab-<id> buttons pair with pages named page-<id>, so any tab -- a feature's own, or
        // this class's -- finds its content in the shared menu by name.
        public const string TabPrefix = "settings-tab-";
        public const string PagePrefix = "settings-page-";
        public const string SensitivityName = "settings-sensitivity";
        public const string InvertYName = "settings-invert-y";
        public const string MasterName = "settings-master";
        public const string SfxName = "settings-sfx";
        public const string UiName = "settings-ui";
        public const string MusicName = "settings-music";
        public const string AmbienceName = "settings-ambience";
        public const string ResolutionName = "settings-resolution";
        public const string WindowModeName = "settings-window-mode";
        public const string QualityName = "settings-quality";
        public const string VSyncName = "settings-vsync";
        public const string MaxFpsName = "settings-max-fps";
        public const string HitStopName = "settings-hit-stop";
        public const string CameraKickName = "settings-camera-kick";
        public const string ShakeName = "settings-shake";
        public const string HitFlashName = "settings-hit-flash";
        public const string ParticlesName = "settings-particles";
        public const string DamageNumbersName = "settings-damage-numbers";
        public const string ResetButtonName = "settings-reset";
        public const string StatusName = "settings-status";
        public const string ConfirmName = "settings-confirm";
        public const string ConfirmLabelName = "settings-confirm-label";
        public const string ConfirmKeepName = "settings-confirm-keep";
        public const string ConfirmRevertName = "settings-confirm-revert";
        public const string ActiveTabUssClassName = "settings-tab--active";
        public const string LastTabUssClassName = "settings-tab--last";
        public const string TabUssClassName = "settings-tab";

        const string LogCategory = "UI";

        // A frame no Time.frameCount will ever equal, so "the popup never showed" reads as
        // far-past rather than accidentally current.
        const int NeverFrame = int.MinValue / 2;

        // Quality names come from Unity's per-platform asset; the first row stands for the
        // project default rather than any level of its own.
        const string QualityDefaultChoice = "Project default";
        const string IdleStatus = "Changes apply at once and are saved when you leave this page.";

        // One id per authored tab, in tab order.
        public static readonly string[] TabIds = { "controls", "audio", "video", "feel" };

        readonly VisualElement m_Root;
        readonly VisualElement m_Tabs;
        readonly ScrollView m_Scroll;
        readonly Button m_CloseButton;
        readonly Button m_ResetButton;
        readonly Label m_Status;
        readonly Slider m_Sensitivity;
        readonly Toggle m_InvertY;
        readonly SliderInt m_Master;
        readonly SliderInt m_Sfx;
        readonly SliderInt m_Ui;
        readonly SliderInt m_Music;
        readonly SliderInt m_Ambience;
        readonly DropdownField m_Resolution;
        readonly DropdownField m_WindowMode;
        readonly DropdownField m_Quality;
        readonly Toggle m_VSync;
        readonly DropdownField m_MaxFps;
        readonly SliderInt m_HitStop;
        readonly SliderInt m_CameraKick;
        readonly SliderInt m_Shake;
        readonly Toggle m_HitFlash;
        readonly Toggle m_Particles;
        readonly Toggle m_DamageNumbers;
        readonly VisualElement m_Confirm;
        readonly Label m_ConfirmLabel;
        readonly Button m_ConfirmKeep;
        readonly Button m_ConfirmRevert;

        // Pages are registered once and then toggled; hosted pages append to the same lists.
        readonly List<string> m_PageIds = new List<string>();
        readonly List<Button> m_TabButtons = new List<Button>();
        readonly List<VisualElement> m_Pages = new List<VisualElement>();
        readonly List<Action> m_TabHandlers = new List<Action>();
        readonly DisplayConfirmCountdown m_Countdown = new DisplayConfirmCountdown();
        List<ScreenSize> m_ResolutionChoices = new List<ScreenSize>();
        List<int> m_MaxFpsChoices = new List<int>();

        // The undo point of a pending display change. A further change while the countdown runs
        // restarts it, but this keeps the earliest state.
        ScreenSize m_PreviousResolution;
        FullScreenMode m_PreviousMode;
        ScreenSize m_PreviousWindowSize;
        ScreenSize m_PreviousScreen;
        FullScreenMode m_PreviousScreenMode;
        bool m_RevertToScreen;

        // The frame the dropdown popup was last seen open.
        int m_PopupSeenFrame = NeverFrame;

        // True when the resolution dropdown shows the live screen size rather than a stored one.
        bool m_ResolutionShowsCurrent;

        // Distinguishes an explicit pick from the row shown on open, so a mode change alone
        // leaves the current size as it is.
        bool m_ResolutionPicked;

        bool m_Dirty;
        /// <summary>
        /// -1 means no page is selected yet. AddPage uses it to decide whether the first page
        /// should open.
        /// </summary>
        int m_Selected = -1;
        /// <summary>
        /// -1 forces the first Tick after a restart to compare against a fresh value.
        /// </summary>
        int m_LastCountdown = -1;

        public SettingsView(VisualElement root, string closeText = null)
        {
            // Require can come back null, and the page root then falls back to the element passed
            // in, so that element may itself be the page.
            m_Root = UiElements.Require<VisualElement>(root, RootName, nameof(SettingsView))
                     ?? root;
            m_Tabs = UiElements.Require<VisualElement>(m_Root, TabsName, nameof(SettingsView));
            m_Scroll = UiElements.Require<ScrollView>(m_Root, ScrollName, nameof(SettingsView));
            m_CloseButton = UiElements.Require<Button>(m_Root, CloseButtonName, nameof(SettingsView));
            m_ResetButton = UiElements.Require<Button>(m_Root, ResetButtonName, nameof(SettingsView));
            m_Status = UiElements.Require<Label>(m_Root, StatusName, nameof(SettingsView));
            m_Sensitivity = UiElements.Require<Slider>(m_Root, SensitivityName, nameof(SettingsView));
            m_InvertY = UiElements.Require<Toggle>(m_Root, InvertYName, nameof(SettingsView));
            m_Master = UiElements.Require<SliderInt>(m_Root, MasterName, nameof(SettingsView));
            m_Sfx = UiElements.Require<SliderInt>(m_Root, SfxName, nameof(SettingsView));
            m_Ui = UiElements.Require<SliderInt>(m_Root, UiName, nameof(SettingsView));
            m_Music = UiElements.Require<SliderInt>(m_Root, MusicName, nameof(SettingsView));
            m_Ambience = UiElements.Require<SliderInt>(m_Root, AmbienceName, nameof(SettingsView));
            m_Resolution = UiElements.Require<DropdownField>(m_Root, ResolutionName, nameof(SettingsView));
            m_WindowMode = UiElements.Require<DropdownField>(m_Root, WindowModeName, nameof(SettingsView));
            m_Quality = UiElements.Require<DropdownField>(m_Root, QualityName, nameof(SettingsView));
            m_VSync = UiElements.Require<Toggle>(m_Root, VSyncName, nameof(SettingsView));
            m_MaxFps = UiElements.Require<DropdownField>(m_Root, MaxFpsName, nameof(SettingsView));
            m_HitStop = UiElements.Require<SliderInt>(m_Root, HitStopName, nameof(SettingsView));
            m_CameraKick = UiElements.Require<SliderInt>(m_Root, CameraKickName, nameof(SettingsView));
            m_Shake = UiElements.Require<SliderInt>(m_Root, ShakeName, nameof(SettingsView));
            m_HitFlash = UiElements.Require<Toggle>(m_Root, HitFlashName, nameof(SettingsView));
            m_Particles = UiElements.Require<Toggle>(m_Root, ParticlesName, nameof(SettingsView));
            m_DamageNumbers = UiElements.Require<Toggle>(m_Root, DamageNumbersName, nameof(SettingsView));
            m_Confirm = UiElements.Require<VisualElement>(m_Root, ConfirmName, nameof(SettingsView));
            m_ConfirmLabel = UiElements.Require<Label>(m_Root, ConfirmLabelName, nameof(SettingsView));
            m_ConfirmKeep = UiElements.Require<Button>(m_Root, ConfirmKeepName, nameof(SettingsView));
            m_ConfirmRevert = UiElements.Require<Button>(m_Root, ConfirmRevertName, nameof(SettingsView));

            if (m_CloseButton != null)
            {
                if (!string.IsNullOrEmpty(closeText))
                    m_CloseButton.text = closeText;
                m_CloseButton.clicked += OnCloseClicked;
            }

            if (m_ResetButton != null)
                m_ResetButton.clicked += ResetToDefaults;

            if (m_ConfirmKeep != null)
                m_ConfirmKeep.clicked += KeepDisplay;

            if (m_ConfirmRevert != null)
                m_ConfirmRevert.clicked += RevertDisplay;

            // The authored tabs register the same way hosted pages do, one id per page.
            for (var i = 0; i < TabIds.Length; i++)
                RegisterPage(TabIds[i],
                             UiElements.Require<Button>(m_Root, TabPrefix + TabIds[i], nameof(SettingsView)),
                             UiElements.Require<VisualElement>(m_Root, PagePrefix + TabIds[i], nameof(SettingsView)));

            m_Sensitivity?.RegisterValueChangedCallback(OnSensitivity);
            m_InvertY?.RegisterValueChangedCallback(OnInvertY);
            m_Master?.RegisterValueChangedCallback(OnAudio);
            m_Sfx?.RegisterValueChangedCallback(OnAudio);
            m_Ui?.RegisterValueChangedCallback(OnAudio);
            m_Music?.RegisterValueChangedCallback(OnAudio);
            m_Ambience?.RegisterValueChangedCallback(OnAudio);
            m_Resolution?.RegisterValueChangedCallback(OnResolution);
            m_WindowMode?.RegisterValueChangedCallback(OnDisplay);
            m_Quality?.RegisterValueChangedCallback(OnGraphics);
            m_VSync?.RegisterValueChangedCallback(OnVSync);
            m_MaxFps?.RegisterValueChangedCallback(OnGraphics);
            m_HitStop?.RegisterValueChangedCallback(OnFeelScale);
            m_CameraKick?.RegisterValueChangedCallback(OnFeelScale);
            m_Shake?.RegisterValueChangedCallback(OnFeelScale);
            m_HitFlash?.RegisterValueChangedCallback(OnFeelSwitch);
            m_Particles?.RegisterValueChangedCallback(OnFeelSwitch);
            m_DamageNumbers?.RegisterValueChangedCallback(OnFeelSwitch);

            UiElements.SetVisible(m_Confirm, false);
            SelectPage(0);
        }

        public event Action CloseRequested;

        // Raised with the id of each page that becomes the visible one.
        public event Action<string> PageSelected;

        public bool IsOpen { get; private set; }
        public bool IsConfirmPending => m_Countdown.IsPending;

        public string SelectedPage => m_Selected >= 0 && m_Selected < m_PageIds.Count
                                      ? m_PageIds[m_Selected]
                                      : null;

        public IReadOnlyList<string> PageIds => m_PageIds;

        public void Open(SettingsTab tab = SettingsTab.Controls)
        {
            // Dirty is cleared before loading, and values load through SetValueWithoutNotify, so
            // opening the page alone never marks anything to save.
            IsOpen = true;
            m_Dirty = false;
            LoadValues();
            SelectTab(tab);
            UiElements.SetText(m_Status, IdleStatus);
        }

        // Leaving the page settles two things: a display change still waiting for confirmation
        // is reverted, and whatever this page changed is written once rather than per slider tick.
        public void Close()
        {
            // The pending display change is reverted before saving, so a size the player never
            // confirmed is not what gets written.
            if (m_Countdown.IsPending)
                RevertDisplay();

            // The IsOpen check keeps a second Close, or a Dispose after Close, from saving again.
            if (IsOpen && m_Dirty)
            {
                ClientSettings.Current.Save();
                GqLog.Info(LogCategory, "Settings saved.");
            }

            m_Dirty = false;
            IsOpen = false;
        }

        // Reverting and closing are two different escapes on the same stack: one pending change
        // first, and only a spare press leaves the page.
        public bool HandleEscape()
        {
            // Escape closes an open combo box before it reaches this page, so the keydown that
            // closes a popup may already find the popup gone. Without this, the same key would
            // also revert a pending display change.
            if (EscapeClosesPopup(IsDropdownPopupOpen(m_Root), m_PopupSeenFrame, Time.frameCount))
            {
                // The stamp is reset so that only one Escape is swallowed per popup, and the next
                // press reaches the countdown or the page.
                m_PopupSeenFrame = NeverFrame;
                return true;
            }

            if (!m_Countdown.IsPending)
                return false;

            RevertDisplay();
            return true;
        }

        public void Tick(float now)
        {
            // Remembering when the popup was last on screen lets the Escape that closed it count
            // as that layer's press.
            if (IsDropdownPopupOpen(m_Root))
                m_PopupSeenFrame = Time.frameCount;

            if (!m_Countdown.IsPending)
                return;

            // An expired countdown reverts; otherwise the label changes only when the shown
            // number of seconds does.
            if (m_Countdown.IsExpired(now))
            {
                RevertDisplay();
                return;
            }

            var secondsLeft = m_Countdown.SecondsLeft(now);
            if (secondsLeft != m_LastCountdown)
            {
                m_LastCountdown = secondsLeft;
                UiElements.SetText(m_ConfirmLabel, ConfirmText(secondsLeft));
            }
        }

        public void SelectTab(SettingsTab tab)
        {
            // A tab value past the authored tabs lands on the last one instead of on a hosted
            // page.
            SelectPage(Math.Min((int)tab, TabIds.Length - 1));
        }

        // Returns false for an unknown id rather than selecting some unrelated page, so a caller
        // that stored a tab id learns the page it meant has gone.
        public bool SelectPage(string id)
        {
            var index = m_PageIds.IndexOf(id);
            if (index < 0)
                return false;

            SelectPage(index);
            return true;
        }

        // A tab contributed by a gameplay feature that this menu does not know how to build. The
        // feature builds its own content and hands it over; tabs appear in the order of calls.
        public void AddPage(string id, string title, VisualElement content)
        {
            // An empty id, a null page or a repeated id is ignored, so each id maps to exactly one
            // page and one button.
            if (string.IsNullOrEmpty(id) || content == null || m_PageIds.Contains(id))
                return;

            var button = new Button { name = TabPrefix + id, text = title };
            button.AddToClassList("gq-button");
            button.AddToClassList(TabUssClassName);
            m_Tabs?.Add(button);

            // A page that already has a name keeps it. Only an unnamed one gets the page-<id>
            // name.
            if (string.IsNullOrEmpty(content.name))
                content.name = PagePrefix + id;
            content.AddToClassList("settings__page");
            m_Scroll?.Add(content);

            RegisterPage(id, button, content);

            // A page registered after the selection would otherwise start hidden with nothing
            // showing it, so the first one opens and later ones wait their turn.
            SelectPage(m_Selected < 0 ? 0 : m_Selected);
        }

        // Starts the keep-or-revert countdown for a display change made outside this page; the
        // undo point is taken from the current settings and window.
        public void ShowDisplayConfirmPreview(float now)
        {
            var settings = ClientSettings.Current;

            m_PreviousResolution = settings.Resolution;
            // This is the undo point for a change made elsewhere, so it reads the settings as they
            // stand, which may already hold the new values.
            m_PreviousMode = settings.FullScreenMode;
            m_PreviousWindowSize = CurrentWindowSize();
            // A preview never takes the launch-override path; its revert always applies the stored
            // settings.
            m_RevertToScreen = false;
            BeginConfirm(now);
        }

        // Root callbacks outlive a menu that is never reopened in this session, and a pending
        // countdown must not revert after the page has been destroyed.
        public void Dispose()
        {
            // Close runs first, so a pending countdown is reverted and unsaved changes are written
            // before the handlers go.
            Close();

            if (m_CloseButton != null)
                m_CloseButton.clicked -= OnCloseClicked;
            if (m_ResetButton != null)
                m_ResetButton.clicked -= ResetToDefaults;
            if (m_ConfirmKeep != null)
                m_ConfirmKeep.clicked -= KeepDisplay;
            if (m_ConfirmRevert != null)
                m_ConfirmRevert.clicked -= RevertDisplay;

            // m_TabButtons and m_TabHandlers are filled together in RegisterPage, so index i pairs
            // each button with its own delegate.
            for (var i = 0; i < m_TabButtons.Count; i++)
                if (m_TabButtons[i] != null)
                    m_TabButtons[i].clicked -= m_TabHandlers[i];

            m_Sensitivity?.UnregisterValueChangedCallback(OnSensitivity);
            m_InvertY?.UnregisterValueChangedCallback(OnInvertY);
            m_Master?.UnregisterValueChangedCallback(OnAudio);
            m_Sfx?.UnregisterValueChangedCallback(OnAudio);
            m_Ui?.UnregisterValueChangedCallback(OnAudio);
            m_Music?.UnregisterValueChangedCallback(OnAudio);
            m_Ambience?.UnregisterValueChangedCallback(OnAudio);
            m_Resolution?.UnregisterValueChangedCallback(OnResolution);
            m_WindowMode?.UnregisterValueChangedCallback(OnDisplay);
            m_Quality?.UnregisterValueChangedCallback(OnGraphics);
            m_VSync?.UnregisterValueChangedCallback(OnVSync);
            m_MaxFps?.UnregisterValueChangedCallback(OnGraphics);
            m_HitStop?.UnregisterValueChangedCallback(OnFeelScale);
            m_CameraKick?.UnregisterValueChangedCallback(OnFeelScale);
            m_Shake?.UnregisterValueChangedCallback(OnFeelScale);
            m_HitFlash?.UnregisterValueChangedCallback(OnFeelSwitch);
            m_Particles?.UnregisterValueChangedCallback(OnFeelSwitch);
            m_DamageNumbers?.UnregisterValueChangedCallback(OnFeelSwitch);
        }

        public static int ToPercent(float unit)
        {
            if (float.IsNaN(unit))
                return 0;
            // NaN would make RoundToInt undefined, so it reads as 0. For example, 0.456 becomes
            // 46, and 1.5 clamps to 100.
            return Mathf.Clamp(Mathf.RoundToInt(unit * 100f), 0, 100);
        }

        public static float FromPercent(int percent)
        {
            // Out-of-range input clamps first, so 150 gives 1.0 and -5 gives 0.0.
            return Mathf.Clamp(percent, 0, 100) / 100f;
        }

        // The authored tabs share one Reset-and-status footer; hosted pages do not show it.
        public static bool ShowsLocalFooter(string pageId) => Array.IndexOf(TabIds, pageId) >= 0;

        public static string ConfirmText(int secondsLeft)
        {
            // The invariant culture keeps the digits the same on every locale. A negative count
            // from a countdown past its end shows as 0.
            return "Reverting in " + Math.Max(0, secondsLeft).ToString(CultureInfo.InvariantCulture) + " s.";
        }

        // The saved cap seeds the dropdown; a cap that is not one of the presets is inserted
        // after the first row, where the list stays ascending, so opening this page does not
        // silently rewrite a setting the player has not touched.
        public static List<int> BuildMaxFpsChoices(int current)
        {
            var choices = new List<int>(ClientSettings.MaxFpsChoices);
            if (!choices.Contains(current))
            {
                // The search starts at 1, so the first row stays in front whatever its value. For
                // example, with 30, 60 and 120 after the first row, a saved cap of 90 is inserted
                // before 120.
                var at = 1;
                while (at < choices.Count && choices[at] < current)
                    at++;
                choices.Insert(Math.Min(at, choices.Count), current);
            }

            return choices;
        }

        // While the dropdown shows the live size and the player has not picked a row, the
        // chosen size is "keep the current one"; otherwise it is the picked row, or the stored
        // size when no row is selected.
        public static ScreenSize ChosenResolution(
            bool showsCurrent,
            bool resolutionPicked,
            IReadOnlyList<ScreenSize> choices,
            int selected,
            ScreenSize stored)
        {
            // A mode-only change made while the live size is shown passes Keep, so the window size
            // is not forced to a listed row.
            if (showsCurrent && !resolutionPicked)
                return ScreenSize.Keep;

            // An index out of range, such as -1 for no selection, falls back to the stored size
            // rather than throwing.
            return choices != null && selected >= 0 && selected < choices.Count ? choices[selected] : stored;
        }

        // True while the popup is open, or when it was seen open this frame or the one before,
        // so the Escape that closed it is not taken for a second press.
        public static bool EscapeClosesPopup(bool popupOpenNow, int popupSeenFrame, int frame)
        {
            // The sum is done in long because frame minus NeverFrame (about minus 1.07 billion)
            // would overflow int once the frame count passes about 1.07 billion. For example,
            // frame 100 against NeverFrame gives about 1.07 billion frames ago, which is false,
            // while a popup seen at frame 99 gives 1, which is true.
            long framesAgo = (long)frame - popupSeenFrame;
            // A seen frame later than the current one gives a negative gap and counts as not seen.
            return popupOpenNow || (framesAgo >= 0 && framesAgo <= 1);
        }

        void RegisterPage(string id, Button button, VisualElement page)
        {
            var index = m_PageIds.Count;
            m_PageIds.Add(id);
            m_TabButtons.Add(button);
            m_Pages.Add(page);

            // Captured per page so each button reports its own index rather than the loop's tail.
            Action handler = () => SelectPage(index);
            m_TabHandlers.Add(handler);
            if (button != null)
                button.clicked += handler;

            // The rounded right edge belongs to the last tab alone, recomputed as tabs arrive.
            for (var i = 0; i < m_TabButtons.Count; i++)
                m_TabButtons[i]?.EnableInClassList(LastTabUssClassName, i == m_TabButtons.Count - 1);
        }

        void SelectPage(int index)
        {
            if (index < 0 || index >= m_PageIds.Count)
                return;

            m_Selected = index;
            for (var i = 0; i < m_Pages.Count; i++)
            {
                UiElements.SetVisible(m_Pages[i], i == index);
                m_TabButtons[i]?.EnableInClassList(ActiveTabUssClassName, i == index);
            }

            // Each tab is its own short page; mid-scroll placement from the previous tab makes
            // the short ones look empty.
            if (m_Scroll != null)
                m_Scroll.scrollOffset = Vector2.zero;

            // The Reset-and-status footer acts on the local settings object only, so it shows
            // under the tabs that own such a page and stays hidden under a hosted one.
            var localFooter = ShowsLocalFooter(m_PageIds[index]);
            UiElements.SetVisible(m_ResetButton, localFooter);
            UiElements.SetVisible(m_Status, localFooter);

            PageSelected?.Invoke(m_PageIds[index]);
        }

        void LoadValues()
        {
            var settings = ClientSettings.Current;

            m_Sensitivity?.SetValueWithoutNotify(settings.MouseSensitivity);
            m_InvertY?.SetValueWithoutNotify(settings.InvertY);
            m_Master?.SetValueWithoutNotify(ToPercent(settings.MasterVolume));
            m_Sfx?.SetValueWithoutNotify(ToPercent(settings.SfxVolume));
            m_Ui?.SetValueWithoutNotify(ToPercent(settings.UiVolume));
            m_Music?.SetValueWithoutNotify(ToPercent(settings.MusicVolume));
            m_Ambience?.SetValueWithoutNotify(ToPercent(settings.AmbienceVolume));
            m_HitStop?.SetValueWithoutNotify(ToPercent(settings.HitStopScale));
            m_CameraKick?.SetValueWithoutNotify(ToPercent(settings.CameraKickScale));
            m_Shake?.SetValueWithoutNotify(ToPercent(settings.ScreenShakeScale));
            m_HitFlash?.SetValueWithoutNotify(settings.HitFlash);
            m_Particles?.SetValueWithoutNotify(settings.ImpactParticles);
            m_DamageNumbers?.SetValueWithoutNotify(settings.DamageNumbers);
            m_VSync?.SetValueWithoutNotify(settings.VSync);

            LoadDisplayChoices(settings);

            if (m_Quality != null)
            {
                var choices = new List<string> { QualityDefaultChoice };
                choices.AddRange(QualitySettings.names);
                m_Quality.choices = choices;
                // Row 0 is the project default, so saved level N shows as row N+1. For example,
                // level 2 becomes row 3. A negative level, or an empty names list, picks row 0. A
                // saved level past the end clamps to the last row.
                var index = settings.QualityLevel < 0 || choices.Count == 1
                            ? 0
                            : Mathf.Clamp(settings.QualityLevel + 1, 1, choices.Count - 1);
                m_Quality.SetValueWithoutNotify(choices[index]);
            }

            if (m_MaxFps != null)
            {
                m_MaxFpsChoices = BuildMaxFpsChoices(settings.MaxFps);
                var labels = new List<string>(m_MaxFpsChoices.Count);
                foreach (var fps in m_MaxFpsChoices)
                    labels.Add(ClientSettings.MaxFpsLabel(fps));
                m_MaxFps.choices = labels;
                // The saved cap is always in the list built above. Math.Max only keeps a -1 from
                // IndexOf from indexing out of range.
                m_MaxFps.SetValueWithoutNotify(labels[Math.Max(0, m_MaxFpsChoices.IndexOf(settings.MaxFps))]);
            }
        }

        // Fills the display dropdowns from the live screen; a launch display override or a
        // stored "keep" size makes the resolution dropdown show the live size.
        void LoadDisplayChoices(ClientSettings settings)
        {
            LoadDisplayChoices(settings, CurrentScreenSize(), Screen.fullScreenMode);
        }

        void LoadDisplayChoices(ClientSettings settings, ScreenSize screenSize, FullScreenMode screenMode)
        {
            var launchManaged = ClientSettings.HasDisplayLaunchOverride(LaunchArguments.Current);
            // Under a launch display override, or with a stored "keep" size, the dropdown shows
            // what is on screen rather than a stored value.
            m_ResolutionShowsCurrent = settings.Resolution.IsKeep || launchManaged;
            m_ResolutionPicked = false;

            if (m_Resolution != null)
            {
                m_ResolutionChoices = ScreenSize.BuildChoices(ClientSettings.AvailableScreenSizes());

                // The dropdown is built from the live size when showing current, otherwise from
                // the stored one.
                var current = m_ResolutionShowsCurrent ? screenSize : settings.Resolution;
                var selected = ScreenSize.FindClosest(m_ResolutionChoices, current);
                // A "keep" size is never inserted as a row. With no close match the dropdown is
                // left showing an empty value.
                if (selected < 0 && !current.IsKeep)
                {
                    // A size the monitor does not list leads the list rather than leaving the
                    // dropdown without a selection.
                    m_ResolutionChoices.Insert(0, current);
                    selected = 0;
                }

                var labels = new List<string>(m_ResolutionChoices.Count);
                foreach (var option in m_ResolutionChoices)
                    labels.Add(option.Label);

                m_Resolution.choices = labels;
                m_Resolution.SetValueWithoutNotify(selected >= 0 ? labels[selected] : string.Empty);
            }

            if (m_WindowMode != null)
            {
                var labels = new List<string>(ClientSettings.WindowModes.Length);
                var selected = 0;
                var current = launchManaged ? screenMode : settings.FullScreenMode;

                // A maximized window is shown as the windowed row.
                if (current == FullScreenMode.MaximizedWindow)
                    current = FullScreenMode.Windowed;

                for (var i = 0; i < ClientSettings.WindowModes.Length; i++)
                {
                    labels.Add(ClientSettings.WindowModeLabel(ClientSettings.WindowModes[i]));
                    if (ClientSettings.WindowModes[i] == current)
                        selected = i;
                }

                m_WindowMode.choices = labels;
                m_WindowMode.SetValueWithoutNotify(labels[selected]);
            }
        }

        // The window's size only means something in windowed mode: a fullscreen player's
        // Screen.width is the monitor mode already on offer as its own row.
        static ScreenSize CurrentWindowSize()
        {
            // Any non-windowed mode, or a zero size reported by the player, gives Keep, meaning
            // there is no window size to restore.
            if (Screen.fullScreenMode != FullScreenMode.Windowed || Screen.width <= 0 || Screen.height <= 0)
                return ScreenSize.Keep;

            return new ScreenSize(Screen.width, Screen.height, 0, 0);
        }

        // The refresh rate belongs to the monitor, while the width and height are the ones
        // the game renders at.
        static ScreenSize CurrentRenderSize()
        {
            // Screen.width and height alone would miss the refresh rate, so it is taken from the
            // monitor's current mode.
            var rate = Screen.currentResolution.refreshRateRatio;
            return new ScreenSize(Screen.width, Screen.height, rate.numerator, rate.denominator);
        }

        // Windowed, the size is the window's own; otherwise it is the monitor's current mode.
        static ScreenSize CurrentScreenSize()
        {
            var current = Screen.currentResolution;
            var rate = current.refreshRateRatio;
            var windowed = Screen.fullScreenMode == FullScreenMode.Windowed;
            // In fullscreen modes, the monitor mode is used so the value matches a row the
            // dropdown lists.
            var width = windowed ? Screen.width : current.width;
            var height = windowed ? Screen.height : current.height;

            return new ScreenSize(width, height, rate.numerator, rate.denominator);
        }

        void OnSensitivity(ChangeEvent<float> evt)
        {
            ClientSettings.Current.MouseSensitivity = evt.newValue;
            m_Dirty = true;
        }

        // The change is live for the player this session; writing it is left to the page-close
        // save, so this handler never touches the disk.
        void OnInvertY(ChangeEvent<bool> evt)
        {
            ClientSettings.Current.InvertY = evt.newValue;
            m_Dirty = true;
        }

        // The five sliders publish through one method, which reads every slider present in the
        // layout back into the settings and applies the audio at once.
        void OnAudio(ChangeEvent<int> evt)
        {
            var settings = ClientSettings.Current;

            if (m_Master != null) settings.MasterVolume = FromPercent(m_Master.value);
            if (m_Sfx != null) settings.SfxVolume = FromPercent(m_Sfx.value);
            if (m_Ui != null) settings.UiVolume = FromPercent(m_Ui.value);
            if (m_Music != null) settings.MusicVolume = FromPercent(m_Music.value);
            if (m_Ambience != null) settings.AmbienceVolume = FromPercent(m_Ambience.value);

            // Audio applies on every tick of any slider. The disk write waits for Close.
            settings.ApplyAudio();
            m_Dirty = true;
        }

        void OnGraphics(ChangeEvent<string> evt)
        {
            var settings = ClientSettings.Current;

            // Index 0 is the Project default row; each level after it is the asset's own index +1.
            if (m_Quality != null)
                settings.QualityLevel = Math.Max(-1, m_Quality.index - 1);

            if (m_MaxFps != null && m_MaxFps.index >= 0 && m_MaxFps.index < m_MaxFpsChoices.Count)
                settings.MaxFps = m_MaxFpsChoices[m_MaxFps.index];

            settings.ApplyGraphics();
            m_Dirty = true;
        }

        void OnVSync(ChangeEvent<bool> evt)
        {
            var settings = ClientSettings.Current;
            settings.VSync = evt.newValue;
            settings.ApplyGraphics();
            m_Dirty = true;
        }

        // The feel preferences publish as one group: every control present in the layout is
        // read back, and a missing one is skipped.
        void OnFeelScale(ChangeEvent<int> evt)
        {
            // Feel scales are only stored here. Nothing applies them, and whatever reads the
            // settings picks them up.
            var settings = ClientSettings.Current;
            if (m_HitStop != null) settings.HitStopScale = FromPercent(m_HitStop.value);
            if (m_CameraKick != null) settings.CameraKickScale = FromPercent(m_CameraKick.value);
            if (m_Shake != null) settings.ScreenShakeScale = FromPercent(m_Shake.value);
            m_Dirty = true;
        }

        void OnFeelSwitch(ChangeEvent<bool> evt)
        {
            var settings = ClientSettings.Current;
            if (m_HitFlash != null) settings.HitFlash = m_HitFlash.value;
            if (m_Particles != null) settings.ImpactParticles = m_Particles.value;
            if (m_DamageNumbers != null) settings.DamageNumbers = m_DamageNumbers.value;
            m_Dirty = true;
        }

        void OnResolution(ChangeEvent<string> evt)
        {
            // The flag is set before OnDisplay runs, so ChosenResolution takes the picked row
            // instead of Keep.
            m_ResolutionPicked = true;
            OnDisplay(evt);
        }

        // The two dropdowns publish as one group: either one applies the chosen size together
        // with the chosen mode.
        void OnDisplay(ChangeEvent<string> evt)
        {
            var settings = ClientSettings.Current;

            var size = ChosenResolution(
                m_ResolutionShowsCurrent,
                m_ResolutionPicked,
                m_ResolutionChoices,
                m_Resolution != null ? m_Resolution.index : -1,
                settings.Resolution);

            var mode = settings.FullScreenMode;
            // An out-of-range mode index leaves the stored mode in place.
            if (m_WindowMode != null && m_WindowMode.index >= 0 && m_WindowMode.index < ClientSettings.WindowModes.Length)
                mode = ClientSettings.WindowModes[m_WindowMode.index];

            ChangeDisplay(size, mode);
        }

        void ChangeDisplay(ScreenSize size, FullScreenMode mode)
        {
            var settings = ClientSettings.Current;

            // The first pending change keeps its earliest undo point; taking another resets the
            // countdown but never forgets how to get back to where the player started.
            if (!m_Countdown.IsPending)
            {
                m_PreviousResolution = settings.Resolution;
                m_PreviousMode = settings.FullScreenMode;
                m_PreviousWindowSize = CurrentWindowSize();
                // Under a launch override the stored settings do not describe the live screen. The
                // revert then restores the recorded render size and mode directly.
                m_RevertToScreen = ClientSettings.HasDisplayLaunchOverride(LaunchArguments.Current);
                m_PreviousScreen = CurrentRenderSize();
                // A maximized window is recorded as windowed, which matches how the mode dropdown
                // shows it.
                m_PreviousScreenMode = Screen.fullScreenMode == FullScreenMode.MaximizedWindow
                                       ? FullScreenMode.Windowed
                                       : Screen.fullScreenMode;
            }

            settings.Resolution = size;
            settings.FullScreenMode = mode;
            GqLog.Info(LogCategory, "Display changed to " + settings.Resolution + " " +
                                    settings.FullScreenMode + " (keep or revert).");

            settings.ApplyDisplay();
            m_Dirty = true;
            // The countdown uses unscaled time, so it still runs while game time is paused or
            // scaled.
            BeginConfirm(Time.unscaledTime);
        }

        void BeginConfirm(float now)
        {
            m_Countdown.Begin(now);
            // The label is written here and the shown second is remembered, so Tick does not
            // rewrite the same text on its first frame.
            m_LastCountdown = m_Countdown.SecondsLeft(now);
            UiElements.SetText(m_ConfirmLabel, ConfirmText(m_LastCountdown));
            UiElements.SetVisible(m_Confirm, true);
        }

        void KeepDisplay()
        {
            // Keep and Revert are no-ops without a pending change, so a late button click or timer
            // does nothing.
            if (!m_Countdown.IsPending)
                return;

            m_Countdown.Clear();
            UiElements.SetVisible(m_Confirm, false);
            // Keeping saves at once and clears dirty. The confirmed display is on disk even if the
            // page is never left normally.
            ClientSettings.Current.Save();
            m_Dirty = false;
            UiElements.SetText(m_Status, "Display settings kept.");
        }

        void RevertDisplay()
        {
            if (!m_Countdown.IsPending)
                return;

            m_Countdown.Clear();
            UiElements.SetVisible(m_Confirm, false);

            var settings = ClientSettings.Current;

            if (m_RevertToScreen)
            {
                // The flag is cleared before restoring, so a second revert cannot replay the
                // launch screen.
                m_RevertToScreen = false;
                settings.Resolution = m_PreviousResolution;
                settings.FullScreenMode = m_PreviousMode;

                GqLog.Info(LogCategory,
                           "Display reverted to the launch window " + m_PreviousScreen + " " +
                           m_PreviousScreenMode + ".");
                settings.RestoreScreen(m_PreviousScreen, m_PreviousScreenMode);
                // The dropdowns reload from the restored values, not the live Screen, in case the
                // window has not yet reported its new size.
                LoadDisplayChoices(settings, m_PreviousScreen, m_PreviousScreenMode);
            }
            else
            {
                // Nothing is re-applied when the stored display already matches the undo point.
                // This avoids resizing the window for no change.
                if (settings.Resolution != m_PreviousResolution || settings.FullScreenMode != m_PreviousMode)
                {
                    settings.Resolution = m_PreviousResolution;
                    settings.FullScreenMode = m_PreviousMode;

                    GqLog.Info(LogCategory,
                               "Display reverted to " + settings.Resolution + " " + settings.FullScreenMode + ".");
                    // The remembered window size lets a windowed player go back to its exact
                    // previous size, not just a listed mode.
                    settings.ApplyDisplay(m_PreviousWindowSize);
                }

                // The dropdowns are reloaded in both cases, since they still show the rejected
                // choice.
                LoadDisplayChoices(settings);
            }

            UiElements.SetText(m_Status, "Display settings reverted.");
        }

        // Audio and graphics defaults apply at once. A default display that differs from the
        // current one goes through the same confirm-or-revert countdown as a dropdown change,
        // so reverting lands on the pre-reset display.
        void ResetToDefaults()
        {
            var settings = ClientSettings.Current;
            // The display fields are put back right after the reset, so that ChangeDisplay below
            // takes the pre-reset size and mode as its undo point. Without this, reverting would
            // land on the defaults.
            var resolution = settings.Resolution;
            var mode = settings.FullScreenMode;

            settings.ResetToDefaults();
            var defaultSize = settings.Resolution;
            var defaultMode = settings.FullScreenMode;
            settings.Resolution = resolution;
            settings.FullScreenMode = mode;

            settings.ApplyAudio();
            settings.ApplyGraphics();
            m_Dirty = true;

            // The countdown starts only when the default display really differs. Otherwise a reset
            // would open a keep-or-revert prompt for a change nobody can see.
            if (defaultSize != resolution || defaultMode != mode)
                ChangeDisplay(defaultSize, defaultMode);

            // LoadValues runs after ChangeDisplay so the dropdowns show the defaults. It also
            // clears m_ResolutionPicked for the next change.
            LoadValues();
            UiElements.SetText(m_Status, "Defaults restored.");
        }

        void OnCloseClicked()
        {
            CloseRequested?.Invoke();
        }

        // The dropdown's popup is added to the panel's visual tree, so it is found there by
        // its class name.
        static bool IsDropdownPopupOpen(VisualElement anyInPanel)
        {
            // A null element, or one not yet attached to a panel, counts as no popup open.
            var panelRoot = anyInPanel?.panel?.visualTree;
            return panelRoot != null &&
                   panelRoot.Q(className: GenericDropdownMenu.ussClassName) != null;
        }
    }
}
