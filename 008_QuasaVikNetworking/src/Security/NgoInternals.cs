/*
 * Finds, by reflection, NetworkManager's ConnectionManager member (a field, or else a property)
 * and that type's TransportIdToClientId method taking one ulong. It accepts the method only if it
 * returns ValueTuple<ulong, bool>. The lookup runs lazily on the first IsAvailable read, and its
 * result, including failure, is cached for the life of the process. TryGetClientId then reads the
 * connection manager from the given NetworkManager and invokes the cached method.
 */
using System;
using System.Reflection;
using QuasaVik.Core;
using Unity.Netcode;

namespace QuasaVik.Networking.Security
{
    /// <summary>
    /// Protocol access NGO does not publish: the connection manager's mapping from a
    /// transport id to a client id, reached by reflection and pinned to a
    /// ValueTuple&lt;ulong, bool&gt; return type.
    /// </summary>
    public static class NgoInternals
    {
        private const string LogCategory = "AntiCheat";
        /// <summary>
        /// Non-public members are included because the members looked up are not part of NGO's
        /// public surface.
        /// </summary>
        private const BindingFlags InstanceMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Set before the lookup starts, so a failed resolution is not retried and the warning is
        /// logged only once.
        /// </summary>
        private static bool s_Resolved;
        private static bool s_Available;
        private static FieldInfo s_ConnectionManagerField;
        private static PropertyInfo s_ConnectionManagerProperty;
        private static MethodInfo s_TransportIdToClientId;

        public static bool IsAvailable
        {
            get
            {
                Resolve();
                return s_Available;
            }
        }

        /// <param name="connected">
        /// False for a transport id with no NGO client.
        /// </param>
        public static bool TryGetClientId(NetworkManager nm, ulong transportId, out ulong clientId, out bool connected)
        {
            // Every path that returns false leaves clientId 0 and connected false.
            clientId = 0UL;
            connected = false;
            if (nm == null || !IsAvailable)
            {
                return false;
            }
            try
            {
                // The field is used when it was found; the property is used only when the field is
                // absent. IsAvailable being true means one of them was found, since the method's
                // declaring type came from it.
                object connectionManager = s_ConnectionManagerField != null
                    ? s_ConnectionManagerField.GetValue(nm)
                    : s_ConnectionManagerProperty.GetValue(nm, null);
                if (connectionManager == null)
                {
                    return false;
                }
                // One static argument array is reused, so a call allocates no new array.
                s_Arguments[0] = transportId;
                object pair = s_TransportIdToClientId.Invoke(connectionManager, s_Arguments);
                // Checks the boxed result so that an unexpected return value yields false instead
                // of an invalid cast.
                if (!(pair is ValueTuple<ulong, bool>))
                {
                    return false;
                }
                ValueTuple<ulong, bool> reply = (ValueTuple<ulong, bool>)pair;
                clientId = reply.Item1;
                connected = reply.Item2;
                // True means the lookup ran; connected then says whether the transport id actually
                // maps to an NGO client.
                return true;
            }
            catch (TargetInvocationException)
            {
                // Treated as unmapped rather than crashing the frame.
                return false;
            }
        }

        private static void Resolve()
        {
            if (s_Resolved)
            {
                return;
            }
            s_Resolved = true;
            s_ConnectionManagerField = typeof(NetworkManager).GetField("ConnectionManager", InstanceMembers);
            s_ConnectionManagerProperty = s_ConnectionManagerField == null
                ? typeof(NetworkManager).GetProperty("ConnectionManager", InstanceMembers)
                : null;
            Type connectionManagerType = s_ConnectionManagerField != null
                ? s_ConnectionManagerField.FieldType
                : s_ConnectionManagerProperty != null
                    ? s_ConnectionManagerProperty.PropertyType
                    : null;
            // Passing the parameter type array matches only an overload whose single parameter is
            // a ulong.
            s_TransportIdToClientId = connectionManagerType == null ? null : connectionManagerType.GetMethod(
                "TransportIdToClientId",
                InstanceMembers,
                null,
                new[] { typeof(ulong) },
                null);
            // The return type is part of the contract, so the signature is pinned here.
            s_Available = s_TransportIdToClientId != null &&
                          s_TransportIdToClientId.ReturnType == typeof(ValueTuple<ulong, bool>);
            // The method reference is dropped when its return type does not match, so
            // TryGetClientId can never invoke it.
            if (!s_Available)
            {
                s_TransportIdToClientId = null;
                GqLog.Warn(LogCategory,
                    "NGO internals for the inbound transport budget are unavailable (NGO changed); " +
                    "floods are disconnected unmapped.");
            }
        }

        /// <summary>
        /// Static field initializers run when the type is initialized, so this array exists before
        /// any call reaches TryGetClientId.
        /// </summary>
        private static readonly object[] s_Arguments = new object[1];
    }
}
