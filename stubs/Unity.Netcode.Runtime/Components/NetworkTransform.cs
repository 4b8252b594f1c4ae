// Stand-in for Netcode's NetworkTransform (Unity.Netcode.Components): a server-authoritative transform.
// The server commits to the transform directly; a client's requested change passes OnClientRequestChange.
// The server's state goes to the clients of other processes when it changes, and they take it as it is.
using System;
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public bool InLocalSpace;
        public Func<Vector3, Quaternion, Vector3, (Vector3 pos, Quaternion rotOut, Vector3 scale)> OnClientRequestChange;

        public bool CanCommitToTransform => IsServer;

        private (Vector3, Quaternion, Vector3) m_Sent;

        /// <summary> Server: the state to send when it differs from the last one sent. </summary>
        internal bool TakeChangedState(out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            position = InLocalSpace ? transform.localPosition : transform.position;
            rotation = InLocalSpace ? transform.localRotation : transform.rotation;
            scale = transform.localScale;
            if (m_Sent == (position, rotation, scale))
            {
                return false;
            }
            m_Sent = (position, rotation, scale);
            return true;
        }

        internal void ApplyState(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            if (InLocalSpace)
            {
                transform.localPosition = position;
                transform.localRotation = rotation;
            }
            else
            {
                transform.SetPositionAndRotation(position, rotation);
            }
            transform.localScale = scale;
        }

        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            if (!CanCommitToTransform)
            {
                throw new InvalidOperationException("Teleporting on a non-authoritative side is not allowed");
            }
            ApplyState(newPosition, newRotation, newScale);
        }
    }
}
