using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Client.Audio;
using QuasaVik.Networking;
using UnityEngine;

namespace QuasaVik.Client.Settings
{
    /// <summary>
    /// Client-local display/input preferences: a process singleton backed by PlayerPrefs.
    /// This is deliberately not networked gameplay, `PlayerController`, `StateOwnership`,
    /// or `PlayerAvatar` state. It only decides how each client presents and meters its
    /// own simulation results on its own display. Multiplayer fairness is untouched, and
    /// less feedback never changes a hit, kill, score, inventory, save, or authority.
    /// </summary>
    public sealed class ClientSettings
    {
        /// <summary>Client settings are local-only; never add this prefix to network code.</summary>
        public const string KeyPrefix = "gq.settings.";
        /// <summary>Settings schema. 1 stored a resolution index; 2 stores width, height
        /// and refresh.</summary>
        public const int SchemaVersion = 2;
        /// <summary>
        /// Absent on disk means schema 1, because Load reads this key with a fallback of 1 before
        /// any other key.
        /// </summary>
        public const string VersionKey = KeyPrefix + "version";

        /// <summary>
        /// Stored values pass through the property setters on load, so anything outside the Min/Max
        /// range below is clamped back into it, and NaN becomes the default.
        /// </summary>
        public const string MouseSensitivityKey = KeyPrefix + "mouseSensitivity";
        public const float MinSensitivity = 0.05f;
        public const float MaxSensitivity = 5f;
        public const float DefaultSensitivity = 1f;
        public const string InvertYKey = KeyPrefix + "invertY";
        public const string MasterVolumeKey = KeyPrefix + "masterVolume";

        /// <summary>Schema 1 persisted an index into the platform list. Deleted on
        /// migration; never read again once a Width/Height pair exists.</summary>
        public const string LegacyResolutionIndexKey = KeyPrefix + "resolution";
        public const string ResolutionWidthKey = KeyPrefix + "resolutionWidth";
        public const string ResolutionHeightKey = KeyPrefix + "resolutionHeight";
        public const string RefreshNumeratorKey = KeyPrefix + "refreshNumerator";
        public const string RefreshDenominatorKey = KeyPrefix + "refreshDenominator";
        public const string FullScreenModeKey = KeyPrefix + "fullscreenMode";
        public const string QualityKey = KeyPrefix + "quality";
        public const string VSyncKey = KeyPrefix + "vsync";
        public const string MaxFpsKey = KeyPrefix + "maxFps";

        public const string HitStopScaleKey = KeyPrefix + "hitStopScale";
        public const string CameraKickScaleKey = KeyPrefix + "cameraKickScale";
        public const string ScreenShakeScaleKey = KeyPrefix + "screenShakeScale";
        public const string HitFlashKey = KeyPrefix + "hitFlash";
        public const string ImpactParticlesKey = KeyPrefix + "impactParticles";
        public const string DamageNumbersKey = KeyPrefix + "damageNumbers";

        public const string SfxVolumeKey = KeyPrefix + "sfxVolume";
        public const string UiVolumeKey = KeyPrefix + "uiVolume";
        public const string MusicVolumeKey = KeyPrefix + "musicVolume";
        public const string AmbienceVolumeKey = KeyPrefix + "ambienceVolume";

        /// <summary>Launch-argument names for one-run overrides; they never write PlayerPrefs.</summary>
        public const string ArgHitStop = "fxHitStop";
        public const string ArgCameraKick = "fxCameraKick";
        public const string ArgShake = "fxShake";
        public const string ArgHitFlash = "fxHitFlash";
        public const string ArgParticles = "fxParticles";
        public const string ArgDamageNumbers = "fxDamageNumbers";
        public const string ArgSfxVolume = "sfxVolume";

        /// <summary>Unity's own display command-line parameters. When either is present,
        /// boot leaves the window to them instead of applying the stored choice.</summary>
        public const string ArgScreenFullscreen = "screen-fullscreen";
        public const string ArgWindowMode = "window-mode";

        /// <summary>Borderless, Fullscreen, Windowed — the order shown in the options.</summary>
        public static readonly FullScreenMode[] WindowModes =
        {
            FullScreenMode.FullScreenWindow, FullScreenMode.ExclusiveFullScreen, FullScreenMode.Windowed,
        };

