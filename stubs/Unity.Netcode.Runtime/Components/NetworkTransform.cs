// Stand-in for Netcode's NetworkTransform (Unity.Netcode.Components): a server-authoritative transform.
// The server commits to the transform directly; a client's requested change passes OnClientRequestChange.
// In one process the server's transform is the one every role sees.
using System;
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public bool InLocalSpace;
        public Func<Vector3, Quaternion, Vector3, (Vector3 pos, Quaternion rotOut, Vector3 scale)> OnClientRequestChange;

        public bool CanCommitToTransform => IsServer;

        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            if (!CanCommitToTransform)
            {
                throw new InvalidOperationException("Teleporting on a non-authoritative side is not allowed");
            }
            if (InLocalSpace)
            {
                transform.localPosition = newPosition;
                transform.localRotation = newRotation;
            }
            else
            {
                transform.SetPositionAndRotation(newPosition, newRotation);
            }
            transform.localScale = newScale;
        }
    }
}
