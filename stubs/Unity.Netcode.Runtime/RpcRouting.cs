// Stand-in for the send half that Netcode's code generation gives each [Rpc] method (not a Unity API):
// when a server starts, every [Rpc] method of the loaded NetworkBehaviours is patched (Harmony) so that a
// call on the server first sends the call to its targets in other processes (SendTo.ClientsAndHost: the
// observers; Owner: the owner; SpecifiedInParams: the RpcParams' target, each only while it observes the
// object), then runs the body as before. A client runs the received call with the server as sender.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Unity.Netcode
{
    internal static class RpcRouting
    {
        private const BindingFlags k_Methods = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly HashSet<Assembly> s_Patched = new HashSet<Assembly>();
        private static readonly Harmony s_Harmony = new Harmony("Unity.Netcode.RpcRouting");

        /// <summary> Patches the [Rpc] methods of every loaded assembly not patched yet. </summary>
        internal static void Install()
        {
            var prefix = new HarmonyMethod(typeof(RpcRouting).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic));
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || !s_Patched.Add(assembly))
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    types = Array.FindAll(exception.Types, t => t != null);
                }
                foreach (Type type in types)
                {
                    if (!typeof(NetworkBehaviour).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    foreach (MethodInfo method in type.GetMethods(k_Methods))
                    {
                        if (method.GetCustomAttribute<RpcAttribute>() != null && !method.IsAbstract)
                        {
                            s_Harmony.Patch(method, prefix: prefix);
                        }
                    }
                }
            }
        }

        private static void Prefix(NetworkBehaviour __instance, object[] __args, MethodBase __originalMethod)
        {
            NetworkManager nm = __instance.NetworkManager;
            NetworkObject networkObject = __instance.NetworkObject;
            if (nm == null || !nm.IsServer || !nm.IsListening || networkObject == null || !networkObject.IsSpawned)
            {
                return;
            }
            var targets = new List<ulong>();
            RpcAttribute rpc = __originalMethod.GetCustomAttribute<RpcAttribute>();
            if (rpc.Target == SendTo.ClientsAndHost)
            {
                targets.AddRange(networkObject.Observers);
            }
            else if (rpc.Target == SendTo.Owner)
            {
                targets.Add(networkObject.OwnerClientId);
            }
            else
            {
                foreach (object argument in __args)
                {
                    if (argument is RpcParams rpcParams && rpcParams.Target != null)
                    {
                        targets.AddRange(rpcParams.Target.ClientIds);
                    }
                }
            }
            targets.RemoveAll(clientId => !nm.Messaging.IsRemote(clientId) || !networkObject.Observers.Contains(clientId));
            if (targets.Count == 0)
            {
                return;
            }
            // RpcAttribute.Delivery is never read, so an Unreliable RPC goes through the same
            // SendToRemotes call as a Reliable one. Netcode sends Unreliable RPCs over an
            // unreliable channel.
            FastBufferWriter writer = NetworkMessaging.Begin(MessageType.Rpc);
            writer.WriteUnmanaged(networkObject.NetworkObjectId);
            writer.WriteUnmanaged(Array.IndexOf(networkObject.Behaviours, __instance));
            writer.WriteValueSafe(__originalMethod.DeclaringType.FullName);
            writer.WriteValueSafe(__originalMethod.Name);
            ParameterInfo[] parameters = __originalMethod.GetParameters();
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (type != typeof(RpcParams))
                {
                    object argument = __args[i];
                    NetworkMessaging.WriteBlob(writer, w => Codec(type, "WriteBoxed").Invoke(null, new[] { w, argument }));
                }
            }
            nm.Messaging.SendToRemotes(targets, writer);
        }

        private static MethodInfo Codec(Type type, string name) =>
            typeof(NetworkValue<>).MakeGenericType(type).GetMethod(name, BindingFlags.Static | BindingFlags.Public);

        /// <summary> Client: runs an RPC the server sent for `networkObject`. </summary>
        internal static void Receive(NetworkObject networkObject, FastBufferReader reader)
        {
            reader.ReadUnmanaged(out int behaviourIndex);
            reader.ReadValueSafe(out string typeName);
            reader.ReadValueSafe(out string methodName);
            NetworkBehaviour[] behaviours = networkObject.Behaviours;
            if (behaviourIndex < 0 || behaviourIndex >= behaviours.Length)
            {
                return;
            }
            NetworkBehaviour behaviour = behaviours[behaviourIndex];
            MethodInfo method = null;
            // The received call is matched by its declaring type's full name and its method name,
            // not by the per-method hash that Netcode's generated code uses. Among [Rpc] overloads
            // that share a name, Array.Find takes the first one.
            for (Type type = behaviour.GetType(); type != null && method == null; type = type.BaseType)
            {
                if (type.FullName == typeName)
                {
                    method = Array.Find(type.GetMethods(k_Methods), m => m.Name == methodName && m.GetCustomAttribute<RpcAttribute>() != null);
                }
            }
            if (method == null)
            {
                Debug.LogWarning("[Netcode] No RPC " + typeName + "." + methodName + " on " + behaviour.name);
                return;
            }
            ParameterInfo[] parameters = method.GetParameters();
            var arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                arguments[i] = type == typeof(RpcParams)
                    ? new RpcParams { Receive = new RpcReceiveParams { SenderClientId = NetworkManager.ServerClientId } }
                    : Codec(type, "ReadBoxed").Invoke(null, new object[] { new FastBufferReader(NetworkMessaging.ReadBlob(reader)) });
            }
            try
            {
                method.Invoke(behaviour, arguments);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
            }
        }
    }
}
