/*
 * An immutable named world position with a 32-bit RGBA colour, for labelling a point on a map.
 */
using UnityEngine;

namespace QuasaVik.Gameplay.Match
{
    // One labelled point. Byte RGBA rather than UnityEngine.Color.
    public readonly struct MapLandmark
    {
        public readonly string Name;
        public readonly Vector3 Position;
        public readonly Color32 Color;

        public MapLandmark(string name, Vector3 position, Color32 color)
        {
            Name = name;
            Position = position;
            Color = color;
        }
    }
}
