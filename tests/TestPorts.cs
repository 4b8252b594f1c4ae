// Free TCP ports for the game servers of tests. The test host's own command line carries the test
// runner's --port, which the game would otherwise take for the port its server listens on.
using System.Globalization;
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

    public static void UseFreePort(params string[] args) => typeof(LaunchArguments).GetField("s_Current", BindingFlags.Static | BindingFlags.NonPublic)
        .SetValue(null, new LaunchArguments(new[] { "-port", Free() }.Concat(args).ToArray()));
}
