using System;
using QuasaVik.Core.Security;
using Unity.Netcode;
namespace QuasaVik.Networking.Security
{
    public sealed class InboundTransportMonitor : IDisposable
    {
        public InboundTransportMonitor(NetworkManager networkManager, IntentGuard guard, InboundBudgetSettings settings, Func<double> clock) { }
        public void Update() { }
        public void Dispose() { }
    }
}