        /// <summary>Zero removes the cap. The rest are the common display rates.</summary>
        public static readonly int[] MaxFpsChoices =
        {
            0, 30, 60, 75, 90, 120, 144, 165, 200, 240, 300, 360,
        };

        /// <summary>Follow the quality level that was running when this process booted.</summary>
        public const int KeepQuality = -1;

        /// <summary>
        /// A nonzero cap below 30 is raised to 30 and one above 1000 is lowered to 1000; zero and
        /// negatives both mean uncapped.
        /// </summary>
        public const int MinMaxFps = 30;
        public const int MaxMaxFps = 1000;

        /// <summary>
        /// Created lazily by Current and cleared by ResetStatics, so each run loads its own prefs
        /// and launch arguments.
        /// </summary>
        static ClientSettings s_Current;
        /// <summary>
        /// -1 means not captured yet; the first ApplyQuality or boot records the running level
        /// here, and later calls leave it unchanged.
        /// </summary>
        static int s_StartupQuality = -1;

        float m_MouseSensitivity = DefaultSensitivity;
        bool m_InvertY;
        float m_MasterVolume = 1f;
        float m_SfxVolume = 1f;
        float m_UiVolume = 1f;
        float m_MusicVolume = 1f;
        float m_AmbienceVolume = 1f;

        /// <summary>
        /// Keep is the all-zero default, so an unset field and an explicit Keep compare equal.
        /// </summary>
        ScreenSize m_Resolution = ScreenSize.Keep;
        /// <summary>Defaults to borderless full screen until a stored choice replaces it.</summary>
        FullScreenMode m_FullScreenMode = FullScreenMode.FullScreenWindow;
        /// <summary>True once fullscreen-mode was ever persisted, so Keep restores what was
        /// saved instead of adopting a display mode nobody chose.</summary>
        bool m_WindowModeStored;
        int m_QualityLevel = KeepQuality;
        bool m_VSync;
        int m_MaxFps;

        float m_HitStopScale = 1f;
        float m_CameraKickScale = 1f;
        float m_ScreenShakeScale = 1f;
        bool m_HitFlash = true;
        bool m_ImpactParticles = true;
        bool m_DamageNumbers = true;

        /// <summary>
        /// Save advances this to SchemaVersion, so a consumer reading it after a save sees the new
        /// schema rather than the one found on disk.
        /// </summary>
        int m_LoadedVersion = SchemaVersion;

        /// <summary>Process-wide settings instance, loaded on first use and applied at boot.</summary>
        public static ClientSettings Current
        {
            get
            {
                // Only the first access loads. A caller that needs fresh values later must call
                // Load itself.
                if (s_Current == null)
                {
                    s_Current = new ClientSettings();
                    s_Current.Load();
                }
                return s_Current;
            }
        }

        /// <summary>Raised after a load or an applied change, so live consumers re-read
        /// without polling every frame.</summary>
        public event Action<ClientSettings> Changed;

        /// <summary>Pointer sensitivity multiplier applied to the look axis.</summary>
        public float MouseSensitivity
        {
            get => m_MouseSensitivity;
            // NaN would slip through Clamp, so it is mapped to the default before the clamp.
            set => m_MouseSensitivity = float.IsNaN(value)
                ? DefaultSensitivity
                : Mathf.Clamp(value, MinSensitivity, MaxSensitivity);
        }

        public bool InvertY
        {
            get => m_InvertY;
            set => m_InvertY = value;
        }

        /// <summary>Master listener gain.</summary>
        public float MasterVolume
        {
            get => m_MasterVolume;
            // NaN resets to full volume, and the rest is held to 0..1.
            set => m_MasterVolume = float.IsNaN(value) ? 1f : Mathf.Clamp01(value);
        }

        /// <summary>Category gains are plain metering layered on top of the master listener.</summary>
        public float SfxVolume
        {
            get => m_SfxVolume;
            set => m_SfxVolume = Unit(value, 1f);
        }

        public float UiVolume
        {
            get => m_UiVolume;
            set => m_UiVolume = Unit(value, 1f);
        }

        public float MusicVolume
        {
            get => m_MusicVolume;
            set => m_MusicVolume = Unit(value, 1f);
        }

