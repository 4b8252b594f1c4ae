// Stands in for the game's QoS beacons: a UDP responder on 127.0.0.1 answering each well-formed
// probe (QosPacket) with the echo for its region, so clients can measure their round trip.
using System.Net;
using System.Net.Sockets;
using QuasaVik.Contracts.Qos;

namespace QuasaVik.Backend.Online;

public sealed class QosResponder : BackgroundService
{
    /// <summary>The one region this machine serves.</summary>
    public const string RegionId = "local";
    public const string RegionName = "This machine";
    readonly Socket m_Socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    readonly uint m_RegionHash = QosPacket.RegionHash(RegionId);

    /// <summary>--qos-port (0 for any free port), QosPacket.DefaultPort by default.</summary>
    public QosResponder(IConfiguration configuration)
    {
        var port = int.TryParse(configuration["qos-port"], out var configured) ? configured : QosPacket.DefaultPort;
        m_Socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
        Port = ((IPEndPoint)m_Socket.LocalEndPoint!).Port;
    }

    public string Host => IPAddress.Loopback.ToString();
    public int Port { get; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var request = new byte[QosPacket.RequestSize + 1];
        var response = new byte[QosPacket.ResponseSize];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var received = await m_Socket.ReceiveFromAsync(request, SocketFlags.None, any, stoppingToken);
                var length = QosPacket.TryCreateResponse(request, received.ReceivedBytes, m_RegionHash, response);
                if (length > 0)
                {
                    await m_Socket.SendToAsync(response.AsMemory(0, length), SocketFlags.None, received.RemoteEndPoint, stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException)
            {
                // A peer that went away (ICMP unreachable) must not stop the responder.
            }
        }
    }

    public override void Dispose()
    {
        m_Socket.Dispose();
        base.Dispose();
    }
}
