using Elements.Battle;
using Elements.Battle.Core;
using PrincessStudioDefinition.Models.Battle.UnitCtrl;
using PrincessStudioDefinition.Utility;

namespace PrincessStudioDefinition.Models.Battle;

/// <summary>One entry of the game's battle log, with the frames it was written at.</summary>
public class LogData
{
    public int LogType { get; set; }
    public int SourceUnitID { get; set; }
    public int LogicalFrameCount { get; set; }
    public int RenderFrameCount { get; set; }
    public string Description { get; set; }
}

/// <summary>A unit's action state over an interval; Type is the ActionState, an index of StateLabels.</summary>
public class UnitStateInputData
{
    public int UnitId { get; set; }
    public int Type { get; set; }
    public int SkillID { get; set; }
    public int StartLogicalFrameCount { get; set; }
    public int EndLogicalFrameCount { get; set; }
    public int StartRenderFrameCount { get; set; }
    public int EndRenderFrameCount { get; set; }
    public SkillExecData SkillData { get; set; }
}

/// <summary>A unit's abnormal state over an interval.</summary>
public class UnitAbnormalStateChangeData
{
    public int UnitId { get; set; }
    public eAbnormalState State { get; set; }
    public int StartLogicalFrameCount { get; set; }
    public int EndLogicalFrameCount { get; set; }
    public int StartRenderFrameCount { get; set; }
    public int EndRenderFrameCount { get; set; }

    public string GetDescription() => State.GetDescription();
}

/// <summary>An abnormal state that lasts to the timeline's end, and the row it was drawn in.</summary>
public class ToEndAbnormalState
{
    public ToEndAbnormalState(UnitAbnormalStateChangeData changeData, int position)
    {
        ChangeData = changeData;
        Position = position;
    }

    public UnitAbnormalStateChangeData ChangeData { get; }
    public int Position { get; }
}

/// <summary>The moment a unit's action state changed.</summary>
public class UnitStateChangeData
{
    public ActionState ChangStateTo { get; set; }
    public int SkillId { get; set; }
    public int CurrentLogicalFrameCount { get; set; }
    public int CurrentRenderFrameCount { get; set; }
}

/// <summary>A skill (attack, skill or UB) as it ran: the actions it executed and what they dealt.</summary>
public class SkillExecData
{
    public int SkillID { get; set; }
    public int Unitid { get; set; }
    public string UnitName { get; set; }
    public string SkillName { get; set; }
    public ActionState CurrentSkillState { get; set; }
    public List<ActionExecData> ActionExecDatas { get; } = new();
}

public class ActionExecData
{
    public int ActionID { get; set; }
    public string ActionType { get; set; }
    public int TargetId { get; set; }
    public int ExecLogicalFrame { get; set; }
    public int ExecRenderFrameCount { get; set; }
    /// <summary>Logged while its unit was in no action of its own (damage over time, say).</summary>
    public bool Additional { get; set; }
    public List<PlayerDamageData> PlayerDamages { get; } = new();

    public string GetTarget() => Utils.CacheSearchName(TargetId);

    public string GetDescribe() => PlayerDamages.Count == 0
        ? ActionType
        : $"{ActionType} {string.Join(", ", PlayerDamages.Select(d => d.DealtDamage))}";
}

/// <summary>One hit: what it dealt, whether it was critical, and what it would deal on average.</summary>
public class PlayerDamageData
{
    public int Source { get; set; }
    public int Target { get; set; }
    public int LogicalFrameCount { get; set; }
    public long DealtDamage { get; set; }
    public bool IsCritical { get; set; }
    public float CriticalRate { get; set; }
    public bool CriticalDamageRateDoubled { get; set; }
    /// <summary>The part of DealtDamage that the critical added.</summary>
    public long CriticalDamage { get; set; }
    /// <summary>The hit's damage without a critical, times the average critical gain.</summary>
    public long ExpectedDamage { get; set; }
}

/// <summary>A buff or debuff (Value below 0) on a unit over an interval.</summary>
public class BuffData
{
    public int UnitId { get; set; }
    public BuffParamKind Kind { get; set; }
    public long Value { get; set; }
    public int StartLogicalFrameCount { get; set; }
    public int EndLogicalFrameCount { get; set; }

    public override string ToString() => $"{Kind} {Value:+#;-#;0} ({StartLogicalFrameCount}-{EndLogicalFrameCount})";
}

/// <summary>A value (HP, TP, damage so far) from a frame on.</summary>
public class ValueChangeData
{
    public int LogicalFrameCount { get; set; }
    public int RenderFrameCount { get; set; }
    public long Value { get; set; }
}

/// <summary>One UB of an exported timeline.</summary>
public class UnionBurstDetail
{
    public int Unitid { get; set; }
    public int UnionBurstTime { get; set; }
    public float Sorting { get; set; }
    public int Damage { get; set; }
    public bool Critical { get; set; }
    public bool IsBossUnionBurst { get; set; }
}
