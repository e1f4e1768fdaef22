/*
 * Turns the game's battle-log callbacks into per-battle timelines for the overlay. OnBattleLog
 * routes each entry to the current instance, opening a new one first when needed. Receive stamps
 * the entry with logical and render frames and appends a CSV line. It then stretches every
 * still-open state to that entry and dispatches on the type to helpers that append to the per-unit
 * dictionaries. Open must run before any Receive: it seeds each unit's HP and TP and splits units
 * into PlayerIds and EnemyIds, which the damage totals and UB columns depend on. After each entry
 * the enemy status panels are refreshed at the newest logical frame.
 */
using System.Text;
using Elements;
using Elements.Battle;
using Elements.Battle.Core;
using PrincessStudioDefinition.Models.Battle;
using PrincessStudioDefinition.Models.Battle.UnitCtrl;
using PrincessStudioDefinition.Utility;
using UnityEngine;

namespace PrincessStudioDefinition;

/// <summary>
/// One battle, derived from the game's battle-log entries as they arrive and from the battle's
/// state read at that moment. An entry that arrives while no battle runs, or from another battle
/// (after a retire, say), opens the next one; WAVE_END_DAMAGE_AMOUNT ends it. Instances[0] is the
/// empty one the overlay starts with.
/// </summary>
public class BattleDataProcessor
{
    /// <summary>
    /// The battle that entries go to; after End it stays current until the next entry replaces it.
    /// </summary>
    public static BattleDataProcessor Instance { get; set; }
    /// <summary>
    /// Every battle seen, in the order opened; this class only ever adds to it.
    /// </summary>
    public static List<BattleDataProcessor> Instances { get; } = new();
    public static (bool Enabled, int InstanceCount) BackgroundMode { get; set; }

    /// <summary>
    /// Seeds the list with an instance that never ran Open, so InBattle is false and the first
    /// logged entry replaces it.
    /// </summary>
    static BattleDataProcessor()
    {
        Instance = new BattleDataProcessor();
        Instances.Add(Instance);
    }

    public DateTime Timestamp { get; private set; } = DateTime.UtcNow;
    public int RandomSeed { get; private set; }
    public bool InBattle { get; private set; }
    /// <summary>
    /// Stays 90 until Open reads the time limit from localization; End uses it to place the end of
    /// abnormal states that never ended.
    /// </summary>
    public int LimitTime { get; private set; } = 90;
    public List<int> PlayerIds { get; } = new();
    public List<int> EnemyIds { get; } = new();
    /// <summary>
    /// The first enemy's id, or 0 with no enemies; AddBuff compares against it to fill the boss DEF
    /// dictionaries.
    /// </summary>
    public int EnemyUnitid { get; private set; }
    public string EnemyDes { get; private set; } = "";

    public List<LogData> ReceivedLogList { get; } = new();
    public bool ScrollToBottom { get; set; }
    private readonly StringBuilder _csvLog = new();
    /// <summary>One line an entry: type, logical frame, executor, target, value1-3, render frame.</summary>
    public string CsvLog => _csvLog.ToString();

    public Dictionary<int, List<UnitStateInputData>> AllUnitStateInputDic { get; } = new();
    public Dictionary<int, List<UnitAbnormalStateChangeData>> AllUnitAbnormalStateInputDic { get; } = new();
    /// <summary>
    /// The same dictionary as AllUnitAbnormalStateInputDic under a second name, not a copy.
    /// </summary>
    public Dictionary<int, List<UnitAbnormalStateChangeData>> AllUnitAbnormalStateDic => AllUnitAbnormalStateInputDic;
    public Dictionary<int, List<UnitStateChangeData>> AllUnitStateChangeDic { get; } = new();
    public Dictionary<int, List<SkillExecData>> AllUnitSkillExecDic { get; } = new();
    public Dictionary<int, List<ValueChangeData>> AllUnitHPDic { get; } = new();
    public Dictionary<int, List<ValueChangeData>> AllUnitTPDic { get; } = new();
    public Dictionary<int, List<BuffData>> AllUnitBuffDic { get; } = new();
    public Dictionary<int, List<PlayerDamageData>> PlayerUnitDamageDic { get; } = new();
    /// <summary>The boss's DEF and magic DEF changes, by the logical frame they began at.</summary>
    public Dictionary<int, long> BossDefChangeDic { get; } = new();
    public Dictionary<int, long> BossMgcDefChangeDic { get; } = new();
    /// <summary>The party's damage so far, after each hit.</summary>
    public List<ValueChangeData> ClanBattleDamageList { get; } = new();
    public Dictionary<int, long> MaxHp { get; } = new();
    // States and abnormal states not ended yet: they reach the newest entry's frames.
    private readonly Dictionary<int, UnitStateInputData> _openStates = new();
    private readonly List<UnitAbnormalStateChangeData> _openAbnormalStates = new();
    /// <summary>The abnormal states still in effect: they end later than the newest entry.</summary>
    public IReadOnlyList<UnitAbnormalStateChangeData> OpenAbnormalStates => _openAbnormalStates;

