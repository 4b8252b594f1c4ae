/*
 * Try-pattern source of one MotorInput for a given avatar.
 */
using QuasaVik.Core.Movement;

namespace QuasaVik.Gameplay.Player
{
    public interface IPlayerInputSource
    {
        bool TryReadInput(PlayerAvatar avatar, out MotorInput input);
    }
}
