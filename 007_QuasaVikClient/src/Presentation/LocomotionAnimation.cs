/*
 * Plain data types for locomotion presentation: a sample with phase and weight, records of dust
 * and footfall state, and byte enums for dust kind, foot side and hit strength. Each enum's zero
 * default is None or Light.
 */
namespace QuasaVik.Client.Presentation
{
    public struct LocomotionSample
    {
        public bool Active;
        public float Phase;
        public float Weight;
    }

    public struct DustState
    {
        public bool Has;
        public bool Grounded;
        public bool Sprinting;
        public float MinVertical;
    }

    public enum DustKind : byte
    {
        None,
        Land,
        SprintStart,
        Footfall,
    }

    public enum Footfall : byte
    {
        None,
        Left,
        Right,
    }

    public struct FootfallState
    {
        public bool Has;
        public float Phase;
        public int Frame;
        public bool HasGrounded;
        public bool Grounded;
        public float QuietUntil;
    }

    public enum HitStrength : byte
    {
        Light,
        Normal,
        Heavy,
    }
}