    public long TotalDealtDamage { get; private set; }
    public long TotalCriticalDamage { get; private set; }
    public long TotalExpectedDamage { get; private set; }

    /// <summary>
    /// Six lists are made up front so a column index can be used without creating lists.
    /// </summary>
    private readonly List<List<float>> _ubTimes = Enumerable.Range(0, 6).Select(_ => new List<float>()).ToList();
    private readonly List<List<float>> _ubTimesReal = Enumerable.Range(0, 6).Select(_ => new List<float>()).ToList();
    /// <summary>
    /// UB times of the party's five units (PlayerIds order) and the boss, in logical frames: a copy,
    /// which the caller may keep and change.
    /// </summary>
    public List<List<float>> UbTimes => _ubTimes.Select(times => times.ToList()).ToList();
    /// <summary>The same UBs in render frames, a copy too.</summary>
    public List<List<float>> UbTimesReal => _ubTimesReal.Select(times => times.ToList()).ToList();

    /// <summary>
    /// Called for each entry the game logs; opens a battle when none runs or the entry is another
    /// battle's, which ends the one before where its log stopped.
    /// </summary>
    public static void OnBattleLog(BattleManager battle, eBattleLogType logType, long executorId, long targetId, long value1, long value2, long value3)
    {
        // Another battle is recognised only by a different BattleManager reference. An instance
        // ended by WAVE_END_DAMAGE_AMOUNT fails the InBattle test, so the entry after it opens a
        // fresh one.
        if (Instance == null || !Instance.InBattle || Instance._battle != battle)
        {
            // On an instance that has already ended, End only clears lists that are already empty.
            Instance?.End();
            Instance = new BattleDataProcessor();
            Instance.Open(battle);
            Instances.Add(Instance);
        }
        // Unit ids arrive as long and are narrowed to int here.
        Instance.Receive(battle, logType, (int)executorId, (int)targetId, value1, value2, value3);
        // ReceivedLogList holds this entry by now, because Receive adds one for every type; only
        // the enemy panels are refreshed here.
        BattleData.LogBattleStatusX.Instance.Update(Instance.ReceivedLogList[^1].LogicalFrameCount);
        BattleData.LogBattleStatusY.Instance.Update(Instance.ReceivedLogList[^1].LogicalFrameCount);
        BattleData.LogBattleStatusZ.Instance.Update(Instance.ReceivedLogList[^1].LogicalFrameCount);
    }

    /// <summary>The logical frame of the battle's remaining time, as the status panels compute it.</summary>
    public static int LogicalFrameOf(BattleManager battle) =>
        Mathf.RoundToInt((int.Parse(Localization.dictionary["time_limit"][0]) - battle.TimeLimit) * 60);

    private BattleManager _battle;

    private void Open(BattleManager battle)
    {
        _battle = battle;
        InBattle = true;
        Timestamp = DateTime.UtcNow;
        RandomSeed = battle.RandomSeed;
        LimitTime = int.Parse(Localization.dictionary["time_limit"][0]);
        // Units are taken from UnitList first, then from EnemyList; a unit found in UnitList is
        // filed as a player.
        foreach (var unit in battle.UnitList.Concat(battle.EnemyList))
        {
            (battle.UnitList.Contains(unit) ? PlayerIds : EnemyIds).Add(unit.UnitId);
            MaxHp[unit.UnitId] = unit.MaxHp;
            AllUnitStateInputDic[unit.UnitId] = new();
            // HP and TP lists start with the starting value at frame 0, so Last and the panels
            // have a base before any entry changes them.
            AllUnitHPDic[unit.UnitId] = new() { new() { Value = unit.Hp } };
            AllUnitTPDic[unit.UnitId] = new() { new() { Value = unit.Energy } };
        }
        EnemyUnitid = EnemyIds.FirstOrDefault();
        EnemyDes = Utils.CacheSearchName(EnemyUnitid);
        // Only the enemy's state-change list is made here; other units get theirs on their first
        // SET_STATE through ListOf.
        AllUnitStateChangeDic[EnemyUnitid] = new();
    }

