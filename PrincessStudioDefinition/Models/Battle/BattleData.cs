using PrincessStudioDefinition.Models.Battle.UnitCtrl;
using PrincessStudioDefinition.Utility;

namespace PrincessStudioDefinition.Models.Battle;

public class Label
{
    public string Text { get; set; }
}

/// <summary>What a status panel shows of one unit at a moment of the battle.</summary>
public class UnitStatus
{
    public Label Name { get; } = new();
    public Label Status { get; } = new();
    public Label Tp { get; } = new();
    public Label Hp { get; } = new();
    public List<object> BuffList { get; } = new();
    /// <summary>The kinds the panel's menu bar has on: the buffs and debuffs shown; with none on, all show.</summary>
    public HashSet<BuffParamKind> Filter { get; set; } = new();

    /// <summary>The buffs and debuffs of the kinds on, and every other entry.</summary>
    public IEnumerable<object> BuffListFiltered =>
        Filter.Count == 0 ? BuffList : BuffList.Where(b => b is not BuffData buff || Filter.Contains(buff.Kind));
}

/// <summary>The statuses of one side's units for one panel kind, as of the last Update.</summary>
public class BattleStatus
{
    public enum PanelKind { Buff, Debuff, AttackPattern }

    private readonly bool _party;
    private readonly PanelKind _kind;

    public BattleStatus(bool party, PanelKind kind)
    {
        _party = party;
        _kind = kind;
    }

    public Dictionary<int, UnitStatus> UnitCtrls { get; } = new();

    /// <summary>Reads the current battle's units, in its order, at logical frame time.</summary>
    public void Update(int time)
    {
        var battle = BattleDataProcessor.Instance;
        if (battle == null) return;
        var ids = _party ? battle.PlayerIds : battle.EnemyIds;
        if (!UnitCtrls.Keys.SequenceEqual(ids)) UnitCtrls.Clear();

        foreach (var id in ids)
        {
            var status = UnitCtrls.TryGetValue(id, out var s) ? s : UnitCtrls[id] = new UnitStatus();
            status.Name.Text = Utils.CacheSearchName(id);
            var state = battle.AllUnitStateChangeDic.GetValueOrDefault(id)?.LastOrDefault(c => c.CurrentLogicalFrameCount <= time);
            status.Status.Text = state == null ? "Status" : BattleData.StateLabels[(int)state.ChangStateTo];
            status.Tp.Text = $"TP {ValueAt(battle.AllUnitTPDic, id, time)}";
            status.Hp.Text = $"HP {ValueAt(battle.AllUnitHPDic, id, time)}/{battle.MaxHp.GetValueOrDefault(id)}";

            status.BuffList.Clear();
            var buffs = battle.AllUnitBuffDic.GetValueOrDefault(id)?.Where(b => b.StartLogicalFrameCount <= time && time < b.EndLogicalFrameCount) ?? Enumerable.Empty<BuffData>();
            switch (_kind)
            {
                case PanelKind.Buff:
                    status.BuffList.AddRange(buffs.Where(b => b.Value > 0));
                    break;
                case PanelKind.Debuff:
                    status.BuffList.AddRange(buffs.Where(b => b.Value < 0));
                    status.BuffList.AddRange(battle.AllUnitAbnormalStateInputDic.GetValueOrDefault(id)?
                        .Where(a => a.StartLogicalFrameCount <= time && (time < a.EndLogicalFrameCount || battle.OpenAbnormalStates.Contains(a)))
                        .Select(a => $"{a.GetDescription()} ({a.StartLogicalFrameCount}-{a.EndLogicalFrameCount})") ?? Enumerable.Empty<string>());
                    break;
                case PanelKind.AttackPattern:
                    status.BuffList.AddRange(battle.AllUnitStateChangeDic.GetValueOrDefault(id)?
                        .Where(c => c.CurrentLogicalFrameCount <= time)
                        .Select(c => $"{c.CurrentLogicalFrameCount}: {BattleData.StateLabels[(int)c.ChangStateTo]} {(c.SkillId != 0 ? c.SkillId : "")}") ?? Enumerable.Empty<string>());
                    break;
            }
        }
    }

    private static long ValueAt(Dictionary<int, List<ValueChangeData>> values, int id, int time) =>
        values.GetValueOrDefault(id)?.LastOrDefault(v => v.LogicalFrameCount <= time)?.Value ?? 0;
}

/// <summary>
/// The six status panels' data: Buff* are the party's, read at the battle's time by the panels;
/// Log* are the enemy's, read as each log entry arrives. X: buffs, Y: debuffs and abnormal states,
/// Z: the attack pattern.
/// </summary>
public static class BattleData
{
    /// <summary>The label of each ActionState, at its value.</summary>
    public static readonly string[] StateLabels = { "待机", "普攻", "UB", "技能", "移动", "倒下" };

    public static class BuffBattleStatusX { public static BattleStatus Instance { get; } = new(true, BattleStatus.PanelKind.Buff); }
    public static class BuffBattleStatusY { public static BattleStatus Instance { get; } = new(true, BattleStatus.PanelKind.Debuff); }
    public static class BuffBattleStatusZ { public static BattleStatus Instance { get; } = new(true, BattleStatus.PanelKind.AttackPattern); }
    public static class LogBattleStatusX { public static BattleStatus Instance { get; } = new(false, BattleStatus.PanelKind.Buff); }
    public static class LogBattleStatusY { public static BattleStatus Instance { get; } = new(false, BattleStatus.PanelKind.Debuff); }
    public static class LogBattleStatusZ { public static BattleStatus Instance { get; } = new(false, BattleStatus.PanelKind.AttackPattern); }
}
