/*
 * Supplies a single flag saying whether the current use slows movement.
 */
namespace QuasaVik.Gameplay.Player
{
    public interface IMotorContextSource
    {
        bool UseSlowsMovement { get; }
    }
}
