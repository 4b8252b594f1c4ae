/*
 * Indexed candidates that SelectVisible scans: it describes each one cheaply first, then runs the
 * sight test only on candidates that pass.
 */
using QuasaVik.Core.Security;
using QuasaVik.Gameplay.Match;

namespace QuasaVik.Gameplay.Bots
{
    internal interface IBotSightCandidates
    {
        int Count { get; }

        bool TryDescribe(int index, out RelevanceTier tier, out DamageVerdict harm, out float planarDistance);

        bool InSight(int index);
    }
}