    private void Receive(BattleManager battle, eBattleLogType logType, int executor, int target, long value1, long value2, long value3)
    {
        // For example, a time limit of 90 with battle.TimeLimit at 85.5 gives (90 - 85.5) * 60 =
        // 270.
        int logical = LogicalFrameOf(battle);
        int render = battle.FrameCount;
        var log = new LogData
        {
            LogType = (int)logType, SourceUnitID = executor, LogicalFrameCount = logical, RenderFrameCount = render,
        };
        // The CSV line is written before any handling, so entries of unknown types appear in it
        // too.
        _csvLog.Append($"{(int)logType},{logical},{executor},{target},{value1},{value2},{value3},{render}\n");
        // Every open state is stretched to this entry before the switch. A unit's previous state
        // therefore ends exactly where a new SET_STATE starts, and an abnormal state switched off
        // here ends at this entry.
        foreach (var open in _openStates.Values)
            (open.EndLogicalFrameCount, open.EndRenderFrameCount) = (logical, render);
        foreach (var open in _openAbnormalStates)
            (open.EndLogicalFrameCount, open.EndRenderFrameCount) = (logical, render);

        switch (logType)
        {
            case eBattleLogType.SET_STATE:
                // value1 carries the ActionState and value2 the skill id.
                ChangeState(executor, (ActionState)value1, (int)value2, logical, render);
                log.Description = $"{Utils.CacheSearchName(executor)}: {BattleData.StateLabels[value1]} {(value2 != 0 ? value2 : "")}";
                break;
            case eBattleLogType.SET_DAMAGE:
                var damage = AddDamage(executor, target, value1, value2, value3, logical, render);
                log.Description = $"{Utils.CacheSearchName(executor)} -> {Utils.CacheSearchName(target)}: {value1}{(damage.IsCritical ? " (critical)" : "")}";
                break;
            case eBattleLogType.MISS:
                AddAction(executor, target, "Miss", logical, render);
                log.Description = $"{Utils.CacheSearchName(executor)} -> {Utils.CacheSearchName(target)}: miss";
                break;
            case eBattleLogType.SET_RECOVERY:
                // New HP is the last value plus value1, capped at MaxHp; a unit without a MaxHp
                // entry is uncapped and starts from 0 if it has no history. For example, last 800,
                // MaxHp 1000, +300 gives 1000.
                SetValue(AllUnitHPDic, target, Math.Min(Last(AllUnitHPDic, target) + value1, MaxHp.GetValueOrDefault(target, long.MaxValue)), logical, render);
                log.Description = $"{Utils.CacheSearchName(target)}: +{value1} HP";
                break;
            case eBattleLogType.SET_ENERGY:
                // value1 is recorded as the executor's TP itself, not as a change.
                SetValue(AllUnitTPDic, executor, value1, logical, render);
                log.Description = $"{Utils.CacheSearchName(executor)}: TP {value1}";
                break;
            case eBattleLogType.SET_ABNORMAL:
                // A nonzero value2 switches the state on and zero switches it off.
                SetAbnormal(target, (eAbnormalState)value1, value2 != 0, logical, render);
                log.Description = $"{Utils.CacheSearchName(target)}: {((eAbnormalState)value1).GetDescription()} {(value2 != 0 ? "on" : "off")}";
                break;
            case eBattleLogType.SET_BUFF_DEBUFF:
                // value2 is the signed amount and value3 the duration in logical frames.
                AddBuff(target, (BuffParamKind)value1, value2, (int)value3, logical);
                log.Description = $"{Utils.CacheSearchName(target)}: {(BuffParamKind)value1} {value2:+#;-#;0} for {value3}";
                break;
            case eBattleLogType.BUTTON_TAP:
                // A tap by a unit outside PlayerIds is described in the log but not recorded in UB
                // times.
                int column = PlayerIds.IndexOf(executor);
                if (column >= 0)
                {
                    _ubTimes[column].Add(logical);
                    _ubTimesReal[column].Add(render);
                }
                log.Description = $"{Utils.CacheSearchName(executor)}: UB";
                break;
            case eBattleLogType.WAVE_END_HP:
                SetValue(AllUnitHPDic, executor, value1, logical, render);
                log.Description = $"{Utils.CacheSearchName(executor)}: {value1} HP at the end";
                break;
            case eBattleLogType.WAVE_END_DAMAGE_AMOUNT:
                log.Description = $"{Utils.CacheSearchName(executor)}: {value1} damage in all";
                // End runs before this entry is added, so it still appears in the list; later
                // entries open a new battle.
                End();
                break;
            default:
                log.Description = $"{Utils.CacheSearchName(executor)} -> {Utils.CacheSearchName(target)}: {value1} {value2} {value3}";
                break;
        }

        // Added after the switch so that Description is filled in.
        ReceivedLogList.Add(log);
        ScrollToBottom = true;
    }

