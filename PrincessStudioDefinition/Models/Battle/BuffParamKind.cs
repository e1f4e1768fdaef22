namespace PrincessStudioDefinition.Models.Battle.UnitCtrl;

/// <summary>
/// The game's buff kinds (ATK to MAGIC_CRITICAL_DAMAGE_RATE, NUM, NONE), and the kinds the menu
/// bars use as the first half of a button's key.
/// </summary>
public enum BuffParamKind
{
    ATK = 1,
    DEF = 2,
    MAGIC_STR = 3,
    MAGIC_DEF = 4,
    DODGE = 5,
    PHYSICAL_CRITICAL = 6,
    MAGIC_CRITICAL = 7,
    ENERGY_RECOVER_RATE = 8,
    LIFE_STEAL = 9,
    MOVE_SPEED = 10,
    PHYSICAL_CRITICAL_DAMAGE_RATE = 11,
    MAGIC_CRITICAL_DAMAGE_RATE = 12,
    NUM = 13,
    NONE = 14,
    Label = 100,
    CrashPower,
    Gauge,
    Character,
    Unit,
    Tendency,
    IGNORE_UNIT_CHECK_FLAG,
}
