/*
 * Byte-backed bot behaviours; BotUtility.Choose returns every one except Idle.
 */
namespace QuasaVik.Gameplay.Bots
{
    public enum BotAction : byte
    {
        Idle = 0,
        Loot = 1,
        Fight = 2,
        Flee = 3,
        Eat = 4,
        Heal = 5,
        AvoidZone = 6,
        Regroup = 7,
        Patrol = 8,
    }
}
