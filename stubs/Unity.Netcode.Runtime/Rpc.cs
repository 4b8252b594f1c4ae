// Stand-in for Netcode's universal RPC surface (RpcAttribute, SendTo, RpcDelivery, RpcInvokePermission,
// RpcTarget, BaseRpcTarget, RpcParams). Netcode rewrites an [Rpc] method's calls into sends; here a call
// runs the method's body where it is called (every RPC of the game goes from the server to clients and
// its body first returns on the server), and RpcRouting sends it on to the targets in other processes,
// where the sender is the server.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum SendTo
    {
        Owner,
        ClientsAndHost,
        SpecifiedInParams
    }

    public enum RpcDelivery
    {
        Reliable,
        Unreliable
    }

    public enum RpcInvokePermission
    {
        Everyone,
        Server,
        Owner
    }

    public enum RpcTargetUse
    {
        Temp,
        Persistent
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcDelivery Delivery = RpcDelivery.Reliable;
        public RpcInvokePermission InvokePermission = RpcInvokePermission.Everyone;

        public RpcAttribute(SendTo target)
        {
            Target = target;
        }

        public SendTo Target { get; }
    }

    /// <summary> The clients an RPC goes to. </summary>
    public class BaseRpcTarget
    {
        internal readonly ulong[] ClientIds;

        internal BaseRpcTarget(ulong[] clientIds)
        {
            ClientIds = clientIds;
        }
    }

    public class RpcTarget
    {
        internal static readonly RpcTarget Instance = new RpcTarget();

        public BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new BaseRpcTarget(new[] { clientId });
        public BaseRpcTarget Group(ulong[] clientIds, RpcTargetUse use) => new BaseRpcTarget((ulong[])clientIds.Clone());
        public BaseRpcTarget Group(NativeList<ulong> clientIds, RpcTargetUse use) => new BaseRpcTarget(new List<ulong>(clientIds).ToArray());
        public BaseRpcTarget Group<T>(T clientIds, RpcTargetUse use) where T : IEnumerable<ulong> => new BaseRpcTarget(new List<ulong>(clientIds).ToArray());
    }

    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct RpcParams
    {
        public RpcReceiveParams Receive;

        /// <summary> The clients a SendTo.SpecifiedInParams call goes to. </summary>
        internal BaseRpcTarget Target;

        public static implicit operator RpcParams(BaseRpcTarget target)
        {
            NetworkManager nm = NetworkManager.Singleton;
            return new RpcParams
            {
                Receive = new RpcReceiveParams { SenderClientId = nm != null ? nm.LocalClientId : NetworkManager.ServerClientId },
                Target = target
            };
        }
    }
}
