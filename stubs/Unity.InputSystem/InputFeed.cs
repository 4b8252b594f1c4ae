// Not a Unity API: the Input System stand-in's input feed for the engine's player (stubs/UnityPlayer) - what the
// keyboard and mouse would send. Each change takes effect in the next InputSystem.Update. Paths are control paths
// ("<Keyboard>/w", "<Keyboard>/escape", "<Mouse>/leftButton") or bare key names ("w", "enter", "space", "1", "f3").
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputFeed
    {
        // Holds a key or button down from the next update on; false when the path names no keyboard or mouse button.
        public static bool Press(string path) => Set(path, true, 0);

        public static bool Release(string path) => Set(path, false, 0);

        // Down for one update (wasPressedThisFrame in the next frame), up again in the update after.
        public static bool Tap(string path) => Set(path, true, 0) && Set(path, false, 1);

        // Mouse motion (pixels) delivered as the mouse delta of the next update.
        public static void MoveMouse(Vector2 delta) => InputSystem.Queue(0, () => Mouse.current.delta.Add(delta));

        static bool Set(string path, bool down, int updatesLater)
        {
            if (!(ControlPaths.Resolve(path) is ButtonControl button)) return false;
            InputSystem.Queue(updatesLater, () => button.Set(down));
            return true;
        }
    }
}
