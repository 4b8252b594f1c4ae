/*
 * Byte enum of eight first-person arm actions, with Rest as the default.
 */
using UnityEngine;

namespace QuasaVik.Client.CameraControl
{
    public enum FirstPersonArmAction : byte
    {
        Rest,
        Attack,
        AttackB,
        Hit,
        Draw,
        Load,
        Block,
        Eat,
    }
}
