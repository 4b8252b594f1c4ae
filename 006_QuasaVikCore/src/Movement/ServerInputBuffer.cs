using System;
using System.Collections.Generic;

namespace QuasaVik.Core.Movement
{
    /// <summary>
    /// Server-side input pacing: per-owner ring of future input ticks, a
    /// simulation debt (owed/credits), bounded catch-up, contiguous repeat-fill
    /// under max lag, safe discard of old overflow, and epoch purge.
    ///
    /// Contract:
    ///  - The start adopts the first contiguous run of a received batch (oldest
    ///    to newest), clamped forward to a caller floor on first contact or
    ///    reconnect: min(FirstForAttempt, latest received). Any suffix of a
    ///    contiguous run is contiguous, so once the start is set it only grows;
    ///    nothing below the start is stored or consumed afterwards
    ///    (Stale/Duplicates stats).
    ///  - Every obligated DequeueForTick simulates from the start whether or not
    ///    input arrived, related to the match's simulation plan, and feeds the
    ///    owed debt the tick itself paired with inputs (align without credit);
    ///    hosted owners may skip real ticks via the owed clamp. A tick either
    ///    uses received input or is paired with a synthetic fill
    ///    (neutral idle, or the last real input with edges stripped under
    ///    channel outage up to the fill-repeat budget). Credit is spent on real
    ///    ticks and tiny gap waits (consecutive real-void ticks up to
    ///    gapWaitTicks without credit); no input is ever simulated twice — pops
    ///    from the ring prevent re-play.
    ///  - Under max lag, a dequeue-cycle output cap keeps the debt bounded;
    ///    forced fills still feed owed (alignment without credit) and
    ///    AcknowledgedTick itself. Backlog above maxBacklog is discarded in
    ///    bounded steps on any real, wait, or forced advance — including when a
    ///    wait/forced call already clipped owed to the gap gate.
    ///  - LastProcessedTick reports the last actually simulated/discarded tick
    ///    and never advances merely because the ring has backlog.
    /// </summary>
    public sealed class ServerInputBuffer
    {
        public const int DefaultCapacity = 32;
        public const int DefaultMaxStepCredits = 4;
        public const int DefaultGapWaitTicks = 2;
        public const int DefaultMaxBacklog = 6;
        public const int DefaultMaxLagTicks = 6;
        public const int DefaultFillRepeatTicks = 3;

        private enum Consumed : byte { None, Simulated, Filled, Forced, Discarded }

        private readonly int _capacity;
        private readonly int _maxStepCredits;
        private readonly int _gapWaitTicks;
        private readonly int _maxBacklog;
        private readonly int _maxLagTicks;
        private readonly int _fillRepeatTicks;

        private readonly bool[] _stored;
        private readonly MotorInput[] _storedInput;
        private readonly uint[] _consumedTick;
        private readonly Consumed[] _consumed;

        private byte _epoch;
        private bool _hasFloor;
        private uint _floorTick;
        private bool _hasStart;
        private bool _hasAck;
        private uint _nextTick;
        private int _count;
        private int _owed;
        private int _clampNext;
        private int _gapTicks;
        private int _consecutiveForced;
        private int _lastDequeueCount;
        private int _ticksSinceLastInput;
        private bool _hasLastInput;
        private MotorInput _lastInput;
        private MotorInputBufferStats _stats;

        public ServerInputBuffer(
            int capacity = DefaultCapacity,
            int maxStepCredits = DefaultMaxStepCredits,
            int gapWaitTicks = DefaultGapWaitTicks,
            int maxBacklog = DefaultMaxBacklog,
            int maxLagTicks = DefaultMaxLagTicks,
            int fillRepeatTicks = DefaultFillRepeatTicks)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Must be at least 1.");
            if (maxStepCredits < 1) throw new ArgumentOutOfRangeException(nameof(maxStepCredits), maxStepCredits, "Must be at least 1.");
            if (gapWaitTicks < 0) throw new ArgumentOutOfRangeException(nameof(gapWaitTicks), gapWaitTicks, "Must not be negative.");
            if (maxBacklog < 0) throw new ArgumentOutOfRangeException(nameof(maxBacklog), maxBacklog, "Must not be negative.");
            if (maxLagTicks < 1) throw new ArgumentOutOfRangeException(nameof(maxLagTicks), maxLagTicks, "Must be at least 1.");
            if (fillRepeatTicks < 0) throw new ArgumentOutOfRangeException(nameof(fillRepeatTicks), fillRepeatTicks, "Must not be negative.");