        public float AmbienceVolume
        {
            get => m_AmbienceVolume;
            set => m_AmbienceVolume = Unit(value, 1f);
        }

        /// <summary>Windowed/borderless output size; <see cref="ScreenSize.Keep"/> keeps the
        /// running one. A change raises an OS-visible resize, so the options panel shows a
        /// countdown before it commits and reverts on no-confirm.</summary>
        public ScreenSize Resolution
        {
            get => m_Resolution;
            // Any zero or negative dimension is normalised to the single Keep value, so a stray
            // refresh rate on a Keep size is dropped. For example, 0 x 1080 @ 60 becomes Keep.
            set => m_Resolution = value.IsKeep ? ScreenSize.Keep : value;
        }

        public FullScreenMode FullScreenMode
        {
            get => m_FullScreenMode;
            // Undefined enum values, such as a corrupt stored int, fall back to borderless.
            set => m_FullScreenMode = value == FullScreenMode.MaximizedWindow
                ? FullScreenMode.Windowed // Unity keeps MaximizedWindow only for compatibility; it is not selectable
                : Enum.IsDefined(typeof(FullScreenMode), value)
                    ? value : FullScreenMode.FullScreenWindow;
        }

        public int QualityLevel
        {
            get => m_QualityLevel;
            // Keeps no real level, so it must not be able to name one.
            set => m_QualityLevel = value < KeepQuality ? KeepQuality : value;
        }

        public bool VSync
        {
            get => m_VSync;
            set => m_VSync = value;
        }

        /// <summary>0 is uncapped and hands the decision back to VSync (Unity's documented
        /// contract); any other value overrides it.</summary>
        public int MaxFps
        {
            get => m_MaxFps;
            // For example, 10 becomes 30, 5000 becomes 1000, and -3 becomes 0.
            set => m_MaxFps = value <= 0 ? 0 : Mathf.Clamp(value, MinMaxFps, MaxMaxFps);
        }

        /// <summary>Game-local hit-stop multiplier. Consumed where a presenter already runs a
        /// hit-stop window, so 0 is a genuine opt-out rather than a division hazard.</summary>
        public float HitStopScale
        {
            get => m_HitStopScale;
            set => m_HitStopScale = Unit(value, 1f);
        }

        public float CameraKickScale
        {
            get => m_CameraKickScale;
            set => m_CameraKickScale = Unit(value, 1f);
        }

        public float ScreenShakeScale
        {
            get => m_ScreenShakeScale;
            set => m_ScreenShakeScale = Unit(value, 1f);
        }

        public bool HitFlash
        {
            get => m_HitFlash;
            set => m_HitFlash = value;
        }

        public bool ImpactParticles
        {
            get => m_ImpactParticles;
            set => m_ImpactParticles = value;
        }

        public bool DamageNumbers
        {
            get => m_DamageNumbers;
            set => m_DamageNumbers = value;
        }

        /// <summary>Schema version found on disk before migration (1 when no version is
        /// recorded).</summary>
        public int LoadedVersion => m_LoadedVersion;

        /// <summary>Gain for one shared-presenter category; anything else uses
        /// <see cref="AudioCategory.Sfx"/>.</summary>
        public float Volume(AudioCategory category)
        {
            switch (category)
            {
                case AudioCategory.Ui: return m_UiVolume;
                case AudioCategory.Music: return m_MusicVolume;
                case AudioCategory.Ambience: return m_AmbienceVolume;
                // Sfx and any category not listed here share the Sfx gain.
                default: return m_SfxVolume;
            }
        }

        /// <summary>Restores defaults, then loads from PlayerPrefs and the current launch
        /// arguments.</summary>
        public void Load()
        {
            Load(PlayerPrefsSettingsStore.Instance, LaunchArguments.Current,
                 AvailableScreenSizes);
        }

