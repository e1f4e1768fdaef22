using ImGuiNET;
using PrincessStudioDefinition.Models;
using PrincessStudioDefinition.Models.Battle.UnitCtrl;
using PrincessStudioDefinition.Models.Overlay.Enum;
using PrincessStudio.Overlay.Base;
using System.Numerics;

namespace PrincessStudio.Overlay;

public class MainMenuBar : MenuBar
{
    public MainMenuBar()
    {
        // ResetLayout starts with its state set, unlike the window buttons.
        buttons.Add((BuffParamKind.Label, "ResetLayout"), (false, true, false, null, null));

        // Windows tools and Settings windows activated by menubar
        buttons.Add((BuffParamKind.Label, PsImGuiWindows.WindowDisplayManager.ToString()), (true, false, false, null, null));
        buttons.Add((BuffParamKind.Label, PsImGuiWindows.WindowSettings.ToString()), (true, false, false, null, null));
        buttons.Add((BuffParamKind.Label, PsImGuiWindows.WindowMacroEditor.ToString()), (true, false, false, null, null));
        // Toggles read by the BattleResult and ServerSettings windows.
        buttons.Add((BuffParamKind.Tendency, PsImGuiWindows.BattleResult.ToString()), (true, false, false, null, null));
        buttons.Add((BuffParamKind.IGNORE_UNIT_CHECK_FLAG, PsImGuiWindows.ServerConfigurations.ToString()), (true, false, false, null, null));
    }

    public override void Show()
    {
        Show(true);
    }
}
