/*
 * Declares small byte-backed enums for launch mode, session state, lobby connection health, token
 * source, takeover checks and token retry steps.
 */
using QuasaVik.Contracts.Rules;
using QuasaVik.Networking.Allocated;
using QuasaVik.Networking.Join;
using QuasaVik.Networking.Security;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using FastBufferReader = Unity.Netcode.FastBufferReader;

namespace QuasaVik.Networking
{
    /// <summary>
    /// The first member of each enum here is its zero value, so LaunchMode, TakeoverCheck and
    /// TokenRetryStep default to None.
    /// </summary>
    public enum LaunchMode : byte { None, Server, Client, Host }
    public enum SessionState : byte { Lobby, InMatchAlive, Eliminated, Spectating }
    public enum LobbyConnectionHealth : byte { Live, Suspect, Stale, Replacing }
    public enum PlayerTokenSource : byte { LaunchArgument, Bot, Saved, ProcessFallback }
    public enum TakeoverCheck : byte { None, Replace, RefuseActive, RefuseInMatch }
    public enum TokenRetryStep : byte { None, SameToken, FreshToken }
}
