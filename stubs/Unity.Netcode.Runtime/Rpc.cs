// Stand-in for Netcode's universal RPC surface (RpcAttribute, SendTo, RpcDelivery, RpcInvokePermission,
// RpcTarget, BaseRpcTarget, RpcParams). Netcode rewrites an [Rpc] method's calls into sends; without that
// rewrite a call runs the method's body where it is called. Every RPC of the game goes from the server to
// clients and its body first returns on the server, which is what the server or host of one process does
// with its own copy, so the call is complete as it stands; the receiving side's sender is this process's
// own id (the server).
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
        internal static readonly BaseRpcTarget Instance = new BaseRpcTarget();
    }

    public class RpcTarget
    {
        internal static readonly RpcTarget Instance = new RpcTarget();

        public BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => BaseRpcTarget.Instance;
        public BaseRpcTarget Group(ulong[] clientIds, RpcTargetUse use) => BaseRpcTarget.Instance;
        public BaseRpcTarget Group(NativeList<ulong> clientIds, RpcTargetUse use) => BaseRpcTarget.Instance;
        public BaseRpcTarget Group<T>(T clientIds, RpcTargetUse use) where T : IEnumerable<ulong> => BaseRpcTarget.Instance;
    }

    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct RpcParams
    {
        public RpcReceiveParams Receive;

        public static implicit operator RpcParams(BaseRpcTarget target)
        {
            NetworkManager nm = NetworkManager.Singleton;
            return new RpcParams
            {
                Receive = new RpcReceiveParams { SenderClientId = nm != null ? nm.LocalClientId : NetworkManager.ServerClientId }
            };
        }
    }
}
