using Unity.Netcode;
using UnityEngine;
using QuasaVik.Core.Combat;

// The combat wire messages plus the HitFlagRules well-formedness helpers.
// Whole-message serialisation: the buffer length equals the message length.

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>
    /// combat/attack — 20 B on the wire. view is explicit yaw + i16
    /// pitch×100 oriented at the hit point.
    /// </summary>
    public struct AttackIntent : INetworkSerializable
    {
        /// <summary>Serialised payload size in bytes.</summary>
        public const int WireSize = 20;

        /// <summary>
        /// Sizes are 1+4+2+2+8+2+1 = 20 B, one write per field.
        /// </summary>
        public byte Seq;
        public uint ViewTimeMs;   // ms offset since server start (mod 2^32)
        public ushort Yaw;        // 0..65534, 65535 = absent
        public short Pitch;       // |deg| × 100, ±8900
        public ulong TargetId;    // network object id / shootable key; 0 miss
        public ushort ClickTimeMs;// ms mod 65536 at Update() click time
        public byte Flags;        // must be 0

        /// <summary>The well-formedness floor: pitch in ±8900, Flags zero.
        /// An over-range pitch faults here, BEFORE any validation reads the
        /// intent.</summary>
        public bool IsWellFormed => Flags == 0 && CombatWire.IsValidPitch(Pitch);

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            // Serialisation order is the wire layout, and reading and writing share it, so
            // reordering fields changes the format at both ends.
            serializer.SerializeValue(ref Seq);
            serializer.SerializeValue(ref ViewTimeMs);
            serializer.SerializeValue(ref Yaw);
            serializer.SerializeValue(ref Pitch);
            serializer.SerializeValue(ref TargetId);
            serializer.SerializeValue(ref ClickTimeMs);
            serializer.SerializeValue(ref Flags);
        }
    }

    /// <summary>
    /// combat/ranged — 18 B. HeldItemNetId is client-claimed context;
    /// validators re-derive items from authoritative state and never trust a
    /// client network-id.
    /// </summary>
    public struct RangedIntent : INetworkSerializable
    {
        /// <summary>Serialised payload size in bytes.</summary>
        public const int WireSize = 18;

        /// <summary>
        /// Sizes are 1+4+2+2+1+2+1+4+1 = 18 B.
        /// </summary>
        public byte Seq;
        public uint ViewTimeMs;
        public ushort Yaw;            // 65535 = absent
        public short Pitch;           // |deg| × 100, ±8900
        /// <summary>
        /// A slot must be below 5 to pass IsWellFormed.
        /// </summary>
        public byte Slot;             // 0..4, checked BEFORE any item dereference
        public ushort HeldItemNetId;  // authoritative component id, not raw DB id
        public byte Flags;            // must be 0
        public uint Reserved0;        // must be 0
        public byte Reserved1;        // must be 0

        /// <summary>The well-formedness floor for the ranged variant: Slot &lt; 5,
        /// pitch in ±8900, Flags + both reserved fields zero — no live-object
        /// lookup, no mutation.</summary>
        public bool IsWellFormed =>
            Flags == 0 && Reserved0 == 0 && Reserved1 == 0 &&
            Slot < 5 && CombatWire.IsValidPitch(Pitch);

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            // Serialisation order is the wire layout, including the reserved fields that must be
            // zero.
            serializer.SerializeValue(ref Seq);
            serializer.SerializeValue(ref ViewTimeMs);
            serializer.SerializeValue(ref Yaw);
            serializer.SerializeValue(ref Pitch);
            serializer.SerializeValue(ref Slot);
            serializer.SerializeValue(ref HeldItemNetId);
            serializer.SerializeValue(ref Flags);
            serializer.SerializeValue(ref Reserved0);
            serializer.SerializeValue(ref Reserved1);
        }
    }

    /// <summary>
    /// combat/confirm — targeted S2C, 12 B (seq + victim id + damage x10 +
    /// flags).
    /// </summary>
    public struct HitConfirm : INetworkSerializable
    {
        public const int WireSize = 12;

        /// <summary>
        /// Sizes are 1+8+2+1 = 12 B, so HitFlags serialises as one byte.
        /// </summary>
        public byte Seq;
        public ulong VictimId;   // 0 when victimKind == Surface
        public ushort DamageX10; // value × 10, 0 on reject
        public HitFlags Flags;

        /// <summary>The well-formedness floor: known bits only. Bit 0x80
        /// names no flag and faults. System.Enum.IsDefined is boxing and
        /// is not used here.</summary>
        public bool IsWellFormed => HitFlagRules.IsValid(Flags);

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref Seq);
            serializer.SerializeValue(ref VictimId);
            serializer.SerializeValue(ref DamageX10);
            serializer.SerializeValue(ref Flags);
        }
    }

    /// <summary>
    /// combat/damage-taken — targeted S2C, 6 B (u16 damageX10 + u8 type +
    /// u16 fromYaw + u8 flags). Drives hit-react / vignette / death only;
    /// never carries raw truth or a trust bit.
    /// </summary>
    public struct DamageTaken : INetworkSerializable
    {
        public const int WireSize = 6;

        /// <summary>
        /// Sizes are 2+1+2+1 = 6 B, with DamageType as one byte.
        /// </summary>
        public ushort DamageX10;
        public DamageType Type;
        public ushort FromYaw; // α(shooter − victim), absent = 65535
        public HitFlags Flags;

        /// <summary>The well-formedness floor: known type and known bits
        /// only, without boxed Enum checks.</summary>
        public bool IsWellFormed => (byte)Type <= 6 && HitFlagRules.IsValid(Flags);

        /// <summary>
        /// 65535 marks a hit with no direction, so a real yaw code never uses that value.
        /// </summary>
        public bool HasDirection => FromYaw != CombatWire.NoDirection;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref DamageX10);
            serializer.SerializeValue(ref Type);
            serializer.SerializeValue(ref FromYaw);
            serializer.SerializeValue(ref Flags);
        }
    }

    /// <summary>
    /// combat/projectile-spawn — targeted S2C, 50 B: identity, launch state
    /// and the server time anchor for client extrapolation.
    /// </summary>
    public struct ProjectileSpawn : INetworkSerializable
    {
        public const int WireSize = 50;

        /// <summary>
        /// Sizes are 4+2+12+12+4+8+8 = 50 B, with each Vector3 as three floats.
        /// </summary>
        public uint Id;            // server-assigned projectile id
        public ushort ItemNetId;
        public Vector3 Origin;
        public Vector3 Velocity;
        public float Gravity;      // fixed per launch (ballistic / bounce)
        public double ServerTime;  // anchor for client extrapolation
        public ulong ShooterId;

        /// <summary>
        /// Zero ids, non-finite vectors or times, and negative gravity all mark the message
        /// ill-formed.
        /// </summary>
        public bool IsWellFormed =>
            Id != 0 && ItemNetId != 0 &&
            CombatWire.IsFinite(Origin) && CombatWire.IsFinite(Velocity) &&
            CombatWire.IsFinite(Gravity) && Gravity >= 0f &&
            !double.IsNaN(ServerTime) && !double.IsInfinity(ServerTime);

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref Id);
            serializer.SerializeValue(ref ItemNetId);
            serializer.SerializeValue(ref Origin);
            serializer.SerializeValue(ref Velocity);
            serializer.SerializeValue(ref Gravity);
            serializer.SerializeValue(ref ServerTime);
            serializer.SerializeValue(ref ShooterId);
        }
    }

    /// <summary>
    /// combat/projectile-end — burst fan-out, 25 B: identity, end position,
    /// the object hit and the end flags.
    /// </summary>
    public struct ProjectileEnd : INetworkSerializable
    {
        public const int WireSize = 25;
        public const ProjectileEndFlags DefinedFlags = ProjectileEndFlags.SpawnFire;

        /// <summary>
        /// Sizes are 4+12+8+1 = 25 B.
        /// </summary>
        public uint Id;
        public Vector3 Position;
        public ulong HitObjectId;
        public ProjectileEndFlags Flags;

        public bool SpawnFire => (Flags & ProjectileEndFlags.SpawnFire) != 0;

        // Any bit outside the defined set makes the message ill-formed.
        public bool IsWellFormed =>
            Id != 0 && CombatWire.IsFinite(Position) &&
            (Flags & ~DefinedFlags) == 0;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref Id);
            serializer.SerializeValue(ref Position);
            serializer.SerializeValue(ref HitObjectId);
            serializer.SerializeValue(ref Flags);
        }
    }

    /// <summary>
    /// Well-formedness rules for HitFlags: bit 0x80 is undefined, and bit
    /// 0x01 excludes bits 0x02 and 0x04.
    /// </summary>
    public static class HitFlagRules
    {
        /// <summary>
        /// Defined covers the low seven bits, but IsValid also rejects some combinations within
        /// them.
        /// </summary>
        public const HitFlags Defined = (HitFlags)0x7F;

        public static bool IsValid(HitFlags flags)
        {
            var bits = (byte)flags;
            if ((bits & 0x80) != 0) return false;
            // Bit 0x01 may not be combined with 0x02 or 0x04. Example: 0x03 and 0x05 fail, while
            // 0x06 and 0x01 pass.
            return (bits & 0x01) == 0 || (bits & 0x06) == 0;
        }
    }
}
