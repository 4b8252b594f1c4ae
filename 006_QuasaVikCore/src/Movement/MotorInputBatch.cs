using System;
using Unity.Netcode;

namespace QuasaVik.Core.Movement
{
    /// <summary>
    ///     Client→server input wire: a short redundant window of the player's newest quantized input commands;
    ///     every command is resent until acknowledged, so one lost packet never loses an edge.
    ///     Variable length up to MotorInputBatch.Capacity; readers require EXACT consumption (length ==
    ///     WireSize(count)).
    /// </summary>
    public struct MotorInputBatch : INetworkSerializable
    {
        /// <summary> Hard cap (fixed fields so the struct serializes without allocation). </summary>
        public const int Capacity = 8;

        /// <summary> Movable generation the commands belong to (same fencing as the snapshots). </summary>
        public byte Epoch;

        /// <summary> Populated commands, ≤ Capacity. </summary>
        public byte Count;

        /// <summary>
        ///     NEWEST command's client simulation tick; command i is tick NewestTick - i (entry 0 is the
        ///     newest). Ticks inside an epoch are contiguous, so the offset names every tick.
        /// </summary>
        public uint NewestTick;

        public MotorInputCommand Command0;
        public MotorInputCommand Command1;
        public MotorInputCommand Command2;
        public MotorInputCommand Command3;
        public MotorInputCommand Command4;
        public MotorInputCommand Command5;
        public MotorInputCommand Command6;
        public MotorInputCommand Command7;

        public MotorInputCommand this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0:
                        return Command0;
                    case 1:
                        return Command1;
                    case 2:
                        return Command2;
                    case 3:
                        return Command3;
                    case 4:
                        return Command4;
                    case 5:
                        return Command5;
                    case 6:
                        return Command6;
                    case 7:
                        return Command7;
                    default:
                        throw new ArgumentOutOfRangeException("index", index, "0.." + (Capacity - 1));
                }
            }
            set
            {
                switch (index)
                {
                    case 0:
                        Command0 = value;
                        break;
                    case 1:
                        Command1 = value;
                        break;
                    case 2:
                        Command2 = value;
                        break;
                    case 3:
                        Command3 = value;
                        break;
                    case 4:
                        Command4 = value;
                        break;
                    case 5:
                        Command5 = value;
                        break;
                    case 6:
                        Command6 = value;
                        break;
                    case 7:
                        Command7 = value;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("index", index, "0.." + (Capacity - 1));
                }
            }
        }

        /// <summary> Bytes a batch carrying `count` commands serializes to. </summary>
        public static int WireSize(int count)
        {
            // Epoch and Count are one byte each and NewestTick is four, then five bytes per
            // command; for example, three commands serialize to 2 + 4 + 15 = 21 bytes.
            return 2 + 4 + MotorInputCommand.WireSize * count;
        }

        /// <summary> Tick of the command at `index` (0 = newest). </summary>
        public uint TickAt(int index)
        {
            // Unsigned subtraction wraps, so with NewestTick 1 the command at index 3 names tick
            // 4294967294.
            return NewestTick - (uint)index;
        }

        /// <summary>
        ///     The newest ≤ redundancy commands of `history`, newest first; the batch stops at the first entry
        ///     whose tick does not match its TickAt, so every populated command maps to its actual history tick.
        /// </summary>
        public static MotorInputBatch FromHistory(byte epoch, MotorHistory history, int redundancy)
        {
            if (history == null)
            {
                throw new ArgumentNullException(nameof(history));
            }

            var batch = new MotorInputBatch { Epoch = epoch };
            if (history.Count == 0)
            {
                return batch;
            }

            // At least one command and at most Capacity and the history length; for example,
            // redundancy 0 with 5 entries gives 1, and redundancy 20 gives 5.
            int n = Math.Min(Math.Min(Math.Max(1, redundancy), Capacity), history.Count);
            batch.NewestTick = history.NewestTick;
            int top = history.Count - 1;
            int written = 0;
            for (int i = 0; i < n; i++)
            {
                // History is stored oldest first, so the newest entry is at the top index.
                MotorHistoryEntry entry = history[top - i];
                if (entry.Tick != batch.TickAt(i))
                {
                    break; // a non-contiguous gap (defensive; ticks are contiguous in practice)
                }

                batch[i] = MotorInputCommand.FromInput(entry.Input);
                written++;
            }

            // Count can be smaller than n when a gap stops the loop early; commands past Count
            // stay default.
            batch.Count = (byte)written;
            return batch;
        }

        /// <summary>
        ///     Length-checked parse: true only when the reader's unconsumed length is exactly
        ///     WireSize(count) for a count ≤ Capacity. On failure the position is restored.
        /// </summary>
        public static bool TryReadExact(FastBufferReader r, out MotorInputBatch b)
        {
            b = default;
            int start = r.Position;
            int available = r.Length - start;
            // Six bytes is the smallest valid batch, the header with no commands.
            if (available < WireSize(0))
            {
                return false;
            }

            // Peek the header only to read Count; the Seek below rewinds so the full parse starts
            // from the first byte.
            r.ReadByteSafe(out byte ignored);
            r.ReadByteSafe(out byte count);
            r.Seek(start);
            // A buffer with trailing or missing bytes is rejected as a whole rather than partly
            // consumed.
            if (count > Capacity || available != WireSize(count))
            {
                return false;
            }

            r.ReadNetworkSerializable(out b);
            return true;
        }

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Epoch);
            if (serializer.IsWriter && Count > Capacity)
            {
                // Clamping Count while writing keeps the header in step with the number of
                // commands actually written.
                Count = Capacity; // never emit past the wire length
            }

            serializer.SerializeValue(ref Count);
            if (serializer.IsReader && Count > Capacity)
            {
                Count = Capacity; // TryReadExact rejects first; defensive for direct serializer use
            }

            serializer.SerializeValue(ref NewestTick);
            for (int i = 0; i < Count; i++)
            {
                // Fields are serialized one at a time so each command costs exactly
                // MotorInputCommand.WireSize bytes.
                MotorInputCommand cmd = serializer.IsWriter ? this[i] : default;
                serializer.SerializeValue(ref cmd.MoveX);
                serializer.SerializeValue(ref cmd.MoveY);
                serializer.SerializeValue(ref cmd.Yaw);
                serializer.SerializeValue(ref cmd.Buttons);
                if (serializer.IsReader)
                {
                    this[i] = cmd;
                }
            }

            if (serializer.IsReader)
            {
                for (int i = Count; i < Capacity; i++)
                {
                    // Two reads of the same bytes then compare equal even when the struct was
                    // reused with older commands.
                    this[i] = default; // canonical tail (equality-stable receive history)
                }
            }
        }
    }
}