    private void ChangeState(int unit, ActionState state, int skillId, int logical, int render)
    {
        var states = ListOf(AllUnitStateInputDic, unit);

        SkillExecData skill = null;
        // Only these three states make a SkillExecData; any other state leaves SkillData null, so
        // actions logged during it count as additional.
        if (state is ActionState.Attack or ActionState.Skill or ActionState.UnionBurst)
        {
            skill = new SkillExecData
            {
                SkillID = skillId, Unitid = unit, UnitName = Utils.CacheSearchName(unit),
                SkillName = Utils.CacheSearchSkillName(skillId), CurrentSkillState = state,
            };
            ListOf(AllUnitSkillExecDic, unit).Add(skill);
        }

        // Replaces the unit's open state; the one replaced keeps the end frames Receive has just
        // given it. The new one starts and ends at this frame until later entries stretch it.
        states.Add(_openStates[unit] = new UnitStateInputData
        {
            UnitId = unit, Type = (int)state, SkillID = skillId, SkillData = skill,
            StartLogicalFrameCount = logical, StartRenderFrameCount = render,
            EndLogicalFrameCount = logical, EndRenderFrameCount = render,
        });
        ListOf(AllUnitStateChangeDic, unit)
            .Add(new UnitStateChangeData { ChangStateTo = state, SkillId = skillId, CurrentLogicalFrameCount = logical, CurrentRenderFrameCount = render });
    }

    /// <summary>The action joins the skill its unit is running, or the last one as an additional action.</summary>
    private ActionExecData AddAction(int executor, int target, string type, int logical, int render)
    {
        var states = AllUnitStateInputDic.GetValueOrDefault(executor);
        var current = states?.LastOrDefault();
        // If the unit's newest state has no skill, the action falls back to its latest skill and
        // is flagged Additional; with no skill at all it is returned but stored in no skill.
        var skill = current?.SkillData ?? AllUnitSkillExecDic.GetValueOrDefault(executor)?.LastOrDefault();
        var action = new ActionExecData
        {
            ActionType = type, TargetId = target, ExecLogicalFrame = logical, ExecRenderFrameCount = render,
            Additional = current?.SkillData == null,
        };
        if (skill != null)
        {
            // Numbers a skill's actions from 1, for example skill 1001 with two actions already
            // gets 100103.
            action.ActionID = skill.SkillID * 100 + skill.ActionExecDatas.Count + 1;
            skill.ActionExecDatas.Add(action);
        }
        return action;
    }

