using System.ComponentModel;
using System.Text.Json;
using PrincessStudioDefinition.Models.Db;

namespace PrincessStudioDefinition.Utility;

public static class Utils
{
    private static readonly Dictionary<int, string> Names = new();
    private static readonly Dictionary<int, string> SkillNames = new();

    /// <summary>A party unit's or an enemy's name by id, from master data; "???" when it has none.</summary>
    public static string CacheSearchName(int unitId)
    {
        lock (Names)
        {
            if (!Names.TryGetValue(unitId, out var name))
            {
                name = MasterDataContext.Instance.UnitData.FirstOrDefault(u => u.UnitId == unitId)?.UnitName
                       ?? MasterDataContext.Instance.EnemyParameters.FirstOrDefault(e => e.EnemyId == unitId)?.Name
                       ?? "???";
                Names[unitId] = name;
            }
            return name;
        }
    }

    /// <summary>A skill's name by id, from master data; the id itself when it has none.</summary>
    public static string CacheSearchSkillName(int skillId)
    {
        lock (SkillNames)
        {
            if (!SkillNames.TryGetValue(skillId, out var name))
                SkillNames[skillId] = name = MasterDataContext.Instance.SkillData.FirstOrDefault(s => s.SkillId == skillId)?.Name ?? $"{skillId}";
            return name;
        }
    }
}

public static class StringEx
{
    private static string _loadedPath;
    private static Dictionary<string, string> _strings = new();

    /// <summary>The text for key in the string.json at ActionParameterSerializer.Utils.path; the key where there is none.</summary>
    public static string GetLocalizedValue(this string key)
    {
        var path = ActionParameterSerializer.Utils.path;
        if (path != _loadedPath)
        {
            _loadedPath = path;
            try { _strings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new(); }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
            {
                Log.Error($"Error loading {path}: {e.Message}");
                _strings = new();
            }
        }
        return _strings.TryGetValue(key, out var text) ? text : key;
    }
}

public static class EnumExtensions
{
    /// <summary>A value's Description attribute, or its name.</summary>
    public static string GetDescription(this Enum value) =>
        value.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), false)
            .OfType<DescriptionAttribute>().FirstOrDefault()?.Description ?? value.ToString();
}