        /// <summary>Testable load. <paramref name="availableResolutions"/> is consulted only
        /// by the one-time schema-1 migration; a schema-2 file never touches the platform
        /// list, so a removed or re-enumerated monitor cannot rewrite stored intent.</summary>
        public void Load(ISettingsStore store, LaunchArguments args,
                         Func<IReadOnlyList<ScreenSize>> availableResolutions)
        {
            // Reset comes first, so a key missing from the store yields the default and never a
            // value left over from an earlier load.
            ResetToDefaults();
            m_LoadedVersion = store.GetInt(VersionKey, 1);

            MouseSensitivity = store.GetFloat(MouseSensitivityKey, DefaultSensitivity);
            InvertY = store.GetInt(InvertYKey, 0) != 0;
            MasterVolume = store.GetFloat(MasterVolumeKey, 1f);
            SfxVolume = store.GetFloat(SfxVolumeKey, 1f);
            UiVolume = store.GetFloat(UiVolumeKey, 1f);
            MusicVolume = store.GetFloat(MusicVolumeKey, 1f);
            AmbienceVolume = store.GetFloat(AmbienceVolumeKey, 1f);

            // A stored width alone marks schema 2. The legacy index is ignored whenever a width
            // exists, whatever the version says.
            if (store.HasKey(ResolutionWidthKey))
            {
                Resolution = new ScreenSize(
                    store.GetInt(ResolutionWidthKey, 0),
                    store.GetInt(ResolutionHeightKey, 0),
                    (uint)Math.Max(0, store.GetInt(RefreshNumeratorKey, 0)),
                    (uint)Math.Max(0, store.GetInt(RefreshDenominatorKey, 0)));
            }
            else if (m_LoadedVersion < SchemaVersion && store.HasKey(LegacyResolutionIndexKey))
            {
                // One-time only. A stale or negative index becomes Keep instead of being
                // interpreted again or retried every launch. When nothing is enumerable the
                // old key is kept for a later launch.
                int legacy = store.GetInt(LegacyResolutionIndexKey, -1);
                // The platform list is enumerated only for a usable index, because enumeration is
                // skipped when the index is negative.
                var migrationList = legacy >= 0 ? availableResolutions?.Invoke() : null;
                Resolution = legacy < 0
                    ? ScreenSize.Keep
                    : MigrateResolutionIndex(legacy, migrationList);
                // When the list is empty or null, nothing is written and the legacy key survives,
                // so a later launch can retry once modes are enumerable.
                if (legacy < 0 || (migrationList != null && migrationList.Count > 0))
                {
                    PersistMigratedResolution(store);
                }
            }

            // This is read before the mode is assigned, so a missing key is told apart from a
            // stored borderless value.
            m_WindowModeStored = store.HasKey(FullScreenModeKey);
            FullScreenMode = (FullScreenMode)store.GetInt(FullScreenModeKey, (int)FullScreenMode.FullScreenWindow);
            QualityLevel = store.GetInt(QualityKey, KeepQuality);
            VSync = store.GetInt(VSyncKey, 0) != 0;
            MaxFps = store.GetInt(MaxFpsKey, 0);

            HitStopScale = store.GetFloat(HitStopScaleKey, 1f);
            CameraKickScale = store.GetFloat(CameraKickScaleKey, 1f);
            ScreenShakeScale = store.GetFloat(ScreenShakeScaleKey, 1f);
            HitFlash = store.GetInt(HitFlashKey, 1) != 0;
            ImpactParticles = store.GetInt(ImpactParticlesKey, 1) != 0;
            DamageNumbers = store.GetInt(DamageNumbersKey, 1) != 0;

            // Overrides run after the stored values and never call Save. They win only for this
            // run.
            ApplyLaunchOverrides(args);
            // This runs last, so listeners see the fully merged values once.
            RaiseChanged();
        }

        void PersistMigratedResolution(ISettingsStore store)
        {
            // Runs once per schema-1 install. Width/Height now owns mode identity, so the
            // index must not survive beside it or shadow a later value.
            store.SetInt(VersionKey, SchemaVersion);
            // The index is deleted before the new pair is written, so it cannot shadow the
            // migrated size on the next load.
            store.DeleteKey(LegacyResolutionIndexKey);
            WriteResolution(store);
            store.Save();
        }

        void WriteResolution(ISettingsStore store)
        {
            store.SetInt(ResolutionWidthKey, m_Resolution.Width);
            store.SetInt(ResolutionHeightKey, m_Resolution.Height);
            // The refresh values are unsigned, so they are capped at int.MaxValue before the cast
            // to keep a large value from wrapping negative.
            store.SetInt(RefreshNumeratorKey, (int)Math.Min(m_Resolution.RefreshNumerator, int.MaxValue));
            store.SetInt(RefreshDenominatorKey, (int)Math.Min(m_Resolution.RefreshDenominator, int.MaxValue));
        }

