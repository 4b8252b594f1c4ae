/*
 * Signs reports for one allocation and match with a private copy of the report key, and numbers
 * them with a sequence that starts at 1. A lock guards the key, the counter and the disposed flag,
 * so Sign, NextSeq and Dispose can be called from different threads.
 */
using System;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Contracts.Rules;

namespace QuasaVik.Networking.Allocated
{
    public sealed class ReportSigning : IDisposable
    {
        private readonly byte[] m_Key;
        private readonly Guid m_AllocationId;
        private readonly Guid m_MatchId;
        private readonly object m_Gate = new object();
        private bool m_Disposed;
        private long m_NextSeq = 1;

        public ReportSigning(byte[] reportKey, Guid allocationId, Guid matchId)
        {
            if (reportKey == null || reportKey.Length != ReportSigner.KeySize)
                throw new ArgumentException("The allocation report key is 32 bytes.", nameof(reportKey));
            if (allocationId == Guid.Empty || matchId == Guid.Empty)
                throw new ArgumentException("The allocation and match ids must be set.");
            // The key is cloned so that Dispose wipes only this copy and leaves the caller's array
            // untouched.
            m_Key = (byte[])reportKey.Clone();
            m_AllocationId = allocationId;
            m_MatchId = matchId;
        }

        public Guid MatchId => m_MatchId;

        public long NextSeq { get { lock (m_Gate) return m_NextSeq; } }

        public SignedReport Sign(string kind, byte[] payloadUtf8)
        {
            lock (m_Gate)
            {
                // A disposed signer, an exhausted counter, an unknown kind, or an empty or
                // oversized payload gives null rather than an exception. The sequence is not
                // consumed in those cases. The counter stops past uint.MaxValue because it is
                // passed on as a uint.
                if (m_Disposed || m_NextSeq > uint.MaxValue || !ReportKinds.IsKnown(kind)
                    || payloadUtf8 == null || payloadUtf8.Length == 0||payloadUtf8.Length > Limits.MaxReportPayloadBytes)
                    return null;
                SignedReport report = ReportSigner.Sign(m_Key, Guid.NewGuid(), kind, m_AllocationId, m_MatchId, (uint)m_NextSeq, payloadUtf8);
                m_NextSeq++;
                return report;
            }
        }

        public void Dispose()
        {
            lock (m_Gate) { Array.Clear(m_Key, 0, m_Key.Length); m_Disposed = true; }
        }
    }
}
