/*
 * Maps master-data tables to keyless entity classes and serves each table as an in-memory list.
 * One lazily created context opens the SQLite file read-only. Each table property goes through
 * Table<T>, which queries on first access and keeps the resulting list, so later reads return that
 * same list without a query. OnModelCreating makes every entity keyless and derives snake_case
 * column names from property names, so each class needs only properties matching real columns.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;

namespace PrincessStudioDefinition.Models.Db;

/// <summary>
/// Each class maps only the properties it declares; other columns of the table are not read.
/// </summary>
[Table("unit_data")] public class UnitData { public int UnitId { get; set; } public string UnitName { get; set; } }
[Table("enemy_parameter")] public class EnemyParameter { public int EnemyId { get; set; } public string Name { get; set; } }
[Table("skill_data")] public class SkillData { public int SkillId { get; set; } public string Name { get; set; } }
[Table("experience_team")] public class ExperienceTeam { public int TeamLevel { get; set; } }
[Table("unit_promotion")] public class UnitPromotion { public int UnitId { get; set; } public int PromotionLevel { get; set; } }
[Table("unique_equipment_enhance_data")] public class UniqueEquipmentEnhanceData { public int Rank { get; set; } public int EnhanceLevel { get; set; } }
[Table("unique_equipment_rankup")] public class UniqueEquipmentRankup { public int UniqueEquipRank { get; set; } }
[Table("unit_rarity")] public class UnitRarity { public int UnitId { get; set; } public int Rarity { get; set; } }
[Table("unit_unique_equipment")] public class UnitUniqueEquipment { public int UnitId { get; set; } public int EquipSlot { get; set; } }
[Table("experience_talent_level")] public class ExperienceTalentLevel { public long TalentLevel { get; set; } public int TotalPoint { get; set; } }
[Table("team_skill_node")] public class TeamSkillNode { public long NodeId { get; set; } }

/// <summary>
/// Column names follow the rule in OnModelCreating: PageNum reads page_num, EnhanceLevelId5 reads
/// enhance_level_id_5.
/// </summary>
[Table("talent_skill_node")]
public class TalentSkillNode
{
    public long NodeId { get; set; }
    public int PageNum { get; set; }
    public long PreNode1 { get; set; }
    public long PreNode2 { get; set; }
    public long PreNode3 { get; set; }
    public long EnhanceLevelId1 { get; set; }
    public long EnhanceLevelId2 { get; set; }
    public long EnhanceLevelId3 { get; set; }
    public long EnhanceLevelId4 { get; set; }
    public long EnhanceLevelId5 { get; set; }
}

/// <summary>
/// The game's master data: AssetsFolderPath/master.db, read-only. Each table is read once, at its
/// first use.
/// </summary>
public class MasterDataContext : DbContext
{
    /// <summary>
    /// Created on the first read of Instance and then kept for the process.
    /// </summary>
    private static MasterDataContext instance;
    public static MasterDataContext Instance => instance ??= new MasterDataContext();

    /// <summary>
    /// Built from AssetsFolderPath each time it is read; OnConfiguring reads it when the context is
    /// configured.
    /// </summary>
    public static string DatabasePath => Path.Combine(DearImGuiInjection.DearImGuiInjection.AssetsFolderPath, "master.db");

    /// <summary>
    /// Keyed by entity type; the value is that type's List&lt;T&gt; held as object.
    /// </summary>
    private readonly Dictionary<Type, object> _tables = new();

    /// <summary>
    /// The lock spans lookup and load, so a first read of any table makes other callers wait. The
    /// list is shared: a caller that changes it changes it for every later reader.
    /// </summary>
    private List<T> Table<T>() where T : class
    {
        lock (_tables)
        {
            if (!_tables.TryGetValue(typeof(T), out var table))
                _tables[typeof(T)] = table = Set<T>().AsNoTracking().ToList();
            // The cast holds because the only write stores a List<T> under typeof(T).
            return (List<T>)table;
        }
    }

    public List<UnitData> UnitData => Table<UnitData>();
    public List<EnemyParameter> EnemyParameters => Table<EnemyParameter>();
    public List<SkillData> SkillData => Table<SkillData>();
    public List<ExperienceTeam> experienceTeams => Table<ExperienceTeam>();
    public List<UnitPromotion> UnitPromotions => Table<UnitPromotion>();
    public List<UniqueEquipmentEnhanceData> UniqueEquipmentEnhanceData => Table<UniqueEquipmentEnhanceData>();
    public List<UniqueEquipmentRankup> UniqueEquipmentRankups => Table<UniqueEquipmentRankup>();
    public List<UnitRarity> UnitRarities => Table<UnitRarity>();
    public List<UnitUniqueEquipment> UnitUniqueEquipment => Table<UnitUniqueEquipment>();
    public List<ExperienceTalentLevel> experienceTalentLevels => Table<ExperienceTalentLevel>();
    public List<TalentSkillNode> talentSkillNodes => Table<TalentSkillNode>();
    public List<TeamSkillNode> teamSkillNodes => Table<TeamSkillNode>();

    /// <summary>
    /// Mode=ReadOnly opens the file without write access, so any save through this context fails.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) =>
        optionsBuilder.UseSqlite($"Data Source={DatabasePath};Mode=ReadOnly");

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // There are no DbSet properties, so only the types in this list are in the model; a class
        // left out cannot be queried through Table<T>.
        foreach (var type in new[] { typeof(UnitData), typeof(EnemyParameter), typeof(SkillData), typeof(ExperienceTeam), typeof(UnitPromotion),
                     typeof(UniqueEquipmentEnhanceData), typeof(UniqueEquipmentRankup), typeof(UnitRarity), typeof(UnitUniqueEquipment),
                     typeof(ExperienceTalentLevel), typeof(TalentSkillNode), typeof(TeamSkillNode) })
        {
            // Master tables are read without primary keys; keyless entities are never tracked.
            var entity = modelBuilder.Entity(type).HasNoKey();
            // Columns in the master data's snake_case: PreNode1 is pre_node_1.
            foreach (var property in entity.Metadata.GetProperties())
                property.SetColumnName(Regex.Replace(property.Name, "(?<=[a-z])(?=[A-Z0-9])", "_").ToLowerInvariant());
        }
    }
}