        /// <summary>Pure schema-1 migration, separated so it is testable without the platform
        /// list. Anything unusable becomes Keep.</summary>
        public static ScreenSize MigrateResolutionIndex(int index, IReadOnlyList<ScreenSize> available)
        {
            // For example, index 3 against a two-mode list gives Keep and not an exception.
            if (available == null || index < 0 || index >= available.Count)
            {
                return ScreenSize.Keep;
            }
            return available[index];
        }

        /// <summary>Applies one-run launch-argument overrides. These feed presentation-only
        /// consumers; they never reorder combat, movement, or damage. An absent or unreadable
        /// argument leaves the persisted local choice untouched.</summary>
        public int ApplyLaunchOverrides(LaunchArguments args)
        {
            if (args == null)
            {
                return 0;
            }
            int applied = 0;
            // Each override replaces only its own field. The return value counts the arguments
            // that were present and readable.
            if (TryUnit(args, ArgHitStop, out float hitStop)) { HitStopScale = hitStop; applied++; }
            if (TryUnit(args, ArgCameraKick, out float kick)) { CameraKickScale = kick; applied++; }
            if (TryUnit(args, ArgShake, out float shake)) { ScreenShakeScale = shake; applied++; }
            if (TryUnit(args, ArgSfxVolume, out float sfx)) { SfxVolume = sfx; applied++; }
            if (TryFlag(args, ArgHitFlash, out bool flash)) { HitFlash = flash; applied++; }
            if (TryFlag(args, ArgParticles, out bool particles)) { ImpactParticles = particles; applied++; }
            if (TryFlag(args, ArgDamageNumbers, out bool damage)) { DamageNumbers = damage; applied++; }
            return applied;
        }

        /// <summary>True when a display launch argument is already winning this process, so
        /// boot neither forces a different mode nor persists over the explicit intent.</summary>
        public static bool HasDisplayLaunchOverride(LaunchArguments args)
        {
            // Either Unity display flag counts, whatever its value.
            return args != null && (args.HasKey(ArgScreenFullscreen) || args.HasKey(ArgWindowMode));
        }

        /// <summary>Writes the full current value to the preference store. Display
        /// commitment is owned by the options panel's explicit countdown, not here.</summary>
        public void Save()
        {
            Save(PlayerPrefsSettingsStore.Instance);
        }

        public void Save(ISettingsStore store)
        {
            store.SetInt(VersionKey, SchemaVersion);
            store.SetFloat(MouseSensitivityKey, m_MouseSensitivity);
            store.SetInt(InvertYKey, m_InvertY ? 1 : 0);
            store.SetFloat(MasterVolumeKey, m_MasterVolume);
            store.SetFloat(SfxVolumeKey, m_SfxVolume);
            store.SetFloat(UiVolumeKey, m_UiVolume);
            store.SetFloat(MusicVolumeKey, m_MusicVolume);
            store.SetFloat(AmbienceVolumeKey, m_AmbienceVolume);
            // The legacy index is dropped on every save, so a schema-1 key cannot outlive a
            // schema-2 write.
            store.DeleteKey(LegacyResolutionIndexKey);
            WriteResolution(store);
            store.SetInt(FullScreenModeKey, (int)m_FullScreenMode);
            store.SetInt(QualityKey, m_QualityLevel);
            store.SetInt(VSyncKey, m_VSync ? 1 : 0);
            store.SetInt(MaxFpsKey, m_MaxFps);
            store.SetFloat(HitStopScaleKey, m_HitStopScale);
            store.SetFloat(CameraKickScaleKey, m_CameraKickScale);
            store.SetFloat(ScreenShakeScaleKey, m_ScreenShakeScale);
            store.SetInt(HitFlashKey, m_HitFlash ? 1 : 0);
            store.SetInt(ImpactParticlesKey, m_ImpactParticles ? 1 : 0);
            store.SetInt(DamageNumbersKey, m_DamageNumbers ? 1 : 0);
            store.Save();
            // From here on, Keep at a later boot restores the saved mode rather than forcing
            // borderless.
            m_WindowModeStored = true;
            m_LoadedVersion = SchemaVersion; // in-process consumers read the new contract
        }

