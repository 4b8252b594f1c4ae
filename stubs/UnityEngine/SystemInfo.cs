// Stand-in for UnityEngine.SystemInfo: the graphics device is Null under -batchmode/-nographics, the OS from the runtime.
using System;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum OperatingSystemFamily
    {
        Other = 0,
        MacOSX = 1,
        Windows = 2,
        Linux = 3,
    }

    public static class SystemInfo
    {
        internal static bool s_NullDevice;

        /// <summary>
        /// Outside null-device mode this stub always reports OpenGLCore and a fixed name, while
        /// Unity reports the real graphics device.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => s_NullDevice ? GraphicsDeviceType.Null : GraphicsDeviceType.OpenGLCore;
        public static string graphicsDeviceName => s_NullDevice ? "Null Device" : "Headless Stand-in Device";
        public static string deviceName => Environment.MachineName;

        public static OperatingSystemFamily operatingSystemFamily =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? OperatingSystemFamily.Windows
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OperatingSystemFamily.MacOSX
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? OperatingSystemFamily.Linux
            : OperatingSystemFamily.Other;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGLCore = 17,
        Null = 4,
    }
}
