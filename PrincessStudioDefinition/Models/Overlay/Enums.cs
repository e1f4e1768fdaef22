/*
 * Names the overlay's windows, popups and menu toggles as enum members; none has an explicit
 * value, so each member's number is its position counting from zero, and reordering them changes
 * those numbers.
 */
namespace PrincessStudioDefinition.Models.Overlay.Enum;

/// <summary>The overlay's windows, popups and menu-bar window toggles, by name.</summary>
public enum PsImGuiWindows
{
    BattleVisualizer,
    AutoUBCLI,
    AutoUBGUI,
    PartyBuffStatusPanel,
    EnemyBuffStatusPanel,
    PartyDebuffStatusPanel,
    EnemyDebuffStatusPanel,
    PartyAttackPatternPanel,
    EnemyAttackPatternPanel,
    Output,
    EditCharacter,
    CharaEditor,
    BattleResult,
    ServerSettings,
    ServerConfigurations,
    DebugPanel,
    StateDetails,
    AutoUB_InputWindow,
    MessageTitle,
    PopupTimeline,
    CsvLogPopup,
    ExcelTimeLine,
    WindowDisplayManager,
    WindowSettings,
    WindowMacroEditor,
}
