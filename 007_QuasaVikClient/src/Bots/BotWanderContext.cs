/*
 * Carries a bot's position plus a leash centre and radius.
 */
using UnityEngine;

namespace QuasaVik.Client.Bots
{
    public struct BotWanderContext
    {
        public Vector3 Position;
        public Vector3 LeashCenter;
        public float LeashRadius;
    }
}
