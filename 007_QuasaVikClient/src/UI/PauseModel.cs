/*
 * Byte-backed enums for pause escape effects, pause pages and settings tabs.
 */
namespace QuasaVik.Client.UI;

public enum PauseEscapeEffect : byte {
    None,
    SettingsEscape,
    BackToMenu,
    CloseInventory,
    ClosePause,
    OpenPause
}

/// <summary>
/// The default value is Closed.
/// </summary>
public enum PausePage : byte { Closed, Menu, Settings, ConfirmLeave, ConfirmQuit }

/// <summary>Tabs inside the pause Settings page.</summary>
public enum SettingsTab : byte { Controls, Audio, Video, Feel }