        /// <summary>Restores every default. Call <see cref="Save()"/> (or Apply) after.</summary>
        public void ResetToDefaults()
        {
            m_MouseSensitivity = DefaultSensitivity;
            m_InvertY = false;
            m_MasterVolume = 1f;
            m_SfxVolume = 1f;
            m_UiVolume = 1f;
            m_MusicVolume = 1f;
            m_AmbienceVolume = 1f;
            m_Resolution = ScreenSize.Keep;
            // m_WindowModeStored is deliberately left alone here, because it records what is on
            // disk, not in memory.
            m_FullScreenMode = FullScreenMode.FullScreenWindow;
            m_QualityLevel = KeepQuality;
            m_VSync = false;
            m_MaxFps = 0;
            m_HitStopScale = 1f;
            m_CameraKickScale = 1f;
            m_ScreenShakeScale = 1f;
            m_HitFlash = true;
            m_ImpactParticles = true;
            m_DamageNumbers = true;
        }

        static float Unit(float value, float fallback)
        {
            return float.IsNaN(value) ? fallback : Mathf.Clamp01(value);
        }

        /// <summary>A present and readable value is clamped to 0..1; anything else is ignored.</summary>
        static bool TryUnit(LaunchArguments args, string key, out float value)
        {
            value = 0f;
            // A key that is present but unparsable returns false, leaving the stored value in
            // place.
            if (!args.HasKey(key) || !args.TryGetFloat(key, out float parsed))
            {
                return false;
            }
            value = Mathf.Clamp01(parsed);
            return true;
        }

        /// <summary>Boolean spelling is read from the raw text: numbers above zero and
        /// "TRUE" read on, zero and "FALSE" read off.</summary>
        static bool TryFlag(LaunchArguments args, string key, out bool value)
        {
            value = false;
            if (!args.HasKey(key) || !args.TryGetString(key, out string raw))
            {
                return false;
            }
            // Numeric spellings decode first; anything else falls through to the bool parser.
            if (float.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands,
                               CultureInfo.InvariantCulture, out float parsed))
            {
                // Strings such as "NaN" or "Infinity" parse as floats, and they are rejected
                // rather than read as on or off.
                if (float.IsNaN(parsed) || float.IsInfinity(parsed))
                {
                    return false;
                }
                // For example, "0.5" and "2" read on, while "0" and "-1" read off.
                value = parsed > 0f;
                return true;
            }
            return args.TryGetBool(key, out value);
        }

        /// <summary>Pushes audio, quality, frame pacing and the startup display choice to the
        /// running process.</summary>
        public void Apply()
        {
            AudioListener.volume = m_MasterVolume;
            // Batch mode skips graphics and display but still sets the audio volume and raises
            // Changed.
            if (!Application.isBatchMode)
            {
                ApplyQuality();
                ApplyFramePacing();
                // Only this boot path passes startup: true, which lets a display launch argument
                // take priority.
                ApplyResolution(startup: true);
            }
            RaiseChanged();
        }

        /// <summary>The audio consumer only, for hosts that apply graphics elsewhere.</summary>
        public void ApplyAudio()
        {
            AudioListener.volume = m_MasterVolume;
            RaiseChanged();
        }

        /// <summary>Graphics consumer for callers that manage display separately.</summary>
        public void ApplyGraphics()
        {
            if (!Application.isBatchMode)
            {
                ApplyQuality();
                ApplyFramePacing();
            }
            RaiseChanged();
        }

        /// <summary>Committed display consumer: the only path that may raise a resolution or
        /// change the window. Keep never enumerates; it uses the actual output surface.</summary>
        public void ApplyDisplay()
        {
            ApplyDisplay(ScreenSize.Keep);
        }

        /// <summary>Committed display consumer preferring the restored window's exact size.
        /// Used while a revert is pending: Windowed+Keep with no persisted size would otherwise
        /// land on the current output surface.</summary>
        public void ApplyDisplay(ScreenSize windowSize)
        {
            if (!Application.isBatchMode)
            {
                ApplyResolution(startup: false, windowSize);
            }
            RaiseChanged();
        }

