using System.Numerics;

namespace PrincessStudioDefinition;

/// <summary>The plug-in's log, as the loader's log source implements it.</summary>
public interface ILog
{
    void Debug(object data);
    void Error(object data);
    void Fatal(object data);
    void Info(object data);
    void Message(object data);
    void Warning(object data);
}

/// <summary>Static log that the plug-in's parts write to once Init has handed it the loader's log.</summary>
public static class Log
{
    private static ILog _log;

    public static void Init(ILog log) => _log = log;

    public static void Debug(object data) => _log?.Debug(data);
    public static void Error(object data) => _log?.Error(data);
    public static void Fatal(object data) => _log?.Fatal(data);
    public static void Info(object data) => _log?.Info(data);
    public static void Message(object data) => _log?.Message(data);
    public static void Warning(object data) => _log?.Warning(data);

    /// <summary>The colour of each eBattleLogType, at the type's value (0 is unused).</summary>
    public static IReadOnlyList<Vector4> Vector4 { get; } = new Vector4[]
    {
        new(1f, 1f, 1f, 1f),          // 0
        new(0.6f, 0.6f, 0.6f, 1f),    // MISS
        new(1f, 0.35f, 0.35f, 1f),    // SET_DAMAGE
        new(0.8f, 0.5f, 1f, 1f),      // SET_ABNORMAL
        new(0.4f, 1f, 0.4f, 1f),      // SET_RECOVERY
        new(1f, 0.85f, 0.3f, 1f),     // SET_BUFF_DEBUFF
        new(0.7f, 0.85f, 1f, 1f),     // SET_STATE
        new(0.85f, 0.63f, 0.85f, 1f), // BUTTON_TAP
        new(0.3f, 0.8f, 1f, 1f),      // SET_ENERGY
        new(1f, 0.6f, 0.2f, 1f),      // DAMAGE_CHARGE
        new(0.9f, 0.9f, 0.5f, 1f),    // GIVE_VALUE_ADDITIONAL
        new(0.9f, 0.7f, 0.5f, 1f),    // GIVE_VALUE_MULTIPLY
        new(0.5f, 1f, 0.8f, 1f),      // WAVE_END_HP
        new(1f, 0.5f, 0.7f, 1f),      // WAVE_END_DAMAGE_AMOUNT
        new(1f, 0.2f, 0.2f, 1f),      // BREAK
    };
}
