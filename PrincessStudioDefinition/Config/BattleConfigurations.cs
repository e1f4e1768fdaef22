using System.Text.Json;
using BepInEx.Configuration;
using PrincessStudioDefinition.Models.Battle;

namespace PrincessStudioDefinition.Config;

/// <summary>
/// One setting in the BepInEx .cfg file, kept there as JSON (a string as it is). Get hands back the
/// held value, so an edit made in place is written by the next Set; each Set writes the file.
/// </summary>
public class ConfigValue<T>
{
    private readonly ConfigEntry<string> _entry;
    private readonly Func<T, T> _check;
    private T _value;

    internal ConfigValue(ConfigFile file, string section, string key, T defaultValue, string description, Func<T, T> check = null)
    {
        _check = check ?? (v => v);
        _entry = file.Bind(section, key, Serialize(defaultValue), description);
        try { _value = typeof(T) == typeof(string) ? (T)(object)_entry.Value : JsonSerializer.Deserialize<T>(_entry.Value); }
        catch (JsonException) { _value = defaultValue; }
    }

    private static string Serialize(T value) => value is string text ? text : JsonSerializer.Serialize(value);

    public T Get() => _value = _check(_value);

    public void Set(T value)
    {
        _value = _check(value);
        _entry.Value = Serialize(_value);
    }
}

public static class BattleConfigurations
{
    public static ConfigValue<List<GuildTimelineData>> TimeLineDataValues { get; private set; }
    public static ConfigValue<int> AutoUB_GUISelectedIndexValue { get; private set; }
    public static ConfigValue<bool> UseAutoUBValue { get; private set; }
    public static ConfigValue<int> LimitTimeValue { get; private set; }
    public static ConfigValue<int[]> MinionValues { get; private set; }
    public static ConfigValue<string> ServerUrlValue { get; private set; }

    /// <summary>A fresh list with one empty timeline, for when none is kept.</summary>
    public static List<GuildTimelineData> TimeLineDataDefault => new() { new GuildTimelineData(6) { TimeLineName = "Default" } };

    public static void ConfigInitialize(ConfigFile config)
    {
        TimeLineDataValues = new(config, "AutoUB", "TimeLineData", TimeLineDataDefault, "The kept timelines.",
            list => list == null || list.Count == 0 ? TimeLineDataDefault : list);
        AutoUB_GUISelectedIndexValue = new(config, "AutoUB", "SelectedIndex", 0, "The selected timeline.");
        UseAutoUBValue = new(config, "AutoUB", "UseAutoUB", false, "Whether AutoUB runs the selected timeline.");
        LimitTimeValue = new(config, "Battle", "LimitTime", 90, "The battle's time limit in seconds.");
        MinionValues = new(config, "Battle", "MinionIds", new int[5], "Five minion unit ids, 0 for none.");
        ServerUrlValue = new(config, "Server", "Url", "http://localhost:5157", "The PrincessStudio server's URL.");
    }
}