        /// <summary>Unconditional restore for an unconfirmed countdown: the OS may still have
        /// the failed candidate mounted, and "current mode" is not proof that the displayed
        /// mode is the restored one.</summary>
        public void RestoreScreen(ScreenSize size, FullScreenMode mode)
        {
            if (!Application.isBatchMode && !size.IsKeep)
            {
                // A zero numerator or denominator would be an invalid rate, so that overload is
                // given no refresh rate.
                if (size.RefreshDenominator == 0 || size.RefreshNumerator == 0)
                {
                    Screen.SetResolution(size.Width, size.Height, mode);
                }
                else
                {
                    Screen.SetResolution(size.Width, size.Height, mode, size.ToRefreshRate());
                }
            }
            RaiseChanged();
        }

        /// <summary>Pure policy for an exact <see cref="ScreenSize.Keep"/> commit. Windowed
        /// prefers the given window size, then the current screen; other modes prefer the
        /// native output surface.</summary>
        public static Vector2Int KeepSize(FullScreenMode mode, ScreenSize windowSize,
            int screenWidth, int screenHeight, int systemWidth, int systemHeight)
        {
            if (mode == FullScreenMode.Windowed)
            {
                if (!windowSize.IsKeep)
                {
                    return new Vector2Int(windowSize.Width, windowSize.Height);
                }
                return new Vector2Int(screenWidth, screenHeight);
            }
            // When the display reports no native size, the current screen size is used.
            if (systemWidth <= 0 || systemHeight <= 0)
            {
                return new Vector2Int(screenWidth, screenHeight);
            }
            return new Vector2Int(systemWidth, systemHeight);
        }

        public static Resolution[] AvailableResolutions()
        {
            if (Application.isBatchMode)
            {
                return Array.Empty<Resolution>();
            }
            return Screen.resolutions;
        }

        /// <summary>Platform modes in the order Screen.resolutions reports them; empty in
        /// batch mode.</summary>
        public static IReadOnlyList<ScreenSize> AvailableScreenSizes()
        {
            Resolution[] resolutions = AvailableResolutions();
            var sizes = new ScreenSize[resolutions.Length];
            for (int i = 0; i < resolutions.Length; i++)
            {
                sizes[i] = ScreenSize.From(resolutions[i]);
            }
            return sizes;
        }

        /// <summary>Label for the mode hint under the control.</summary>
        public static string WindowModeLabel(FullScreenMode mode)
        {
            switch (mode)
            {
                case FullScreenMode.ExclusiveFullScreen:
                    return "Full screen (exclusive)";
                case FullScreenMode.MaximizedWindow:
                case FullScreenMode.Windowed:
                    return "Windowed";
                default:
                    return "Borderless full screen";
            }
        }

        public static string MaxFpsLabel(int maxFps)
        {
            return maxFps > 0
                ? maxFps.ToString(CultureInfo.InvariantCulture) + " fps" : "Uncapped";
        }

        /// <summary>Pure policy, testable without the quality array. Returns <c>-1</c> when
        /// there are no levels or no level is known, which callers treat as "skip the set".</summary>
        public static int ResolveQualityLevel(int qualityLevel, int startupLevel, int levels)
        {
            // A negative qualityLevel defers to the startup level. For example, with qualityLevel
            // -1, startup 2 and 5 levels the result is 2, and a request for level 9 with 5 levels
            // is clamped to 4.
            int wanted = qualityLevel < 0 ? startupLevel : qualityLevel;
            if (levels <= 0 || wanted < 0)
            {
                return -1;
            }
            return Mathf.Clamp(wanted, 0, levels - 1);
        }

        void ApplyQuality()
        {
            // The running level is captured before the first set, so Keep can later return to the
            // level that was current at boot.
            CaptureStartupQuality();
            int level = ResolveQualityLevel(m_QualityLevel, s_StartupQuality,
                                            QualitySettings.names.Length);
            // The level is set only when it differs, so re-applying does not pay for the expensive
            // rebuild again.
            if (level != -1 && QualitySettings.GetQualityLevel() != level)
            {
                // applyExpensiveChanges = true: the settings menu is not a realtime toggle and
                // may afford the shadow/resolution rebuild the setting actually changes.
                QualitySettings.SetQualityLevel(level, true);
            }
        }

        static void CaptureStartupQuality()
        {
            if (s_StartupQuality < 0)
            {
                s_StartupQuality = QualitySettings.GetQualityLevel();
            }
        }