            _capacity = capacity;
            _maxStepCredits = maxStepCredits;
            _gapWaitTicks = gapWaitTicks;
            _maxBacklog = maxBacklog;
            _maxLagTicks = maxLagTicks;
            _fillRepeatTicks = fillRepeatTicks;

            _stored = new bool[capacity];
            _storedInput = new MotorInput[capacity];
            _consumedTick = new uint[capacity];
            _consumed = new Consumed[capacity];

            Reset(0);
        }

        /// <summary>
        /// Build from validated settings: capacity covers the configured
        /// channel buffer and the lag window plus slack, so far-future packets
        /// are not refused while the owner still has uncleared backlog.
        /// </summary>
        public static ServerInputBuffer FromSettings(Config.MotorSettings settings, int tickRate)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            int maxLag = settings.InputMaxLagTicks(tickRate);
            // Capacity is the larger of the configured buffer and maxLag plus 8. For example, a
            // maxLag of 6 with a 10-tick buffer gives 14.
            int capacity = Math.Max(settings.InputBufferTicks(tickRate), maxLag + 8);
            return new ServerInputBuffer(
                capacity,
                settings.InputBurstSteps(tickRate),
                settings.InputGapWaitTicks(tickRate),
                maxLag,
                maxLag,
                settings.InputFillRepeatTicks(tickRate));
        }

        public byte Epoch => _epoch;
        public bool HasAck => _hasAck;
        /// <summary>
        /// This is one below the next tick to consume. It reads 0 until the first emit or discard,
        /// so 0 is ambiguous; check HasAck.
        /// </summary>
        public uint LastProcessedTick => _hasAck ? _nextTick - 1u : 0u;
        public int Count => _count;
        public int TicksSinceLastInput => _ticksSinceLastInput;
        public MotorInputBufferStats Stats => _stats;

        // Pacing state exposed for deterministic tests.
        public int Owed => _owed;
        public bool HasStart => _hasStart;
        public int LastDequeueCount => _lastDequeueCount;

        public void Reset(byte epoch)
        {
            Reset(epoch, null);
        }

        /// <summary>
        /// A non-null minTick sets the floor that the first accepted batch is clamped forward to.
        /// Clearing the consumed marks also makes earlier ticks count as Stale, not Duplicates.
        /// </summary>
        public void Reset(byte epoch, uint? minTick)
        {
            Array.Clear(_stored, 0, _capacity);
            Array.Clear(_storedInput, 0, _capacity);
            Array.Clear(_consumedTick, 0, _capacity);
            Array.Clear(_consumed, 0, _capacity);

            _epoch = epoch;
            _hasFloor = minTick.HasValue;
            _floorTick = minTick ?? 0u;
            _hasStart = false;
            _hasAck = false;
            _nextTick = 0;
            _count = 0;
            _owed = 0;
            // A value of -1 means no clamp is scheduled, since any real bound is at least 0.
            _clampNext = -1;
            _gapTicks = 0;
            _consecutiveForced = 0;
            _lastDequeueCount = 0;
            _ticksSinceLastInput = 0;
            _hasLastInput = false;
            _lastInput = default;
        }

        /// <summary>
        /// Schedule an absolute bound on queued simulation debt that takes
        /// effect at the top of the next <see cref="DequeueForTick"/>: the
        /// debt the first dequeue after the call may observe is at most
        /// <paramref name="max"/>. Debt already above the bound is clipped now
        /// and again at that dequeue, after it adds its own repayment.
        /// </summary>
        public void ClampOwed(int max)
        {
            // Negative bounds are treated as 0, which also keeps -1 free as the "no clamp"
            // sentinel.
            if (max < 0) max = 0;
            if (_owed > max) _owed = max;
            _clampNext = max;
        }

        /// <param name="epochGrace">True while an owner-epoch input grace is
        /// open (a recently disconnected slot resuming). A mismatched batch
        /// here is the expected lag of a packet already in flight, so it is
        /// tallied as <see cref="MotorInputBufferStats.WrongEpoch"/> with
        /// <see cref="MotorInputBufferStats.WrongEpochOutsideGrace"/> left
        /// untouched. False (the default) outside grace, every mismatch is a
        /// suspected stale-epoch resend: the outside-grace counter is
        /// non-zero, the residual channel-ordering signal.</param>
        public void Enqueue(in MotorInputBatch batch, bool epochGrace = false)
        {
            // A batch from another epoch is dropped whole before any counters besides the epoch
            // stats move.
            if (batch.Epoch != _epoch)
            {
                _stats.WrongEpoch++;
                if (!epochGrace) _stats.WrongEpochOutsideGrace++;
                return;
            }

            // At most 8 entries are read from a batch, whatever Count claims.
            int inputCount = Math.Min((int)batch.Count, MotorInputBatch.Capacity);
            if (inputCount == 0) return;

            if (!_hasStart)
            {
                // Scans from the newest entry toward the oldest and stops at the first tick not
                // before the floor. With no floor, the start is the oldest tick in the batch.
                int start = inputCount - 1;
                while (start >= 0 && _hasFloor && MotorHistory.IsAfter(_floorTick, batch.TickAt(start))) start--;
                // Every tick is older than the floor, so the whole batch counts as stale and no
                // start is set.
                if (start < 0)
                {
                    _stats.Stale += inputCount;
                    return;
                }

                _hasStart = true;
                _nextTick = batch.TickAt(start);
            }

            bool acceptedNewInput = false;
            for (int i = inputCount - 1; i >= 0; i--)
            {
                uint tick = batch.TickAt(i);
                // Wrapping subtraction keeps tick order correct across uint overflow. For example,
                // tick 2 against a next tick of 0xFFFFFFFE gives distance 4.
                int distance = unchecked((int)(tick - _nextTick));
                if (distance < 0)
                {
                    // Only a tick whose ring slot still records it as really simulated counts as a
                    // duplicate. Fills, forced ticks, discards and overwritten slots count as
                    // stale.
                    if (WasSimulated(tick)) _stats.Duplicates++;
                    else _stats.Stale++;
                    continue;
                }

                // Stays inside the ring so two live ticks never share a slot.
                if (distance >= _capacity)
                {
                    _stats.TooFarAhead++;
                    continue;
                }

                int slot = Slot(tick);
                if (_stored[slot])
                {
                    _stats.Duplicates++;
                    continue;
                }

                MotorInputCommand command = batch[i];
                // Malformed commands are still stored after sanitizing, so the tick stays real
                // input rather than becoming a gap.
                if (command.IsMalformed)
                {
                    _stats.Malformed++;
                    command = command.Sanitized();
                }

                _stored[slot] = true;
                _storedInput[slot] = command.ToInput();
                _count++;
                _stats.Accepted++;
                acceptedNewInput = true;
            }

            // Only genuinely new input resets the silence counter; batches that were entirely
            // duplicates or stale do not.
            if (acceptedNewInput)
                _ticksSinceLastInput = 0;
        }

        /// <summary>
        /// Advance simulation debt for one elapsed tick batch and append the
        /// ticks to simulate in order. Returns the number emitted.
        /// </summary>
        public int DequeueForTick(List<MotorBufferedInput> output)
        {
            if (output == null) throw new ArgumentNullException(nameof(output));

            // Saturates rather than wrapping during a very long silence.
            if (_ticksSinceLastInput < int.MaxValue)
                _ticksSinceLastInput++;

            _lastDequeueCount = 0;
            // Before the first accepted batch, no debt builds up, so a late first packet does not
            // trigger a catch-up burst.
            if (!_hasStart) return 0;

            // Debt grows by one per call and is capped at capacity.
            if (_owed < _capacity)
                _owed++;

            // Apply any scheduled absolute debt bound now, before this
            // dequeue spends the debt below.
            if (_clampNext >= 0)
            {
                if (_owed > _clampNext) _owed = _clampNext;
                _clampNext = -1;
            }

            // Per-call output is limited by both debt and the burst credit. For example, with owed
            // 5 and 4 credits, at most 4 ticks go out.
            int allowed = Math.Min(_owed, _maxStepCredits);
            int emitted = 0;
            bool waitedThisCall = false;
            while (allowed > 0)
            {
                int slot = Slot(_nextTick);
                if (_stored[slot])
                {
                    MotorInput input = _storedInput[slot];
                    RemoveStored(slot);
                    Emit(output, in input, Consumed.Simulated);
                    _gapTicks = 0;
                    _consecutiveForced = 0;
                    allowed--;
                    emitted++;
                    continue;
                }

                // With stored input further ahead, the missing tick is a gap. The gap counter
                // moves at most once per call, and after gapWaitTicks the tick is filled.
                if (_count > 0)
                {
                    if (!waitedThisCall)
                    {
                        waitedThisCall = true;
                        _gapTicks++;
                    }

                    if (_gapTicks >= _gapWaitTicks)
                    {
                        MotorInput fill = _hasLastInput ? _lastInput.WithoutEdges() : MotorInput.Idle(0f);
                        Emit(output, in fill, Consumed.Filled);
                        allowed--;
                        emitted++;
                        continue;
                    }
                }
                else
                {
                    // With no backlog there is nothing to wait for, so the gap streak restarts.
                    _gapTicks = 0;
                }

                // Forcing happens only when debt exceeds the lag limit and nothing has been
                // emitted yet in this call, so at most one forced tick goes out per call.
                if (_owed <= _maxLagTicks || emitted > 0) break;

                // Repeats the last input, with edges stripped, for up to fillRepeatTicks forced
                // ticks in a row, then falls back to idle at the last yaw.
                MotorInput forced = _consecutiveForced < _fillRepeatTicks && _hasLastInput
                    ? _lastInput.WithoutEdges()
                    : MotorInput.Idle(_lastInput.Yaw);
                Emit(output, in forced, Consumed.Forced);
                if (_consecutiveForced < int.MaxValue) _consecutiveForced++;
                emitted++;
                break;
            }

            // Runs after every path, including a break, so backlog is trimmed even when no tick
            // was emitted.
            DiscardBacklog();
            _lastDequeueCount = emitted;
            return emitted;
        }

        public void ResetStats()
        {
            _stats = default;
        }

        private void Emit(List<MotorBufferedInput> output, in MotorInput input, Consumed how)
        {
            // Filled is true for both gap fills and forced ticks; only real input reports false.
            output.Add(new MotorBufferedInput { Tick = _nextTick, Input = input, Filled = how != Consumed.Simulated });
            MarkConsumed(_nextTick, how);
            // A fill becomes the last input too, so repeated fills carry the same stripped input
            // forward.
            _lastInput = input;
            _hasLastInput = true;
            _hasAck = true;
            _nextTick++;
            // Debt can go negative only if a clamp left it below what was emitted. The loop bound
            // on allowed prevents that within one call.
            _owed--;
            _stats.Processed++;
            if (how == Consumed.Filled) _stats.Filled++;
            else if (how == Consumed.Forced) _stats.Forced++;
        }

        // Called after every real/wait/forced advance. Backlog above the bound
        // is cleared regardless of owed: a wait/forced step already reduces
        // owed, so gating on owed == 0 would never clear backlog during a
        // prolonged gap.
        private void DiscardBacklog()
        {
            if (_count <= _maxBacklog) return;

            while (_count > _maxBacklog)
            {
                // Walks forward from the next tick, skipping empty gap slots as discarded too,
                // until the stored count is at the bound.
                int slot = Slot(_nextTick);
                if (_stored[slot])
                {
                    // The newest discarded input becomes the base for later repeat fills.
                    _lastInput = _storedInput[slot];
                    _hasLastInput = true;
                    RemoveStored(slot);
                    _stats.Discarded++;
                }

                MarkConsumed(_nextTick, Consumed.Discarded);
                _hasAck = true;
                _nextTick++;
                // Skipped ticks repay debt, but never below zero.
                if (_owed > 0) _owed--;
            }

            // The walk moved past the gap, so the wait restarts.
            _gapTicks = 0;
        }

        private void RemoveStored(int slot)
        {
            _stored[slot] = false;
            _storedInput[slot] = default;
            _count--;
        }

        private void MarkConsumed(uint tick, Consumed how)
        {
            int slot = Slot(tick);
            _consumedTick[slot] = tick;
            _consumed[slot] = how;
        }

        private bool WasSimulated(uint tick)
        {
            int slot = Slot(tick);
            return _consumed[slot] == Consumed.Simulated && _consumedTick[slot] == tick;
        }

        /// <summary>
        /// Modulo on the unsigned tick keeps the slot non-negative, even after the tick wraps.
        /// </summary>
        private int Slot(uint tick) => unchecked((int)(tick % (uint)_capacity));
    }
}
