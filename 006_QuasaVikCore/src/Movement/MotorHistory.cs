using System;

namespace QuasaVik.Core.Movement
{
    /// <summary>
    /// One predicted tick of the owner: the input and context that advanced the sim into
    /// <see cref="Tick"/> and the state it produced.
    /// </summary>
    public struct MotorHistoryEntry
    {
        public uint Tick;
        public MotorInput Input;
        public MotorStepContext Context;
        public MotorState State;

        public MotorHistoryEntry(uint tick, in MotorInput input, in MotorStepContext context, in MotorState state)
        {
            Tick = tick;
            Input = input;
            Context = context;
            State = state;
        }
    }

    /// <summary>
    /// Ring of the owner's predicted ticks, oldest first. When full, adding drops the oldest
    /// entry. Ticks compare wrap-safe, so the history keeps working across uint overflow.
    /// </summary>
    public sealed class MotorHistory
    {
        private readonly MotorHistoryEntry[] _entries;
        private int _head;
        private int _count;

        public MotorHistory(int capacity)
        {
            if (capacity < 1)
                throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Must be at least 1.");
            _entries = new MotorHistoryEntry[capacity];
        }

        public int Count => _count;

        /// <summary>Tick of the newest entry; 0 when empty.</summary>
        public uint NewestTick => _count > 0 ? _entries[Slot(_count - 1)].Tick : 0u;

        /// <summary>Entry at <paramref name="index"/>, 0 being the oldest.</summary>
        public MotorHistoryEntry this[int index]
        {
            get
            {
                CheckIndex(index);
                return _entries[Slot(index)];
            }
        }

        public void Add(in MotorHistoryEntry entry)
        {
            if (_count == _entries.Length)
            {
                _head = (_head + 1) % _entries.Length;
                _count--;
            }

            _entries[Slot(_count)] = entry;
            _count++;
        }

        public bool TryGet(uint tick, out MotorHistoryEntry entry)
        {
            for (int i = _count - 1; i >= 0; i--)
            {
                if (_entries[Slot(i)].Tick == tick)
                {
                    entry = _entries[Slot(i)];
                    return true;
                }
            }

            entry = default;
            return false;
        }

        /// <summary>Removes every entry up to and including <paramref name="tick"/>.</summary>
        public void DropThrough(uint tick)
        {
            while (_count > 0 && !IsAfter(_entries[_head].Tick, tick))
            {
                _entries[_head] = default;
                _head = (_head + 1) % _entries.Length;
                _count--;
            }
        }

        /// <summary>Rewrites the predicted state of the entry at <paramref name="index"/>.</summary>
        public void SetState(int index, MotorState state)
        {
            CheckIndex(index);
            _entries[Slot(index)].State = state;
        }

        public void Clear()
        {
            Array.Clear(_entries, 0, _entries.Length);
            _head = 0;
            _count = 0;
        }

        /// <summary>
        /// True when tick <paramref name="a"/> comes after <paramref name="b"/>, across uint
        /// wrap: 2 is after 0xFFFFFFFE.
        /// </summary>
        public static bool IsAfter(uint a, uint b) => unchecked((int)(a - b)) > 0;

        private int Slot(int index) => (_head + index) % _entries.Length;

        private void CheckIndex(int index)
        {
            if ((uint)index >= (uint)_count)
                throw new ArgumentOutOfRangeException(nameof(index), index, "0.." + (_count - 1));
        }
    }
}
