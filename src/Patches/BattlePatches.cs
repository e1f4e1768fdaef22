using Elements;
using Elements.Battle;
using HarmonyLib;
using PrincessStudioDefinition;
using PrincessStudioDefinition.Config;

namespace PrincessStudio.Patches;

/// <summary>Feeds every entry of the game's battle log to BattleDataProcessor.</summary>
[HarmonyPatch(typeof(BattleLog), nameof(BattleLog.AddLog))]
internal static class BattleLogPatch
{
    private static void Postfix(BattleLog __instance, eBattleLogType logType, long executorId, long targetId, long value1, long value2, long value3) =>
        BattleDataProcessor.OnBattleLog(__instance.BattleManager, logType, executorId, targetId, value1, value2, value3);
}

/// <summary>
/// While AutoUB is on, asks the game each frame for the selected timeline's UBs whose time has
/// come, each once, whatever the order its column holds them in: column i is the party's unit i;
/// the boss's column is not requested. FrameType 0 times are logical frames, 1 render frames; UBs
/// due in the same frame go in the order of their times.
/// </summary>
[HarmonyPatch(typeof(BattleManager), nameof(BattleManager.Update))]
internal static class AutoUBPatch
{
    private static BattleManager s_battle;
    private static HashSet<(int Column, int Index)> s_requested = new();

    private static void Postfix(BattleManager __instance)
    {
        if (!BattleConfigurations.UseAutoUBValue.Get()) return;
        if (__instance != s_battle)
        {
            s_battle = __instance;
            s_requested = new();
        }

        var timelines = BattleConfigurations.TimeLineDataValues.Get();
        int selected = BattleConfigurations.AutoUB_GUISelectedIndexValue.Get();
        if (selected < 0 || selected >= timelines.Count) return;
        var timeline = timelines[selected];
        int frame = timeline.FrameType == 1 ? __instance.FrameCount : BattleDataProcessor.LogicalFrameOf(__instance);
        var times = timeline.PlayerGroupData.UBExecTimeData;

        var due = new List<(float Time, int Column)>();
        for (int column = 0; column < Math.Min(5, Math.Min(times.Count, __instance.UnitList.Count)); column++)
            for (int i = 0; i < times[column].Count; i++)
                if ((int)times[column][i] <= frame && s_requested.Add((column, i)))
                    due.Add((times[column][i], column));

        foreach (var (_, column) in due.OrderBy(ub => ub.Time))
            __instance.RequestUnionBurst(__instance.UnitList[column].UnitId);
    }
}