        void ApplyFramePacing()
        {
            int sync = m_VSync ? 1 : 0;
            // -1 is Unity's value for no explicit frame-rate target.
            int target = m_MaxFps > 0 ? m_MaxFps : -1;
            // Write only on change: re-asserting identical frame-pacing values every call
            // is spurious churn (and per-frame when re-applied live).
            if (QualitySettings.vSyncCount != sync) { QualitySettings.vSyncCount = sync; }
            if (Application.targetFrameRate != target) { Application.targetFrameRate = target; }
        }

        void ApplyResolution(bool startup, ScreenSize windowSize = default)
        {
            if (startup && HasDisplayLaunchOverride(LaunchArguments.Current))
            {
                // Unity's screen-fullscreen / window-mode parameter chose the boot window
                // already. Re-applying the stored mode here would undo that choice.
                return;
            }

            // At runtime a Keep commit re-sizes to the actual surface. At boot, Keep takes the
            // branch below instead.
            if (m_Resolution.IsKeep && !startup)
            {
                // No persisted size: a running mode change built from what the OS is
                // actually showing.
                Vector2Int keep = KeepSize(m_FullScreenMode, windowSize,
                    Screen.width, Screen.height,
                    Display.main != null ? Display.main.systemWidth : 0,
                    Display.main != null ? Display.main.systemHeight : 0);
                // A zero size reported by the platform is skipped rather than passed to
                // SetResolution.
                if (keep.x > 0 && keep.y > 0)
                {
                    Screen.SetResolution(keep.x, keep.y, m_FullScreenMode,
                                         Screen.currentResolution.refreshRateRatio);
                }
                return;
            }

            if (m_Resolution.IsKeep)
            {
                if (m_WindowModeStored)
                {
                    // Boot may already be in the stored mode; only ever change the mode.
                    if (Screen.fullScreenMode != m_FullScreenMode)
                    {
                        Screen.fullScreenMode = m_FullScreenMode;
                    }
                }
                else
                {
                    // Never saved: boot goes borderless at the native size, falling back to
                    // the current resolution when the display reports none.
                    Display display = Display.main;
                    Resolution cur = Screen.currentResolution;
                    int nativeW = display != null && display.systemWidth > 0
                        ? display.systemWidth : cur.width;
                    int nativeH = display != null && display.systemHeight > 0
                        ? display.systemHeight : cur.height;
                    if (nativeW > 0 && nativeH > 0)
                    {
                        Screen.SetResolution(nativeW, nativeH, FullScreenMode.FullScreenWindow,
                                             cur.refreshRateRatio);
                    }
                    else
                    {
                        Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
                    }
                }
                return;
            }

            // The size closest to the stored one is used, so a vanished refresh rate still lands
            // on the same width and height. With no match at all, the stored value is applied as
            // is.
            IReadOnlyList<ScreenSize> available = AvailableScreenSizes();
            int closest = ScreenSize.FindClosest(available, m_Resolution);
            ScreenSize target = closest >= 0 ? available[closest] : m_Resolution;
            if (target.RefreshDenominator == 0 || target.RefreshNumerator == 0)
            {
                Screen.SetResolution(target.Width, target.Height, m_FullScreenMode);
            }
            else
            {
                Screen.SetResolution(target.Width, target.Height,
                                     m_FullScreenMode, target.ToRefreshRate());
            }
        }

        void RaiseChanged()
        {
            var handler = Changed;
            if (handler == null)
            {
                return;
            }
            // A throwing subscriber is logged, so it cannot break Load or Apply for the caller.
            // Any later subscribers in the same delegate are skipped, though.
            try { handler(this); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        /// <summary>Before scene load: a domain-reload-disabled editor and any repeated boot
        /// must read values from this run, never the previous command line.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            s_Current = null;
            s_StartupQuality = -1;
        }

        /// <summary>Dedicated servers have no display, so nothing is applied there.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ApplyOnStartup()
        {
            if (LaunchArguments.Current.IsDedicatedServer)
            {
                return;
            }
            try
            {
                // The quality level is captured before Current loads and applies anything, so the
                // startup level is the one the player launched with.
                CaptureStartupQuality();
                Current.Apply();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
    }
}
