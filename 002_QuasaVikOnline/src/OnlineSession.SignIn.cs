using System;
using System.Threading.Tasks;
using QuasaVik.Core;
using UnityEngine;

namespace QuasaVik.Online
{
    public sealed partial class OnlineSession
    {
        // The tokens are held: the session leaves SigningIn for the hub, the realtime socket starts,
        // the account state is read, and a client session keeps its refresh token on the device.
        private async Task OnSignedInAsync(int signIn, SessionKind kind, string username)
        {
            if (signIn != m_SignIn) return;
            GqLog.Info(LogCategory, "Signed in kind=" + KindName(kind) + (username != null ? " user=" + username : string.Empty)
                + " build=" + SafeBuildId());
            m_NextTokenRefreshAt = 0f;
            m_NextMenuProbeAt = 0f;
            SetStatus(OnlineSessionState.Hub);
            m_Realtime.Start();
            await FetchStateAsync();
            if (signIn != m_SignIn) return;
            if (kind == SessionKind.Client && m_AuthStore != null && m_AuthStore.HoldsLock && m_Tokens.HasRefreshToken)
                m_AuthStore.Save(m_Tokens.RefreshToken, m_DeviceToken);
        }

        // The menu keeps its latency upload fresh: while idle in the hub, a probe every MenuProbeInterval.
        void UpdateQos()
        {
            if (m_Status != OnlineSessionState.Hub || m_Joiner.Phase != JoinPhase.Idle || Time.unscaledTime < m_NextMenuProbeAt) return;
            m_NextMenuProbeAt = Time.unscaledTime + (float)MenuProbeInterval.TotalSeconds;
            _ = ProbeLatencyAsync(false);
        }
    }
}
