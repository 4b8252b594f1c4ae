using System;
using System.Net;
using System.Net.Sockets;

namespace QuasaVik.Online
{
    /// <summary>The datagram seam under <see cref="QosProber"/>.</summary>
    public interface IQosSocket : IDisposable
    {
        /// <summary>True when the datagram was handed to the network.</summary>
        bool Send(byte[] datagram, IPEndPoint endpoint);

        /// <summary>The received length; zero on timeout, negative for an unusable read.</summary>
        int Receive(byte[] buffer, int timeoutMs);
    }

    /// <summary>One unbound-port IPv4 UDP socket for a probe round.</summary>
    public sealed class UdpQosSocket : IQosSocket
    {
        readonly Socket m_Socket;

        public UdpQosSocket()
        {
            m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_Socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        public bool Send(byte[] datagram, IPEndPoint endpoint)
        {
            try
            {
                return m_Socket.SendTo(datagram, endpoint) == datagram.Length;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public int Receive(byte[] buffer, int timeoutMs)
        {
            try
            {
                if (!m_Socket.Poll(Math.Max(0, timeoutMs) * 1000, SelectMode.SelectRead)) return 0;
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                return m_Socket.ReceiveFrom(buffer, ref from);
            }
            catch (SocketException)
            {
                return -1;
            }
        }

        public void Dispose()
        {
            m_Socket.Dispose();
        }
    }
}
