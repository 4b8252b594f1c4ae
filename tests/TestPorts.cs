// Free TCP ports for the game servers of tests. The test host's own command line carries the test
// runner's --port, which the game would otherwise take for the port its server listens on. Tests start
// the game's programs in other processes from the player's own build.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using QuasaVik.Networking;

static class TestPorts
{
    public static string Free()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The player's own build, beside this test's build of the same configuration.</summary>
    public static string PlayerDll()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        DirectoryInfo root = output;
        while (!File.Exists(Path.Combine(root.FullName, "QuasaVik.sln"))) root = root.Parent;
        return Path.Combine(root.FullName, "stubs", "UnityPlayer", "bin", output.Parent.Name, output.Name, "UnityPlayer.dll");
    }

    public static void UseFreePort(params string[] args) => typeof(LaunchArguments).GetField("s_Current", BindingFlags.Static | BindingFlags.NonPublic)
        .SetValue(null, new LaunchArguments(new[] { "-port", Free() }.Concat(args).ToArray()));
}
