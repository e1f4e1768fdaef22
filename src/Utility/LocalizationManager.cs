/*
 * Builds, on first use, one shared table of localized strings from locale/buttons-cn.json in the
 * assets folder. Lookups return a found flag with either the translation or the key itself.
 */
using System.Text.Json;

using PrincessStudioDefinition;

namespace PrincessStudio.Utility;

public class LocalizationManager
{
    private static LocalizationManager instance;
    private readonly Dictionary<string, string> localizationData;

    private LocalizationManager()
    {
        localizationData = LoadLocalizationData();
    }

    public static LocalizationManager Instance
    {
        get
        {
            instance ??= new LocalizationManager();
            return instance;
        }
    }

    public (bool Status, string Text) GetLocalizedString(string key)
    {
        // This is null when the file holds the JSON literal null.
        if(localizationData is null) 
            return (false, key);
        
        return localizationData.ContainsKey(key) ? (true, localizationData[key]) : (false, key);
    }

    static Dictionary<string, string> LoadLocalizationData()
    {
        string jsonFilePath = Path.Combine(DearImGuiInjection.DearImGuiInjection.AssetsFolderPath, "locale", "buttons-cn.json");
        
        try
        {
            string jsonData = File.ReadAllText(jsonFilePath);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(jsonData);
        }
        catch (Exception ex)
        {
            Log.Error($"Error loading localization data: {ex.Message}");
            return new Dictionary<string, string>();
        }
    }
}
