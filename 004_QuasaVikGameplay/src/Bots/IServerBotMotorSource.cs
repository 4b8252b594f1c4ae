/*
 * Server-side source giving one bot MotorInput per call for the elapsed deltaTime.
 */
using QuasaVik.Core.Movement;

namespace QuasaVik.Gameplay.Bots
{
    public interface IServerBotMotorSource
    {
        MotorInput ReadServerBotInput(float deltaTime);
    }
}
