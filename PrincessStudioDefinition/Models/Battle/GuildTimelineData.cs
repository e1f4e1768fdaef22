/*
 * Holds a party's UB time lists together with the battle data recorded beside them.
 * GuildPlayerGroupData keeps one float list per column and a six-entry selection array.
 * GuildTimelineData wraps it with the name, frame type, party type and seed, which are serialized.
 * The recorded battle dictionaries and damage figures are JsonIgnore, so they exist only in
 * memory. The column-count constructor gives each column an empty list to fill, as ReadExcel does
 * with six, while the long constructor takes the caller's lists and dictionaries as they are.
 */
using System.Text.Json.Serialization;

namespace PrincessStudioDefinition.Models.Battle;

/// <summary>The UB times of a party: one list per column, the party's five units and the boss.</summary>
public class GuildPlayerGroupData
{
    /// <summary>
    /// Outer index is the column, inner list that column's times, unordered until SortUbTimes runs;
    /// a fresh instance has no columns, so indexing one fails until lists are added.
    /// </summary>
    public List<List<float>> UBExecTimeData { get; set; } = new();
    /// <summary>The highlighted entry of each of the six columns.</summary>
    public int[] SelectedUb { get; set; } = new int[6];

    /// <summary>
    /// Sorts each column's times ascending in place, leaving the column order as it is; ReadExcel
    /// calls it only after every cell parsed.
    /// </summary>
    public void SortUbTimes() => UBExecTimeData.ForEach(times => times.Sort());
}

/// <summary>A timeline: what AutoUB runs, and what a battle's export carries.</summary>
public class GuildTimelineData
{
    public GuildTimelineData() { }

    /// <summary>
    /// columns 6 gives six empty lists; zero or a negative count adds none.
    /// </summary>
    public GuildTimelineData(int columns)
    {
        for (int i = 0; i < columns; i++) PlayerGroupData.UBExecTimeData.Add(new());
    }

    /// <summary>
    /// Stores the references without copying, so later changes by the caller show here too;
    /// SelectedUb keeps its default zeros.
    /// </summary>
    public GuildTimelineData(List<List<float>> ubTimes, int randomSeed,
        Dictionary<int, List<UnitStateChangeData>> stateChanges, Dictionary<int, List<UnitAbnormalStateChangeData>> abnormalStates,
        Dictionary<int, List<ValueChangeData>> hp, Dictionary<int, List<ValueChangeData>> tp,
        Dictionary<int, List<SkillExecData>> skillExecs, Dictionary<int, List<PlayerDamageData>> playerDamages,
        Dictionary<int, long> bossDefChanges, Dictionary<int, long> bossMagicDefChanges,
        List<ValueChangeData> clanBattleDamages, List<UnionBurstDetail> unionBurstDetails)
    {
        PlayerGroupData.UBExecTimeData = ubTimes;
        RandomSeed = randomSeed;
        StateChanges = stateChanges;
        AbnormalStates = abnormalStates;
        Hp = hp;
        Tp = tp;
        SkillExecs = skillExecs;
        PlayerDamages = playerDamages;
        BossDefChanges = bossDefChanges;
        BossMagicDefChanges = bossMagicDefChanges;
        ClanBattleDamages = clanBattleDamages;
        UnionBurstDetails = unionBurstDetails;
    }

    public string TimeLineName { get; set; } = "";
    /// <summary>0: times in logical frames; 1: in render frames.</summary>
    public int FrameType { get; set; }
    /// <summary>
    /// No initializer, so null unless assigned.
    /// </summary>
    public string PartyType { get; set; }
    public int RandomSeed { get; set; }
    public GuildPlayerGroupData PlayerGroupData { get; set; } = new();

    /// <summary>
    /// When set, OutputGuildTimeLine writes these times instead of PlayerGroupData's.
    /// </summary>
    [JsonIgnore] public List<List<float>> UnionBurstExecTime { get; set; }
    [JsonIgnore] public int ExpectedDamage { get; set; }
    [JsonIgnore] public int BaseDamage { get; set; }
    [JsonIgnore] public List<UnionBurstDetail> UnionBurstDetails { get; set; }
    /// <summary>
    /// Get-only: only the long constructor assigns these, so after the other constructors they stay
    /// null.
    /// </summary>
    [JsonIgnore] public Dictionary<int, List<UnitStateChangeData>> StateChanges { get; }
    [JsonIgnore] public Dictionary<int, List<UnitAbnormalStateChangeData>> AbnormalStates { get; }
    [JsonIgnore] public Dictionary<int, List<ValueChangeData>> Hp { get; }
    [JsonIgnore] public Dictionary<int, List<ValueChangeData>> Tp { get; }
    [JsonIgnore] public Dictionary<int, List<SkillExecData>> SkillExecs { get; }
    [JsonIgnore] public Dictionary<int, List<PlayerDamageData>> PlayerDamages { get; }
    [JsonIgnore] public Dictionary<int, long> BossDefChanges { get; }
    [JsonIgnore] public Dictionary<int, long> BossMagicDefChanges { get; }
    [JsonIgnore] public List<ValueChangeData> ClanBattleDamages { get; }
}
