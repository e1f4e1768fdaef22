/*
 * BepInEx calls this entry point to start the plugin. It sets up logging, extra text encodings,
 * configuration and Harmony patches, and starts the RPC session. It then builds the overlay and
 * hooks its draw call into DearImGuiInjection's per-frame render.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;

using PrincessStudio.Overlay;
using PrincessStudio.Utility;

using PrincessStudioDefinition;
using PrincessStudioDefinition.Config;
using PrincessStudioDefinition.Controllers;

using System.Text;

namespace PrincessStudio;

/// <summary>
/// The hard dependency means BepInEx loads this plugin only when DearImGuiInjection is present.
/// </summary>
[BepInPlugin("PrincessStudio", "PrincessStudio", "1.0.0")]
[BepInDependency("iDeathHD.DearImGuiInjection", Flags: BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BasePlugin
{   
    public static LocalizationManager LocalizationManager { get; set; }= LocalizationManager.Instance;

    public override void Load() 
    {   
        // Plugin startup logic
        LogInitier.Init(Log);

        // Makes the code-page encodings, which .NET Core lacks by default, available to
        // Encoding.GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        BattleConfigurations.ConfigInitialize(Config);
        new HarmonyLib.Harmony("PrincessStudio").PatchAll(typeof(Plugin).Assembly);
        // Nothing draws until the session has started.
        RpcManager.Start();

        PsImGuiOverlay.InitializeOverlay();
        DearImGuiInjection.DearImGuiInjection.Render += PsImGuiOverlay.PsImGui;

        PrincessStudioDefinition.Log.Info("Plugin PrincessStudio is loaded!");
    }
}
