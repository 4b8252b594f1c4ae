/*
 * Byte enum with three camera rig modes: Idle, Follow, Spectate.
 */
using UnityEngine;

namespace QuasaVik.Client.CameraControl
{
    public enum CameraRigMode : byte
    {
        Idle,
        Follow,
        Spectate,
    }
}