    private PlayerDamageData AddDamage(int executor, int target, long damage, long criticalRate, long critical, int logical, int render)
    {
        // A critical deals twice the damage, or four times with doubled critical damage.
        long multiplier = critical == 2 ? 4 : critical == 1 ? 2 : 1;
        // Integer division keeps any remainder in CriticalDamage: 1001 dealt with critical 1 gives
        // base 500 and CriticalDamage 501.
        long baseDamage = damage / multiplier;
        // value2 is read in thousandths, so 250 becomes 0.25.
        float rate = criticalRate / 1000f;
        // ExpectedDamage is base × (1 + rate × (m − 1)), with m 4 when doubled and 2 otherwise.
        // For example, at rate 0.25 a critical 1000 (base 500) expects 625, and a non-critical
        // 1000 expects 1250.
        var data = new PlayerDamageData
        {
            Source = executor, Target = target, LogicalFrameCount = logical,
            DealtDamage = damage, IsCritical = critical != 0, CriticalRate = rate, CriticalDamageRateDoubled = critical == 2,
            CriticalDamage = damage - baseDamage,
            ExpectedDamage = (long)Math.Round(baseDamage * (1 + rate * ((critical == 2 ? 4 : 2) - 1))),
        };
        // The hit hangs on a new Damage action, so the skill view lists it with its target.
        AddAction(executor, target, "Damage", logical, render).PlayerDamages.Add(data);
        // HP drops by the dealt damage and never goes below 0.
        SetValue(AllUnitHPDic, target, Math.Max(Last(AllUnitHPDic, target) - damage, 0), logical, render);

        // Only the party's hits count toward the totals and ClanBattleDamageList; enemy hits still
        // lower HP and join skills.
        if (PlayerIds.Contains(executor))
        {
            ListOf(PlayerUnitDamageDic, executor).Add(data);
            TotalDealtDamage += damage;
            TotalCriticalDamage += data.CriticalDamage;
            TotalExpectedDamage += data.ExpectedDamage;
            // Stores the running total after this hit, not the hit itself.
            ClanBattleDamageList.Add(new ValueChangeData { LogicalFrameCount = logical, RenderFrameCount = render, Value = TotalDealtDamage });
        }
        return data;
    }

    private void SetAbnormal(int unit, eAbnormalState state, bool begins, int logical, int render)
    {
        // The unit's list is created here even when this call adds nothing.
        var list = ListOf(AllUnitAbnormalStateInputDic, unit);
        // At most one open record per unit and state exists, so this finds that record or nothing.
        var open = _openAbnormalStates.Find(a => a.UnitId == unit && a.State == state);
        // A repeated switch-on while the state is open is ignored, and so is a switch-off with
        // nothing open.
        if (begins && open == null)
        {
            var data = new UnitAbnormalStateChangeData
            {
                UnitId = unit, State = state, StartLogicalFrameCount = logical, StartRenderFrameCount = render,
                EndLogicalFrameCount = logical, EndRenderFrameCount = render,
            };
            list.Add(data);
            _openAbnormalStates.Add(data);
        }
        else if (!begins && open != null)
        {
            // Removing it stops the stretching; its end frames are already this entry's, set in
            // Receive.
            _openAbnormalStates.Remove(open);
        }
    }

    private void AddBuff(int unit, BuffParamKind kind, long value, int duration, int logical)
    {
        // For example, start 300 with duration 600 ends at 900, and the panels show it for frames
        // 300 through 899.
        ListOf(AllUnitBuffDic, unit).Add(new BuffData
        {
            UnitId = unit, Kind = kind, Value = value, StartLogicalFrameCount = logical, EndLogicalFrameCount = logical + duration,
        });
        // Two changes at the same frame keep only the later value.
        if (unit == EnemyUnitid && kind == BuffParamKind.DEF) BossDefChangeDic[logical] = value;
        if (unit == EnemyUnitid && kind == BuffParamKind.MAGIC_DEF) BossMgcDefChangeDic[logical] = value;
    }

    /// <summary>The unit's list in values, made on its first use.</summary>
    private static List<T> ListOf<T>(Dictionary<int, List<T>> values, int unit) =>
        values.TryGetValue(unit, out var list) ? list : values[unit] = new();

    /// <summary>
    /// Returns 0 for a unit with no history, which recovery and damage then start from.
    /// </summary>
    private static long Last(Dictionary<int, List<ValueChangeData>> values, int unit) =>
        values.TryGetValue(unit, out var list) && list.Count > 0 ? list[^1].Value : 0;

    /// <summary>
    /// Always appends, never replaces; readers take the newest value at or before a frame.
    /// </summary>
    private static void SetValue(Dictionary<int, List<ValueChangeData>> values, int unit, long value, int logical, int render) =>
        ListOf(values, unit)
            .Add(new ValueChangeData { LogicalFrameCount = logical, RenderFrameCount = render, Value = value });

    /// <summary>
    /// Ends the battle: states still open end here; abnormal states that never ended last to the
    /// end of the timeline (the time limit in logical frames).
    /// </summary>
    private void End()
    {
        InBattle = false;
        // Open states keep the end frames of the last entry.
        _openStates.Clear();
        // With a 90-second limit this is 5400. The render end frames stay at the last entry.
        foreach (var state in _openAbnormalStates)
            state.EndLogicalFrameCount = LimitTime * 60;
        _openAbnormalStates.Clear();
    }
}
