/*
 * Tests the client prediction parts of the motor: stepping MotorSimulation against a flat floor,
 * recording each tick in a MotorHistory ring, reconciling with a server state by replaying stored
 * inputs, and comparing tick numbers across the uint wrap. Predict fills a history and a state
 * array as the owning client would. The reconcile test then hands entries of that array back as
 * the server's answer, so agreement and correction are exact.
 */
using QuasaVik.Core.Config;
using QuasaVik.Core.Movement;
using UnityEngine;

namespace QuasaVik.Core.Tests
{
    public class MotorTests
    {
        /// <summary>An endless floor at y = 0: moves are free above it, clipped onto it below.</summary>
        sealed class FloorWorld : IMotorCollisionWorld
        {
            /// <summary>
            /// A move that would end below y = 0 is cut to the floor and flagged Below. For
            /// example, from y 0.1 a displacement of -0.3 ends at y 0 with Below, while one ending
            /// at y 0.2 comes back unchanged with None.
            /// </summary>
            public MotorMoveResult Move(Vector3 position, Vector3 displacement)
            {
                Vector3 end = position + displacement;
                if (end.y >= 0f) return new MotorMoveResult(end, MotorCollisionFlags.None);
                end.y = 0f;
                return new MotorMoveResult(end, MotorCollisionFlags.Below);
            }

            /// <summary>
            /// The hit distance is the height itself, and the probe succeeds only between 0 and
            /// maxDistance. A point under the floor or above the probe reach is not grounded.
            /// </summary>
            public bool ProbeGround(Vector3 position, float maxDistance, out MotorGroundHit hit)
            {
                hit = new MotorGroundHit { Distance = position.y, Normal = Vector3.up, Point = new Vector3(position.x, 0f, position.z) };
                return position.y >= 0f && position.y <= maxDistance;
            }
        }

        static readonly MotorSettings s_Settings = new MotorSettings();
        static readonly FloorWorld s_World = new FloorWorld();
        /// <summary>
        /// One simulated tick lasts 1/30 s.
        /// </summary>
        const float Dt = 1f / 30f;

        /// <summary>Predicts <paramref name="ticks"/> forward-sprint ticks from the origin, as the owner does.</summary>
        static MotorState Predict(MotorHistory history, uint firstTick, int ticks, out MotorState[] states)
        {
            // The mover starts grounded at the origin, and the test later expects exactly one jump
            // from the press on the third tick.
            MotorState state = MotorState.At(Vector3.zero, 0f);
            state.Grounded = true;
            states = new MotorState[ticks];
            var context = new MotorStepContext(Dt, false, true);
            for (int i = 0; i < ticks; i++)
            {
                // Every tick sprints forward along +z with yaw 0, and tick index 2 adds Jump.
                var input = new MotorInput(new Vector2(0f, 1f), 0f, i == 2 ? MotorButtons.Jump | MotorButtons.Sprint : MotorButtons.Sprint);
                MotorSimulation.Step(ref state, input, context, s_Settings, s_World);
                // unchecked lets the tick number roll over from uint.MaxValue to 0 instead of
                // throwing in a checked build.
                var entry = new MotorHistoryEntry(unchecked(firstTick + (uint)i), input, context, state);
                history.Add(entry);
                states[i] = state;
            }
            return state;
        }

