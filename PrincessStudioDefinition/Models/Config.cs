namespace PrincessStudioDefinition.Models;

/// <summary>What the server holds for a session: battle settings, talents and the characters.</summary>
public class UserConfig
{
    public int ClanBattleId { get; set; }
    public int Lap { get; set; }
    public int Seed { get; set; }
    public int[] EnemyHpRatios { get; set; } = new int[5];
    /// <summary>One level per talent area type, at the type's value minus one.</summary>
    public int[] TalentLevels { get; set; } = new int[5];
    public List<TalentSkillNodeInfo> TalentSkillLastEnhancedPageNodeList { get; set; } = new();
    public TalentSkillNodeInfo TeamSkillLatestNode { get; set; } = new();
    public List<CharacterProto> Characters { get; set; } = new();
}

public class TalentSkillNodeInfo
{
    public long NodeId { get; set; }
    public int EnhanceLevel { get; set; }
}

public class TalentLevelInfo
{
    public int TalentId { get; set; }
    public int TotalPoint { get; set; }
}

/// <summary>One character's properties as the server keeps them.</summary>
public class CharacterProto
{
    public int unit_id { get; set; }
    public long level { get; set; }
    public long rarity { get; set; }
    public long love { get; set; }
    public long promotion { get; set; }
    public string equip { get; set; }
    public long ublevel { get; set; }
    public long s1level { get; set; }
    public long s2level { get; set; }
    public long exlevel { get; set; }
    public long unique_equip_level { get; set; }
    public long unique_equip2_level { get; set; }
}