        [Theory]
        [InlineData(100u)]
        [InlineData(uint.MaxValue - 3)] // the acked tick and the replayed ticks straddle the wrap
        public void ReconcileKeepsAgreeingPredictionAndReplaysCorrection(uint firstTick)
        {
            var history = new MotorHistory(64);
            // Ten ticks at 1/30 s cover a third of a second, enough sprinting to pass z = 1.
            MotorState predicted = Predict(history, firstTick, 10, out MotorState[] states);
            Assert.True(predicted.Position.z > 1f);
            Assert.Equal(1, predicted.JumpCount);

            // The server agrees on tick 5: nothing changes, ticks through 5 are dropped.
            uint ack = unchecked(firstTick + 4);
            // The ack is the fifth tick and matches states[4] exactly, so no correction happens.
            // The history drops ticks up to and including the ack, leaving firstTick+5 through +9.
            MotorReconcileResult ok = MotorReconciler.Reconcile(history, ack, states[4], predicted, s_Settings, s_World);
            Assert.False(ok.Corrected);
            Assert.Equal(predicted, ok.State);
            Assert.Equal(5, history.Count);
            Assert.Equal(unchecked(firstTick + 9), history.NewestTick);

            // The server put the mover 1 m aside on tick 7: the three later ticks replay from there.
            MotorState authoritative = states[6];
            authoritative.Position += new Vector3(1f, 0f, 0f);
            // The ack at firstTick+6 leaves ticks +7, +8 and +9 to replay from the shifted state.
            // The floor world has nothing in x, so the replay moves the whole path 1 m sideways
            // and keeps z, and the reported error is that 1 m.
            MotorReconcileResult fixedUp = MotorReconciler.Reconcile(history, unchecked(firstTick + 6), authoritative, predicted, s_Settings, s_World);
            Assert.True(fixedUp.Corrected);
            Assert.Equal(3, fixedUp.Replayed);
            Assert.Equal(1f, fixedUp.PositionError, 4);
            Assert.Equal(predicted.Position.x + 1f, fixedUp.State.Position.x, 4);
            Assert.Equal(predicted.Position.z, fixedUp.State.Position.z, 4);
            // The replayed state is written back into the newest history entry, so a later
            // reconcile starts from the corrected path.
            Assert.Equal(fixedUp.State, history[history.Count - 1].State);

            // An ack the history no longer holds snaps and clears it.
            MotorReconcileResult snapped = MotorReconciler.Reconcile(history, firstTick, states[0], predicted, s_Settings, s_World);
            Assert.True(snapped.Snapped);
            Assert.Equal(0, history.Count);
        }

        [Fact]
        public void HistoryRingDropsOldestAndBatchCarriesNewestFirst()
        {
            // Capacity 4, so the six adds below overflow it by two.
            var history = new MotorHistory(4);
            var context = new MotorStepContext(Dt, false, false);
            MotorState state = default;
            // The loop ends on t != 3, so the increment wraps from uint.MaxValue to 0 and carries
            // on. A t < 3 condition would be false at the start.
            for (uint t = uint.MaxValue - 2; t != 3; t++)
            {
                var input = new MotorInput(Vector2.zero, t % 360, MotorButtons.None);
                history.Add(new MotorHistoryEntry(t, input, context, state));
            }

            // Six ticks into four slots: 0xFFFFFFFF, 0, 1, 2 remain, oldest first.
            Assert.Equal(4, history.Count);
            Assert.Equal(uint.MaxValue, history[0].Tick);
            Assert.Equal(2u, history.NewestTick);
            // uint.MaxValue - 1 was overwritten by the ring, so the lookup fails.
            Assert.False(history.TryGet(uint.MaxValue - 1, out _));
            Assert.True(history.TryGet(0u, out MotorHistoryEntry zero));
            Assert.Equal(0u, zero.Tick);

            // The batch takes the three newest ticks, 2, 1 and 0, with the newest at index 0, so
            // index 2 holds tick 0.
            MotorInputBatch batch = MotorInputBatch.FromHistory(7, history, 3);
            Assert.Equal(3, batch.Count);
            Assert.Equal(2u, batch.NewestTick);
            Assert.Equal(0u, batch.TickAt(2));

            // DropThrough orders ticks across the wrap, so it removes uint.MaxValue and 0 and
            // keeps 1 and 2.
            history.DropThrough(0u);
            Assert.Equal(2, history.Count);
            Assert.Equal(1u, history[0].Tick);
        }

        /// <summary>
        /// IsAfter compares along the wrap: 2 is four ticks after uint.MaxValue - 1, while
        /// uint.MaxValue is four ticks before 3. Equal ticks are not after each other.
        /// </summary>
        [Theory]
        [InlineData(1u, 0u, true)]
        [InlineData(0u, 1u, false)]
        [InlineData(5u, 5u, false)]
        [InlineData(2u, uint.MaxValue - 1, true)]
        [InlineData(uint.MaxValue, 3u, false)]
        public void IsAfterIsWrapSafe(uint a, uint b, bool expected)
        {
            Assert.Equal(expected, MotorHistory.IsAfter(a, b));
        }
    }
}
