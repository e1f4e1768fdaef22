/*
 * Shows, in its own ImGui window, the details of one unit state or one abnormal-state change, and
 * whichever of the two is non-null supplies the unit, label and frames. AddDetails registers a
 * window as a key of PsImGuiOverlay.m_stateDetails with true, and Show marks it false once it is
 * closed. FillInsideWindow draws the frames and, for a unit state with skill data, each action
 * with its damages.
 */
using ImGuiNET;
using PrincessStudio.Overlay.Base;
using PrincessStudioDefinition.Models.Battle;
using PrincessStudioDefinition.Utility;

namespace PrincessStudio.Overlay;

/// <summary>A window with the details of one state clicked in the battle visualizer.</summary>
internal class StateDetails : Window
{
    private readonly UnitStateInputData m_state;
    private readonly UnitAbnormalStateChangeData m_abnormalState;

    /// <summary>
    /// ImGui hides the text after "##" but uses it as the window ID, so two states with the same
    /// unit and label still get separate windows.
    /// </summary>
    private StateDetails(UnitStateInputData state, UnitAbnormalStateChangeData abnormalState)
        : base($"{Utils.CacheSearchName(state?.UnitId ?? abnormalState.UnitId)} {Label(state, abnormalState)}##{state?.GetHashCode() ?? abnormalState.GetHashCode()}StateDetails")
    {
        m_state = state;
        m_abnormalState = abnormalState;
    }

    private static string Label(UnitStateInputData state, UnitAbnormalStateChangeData abnormalState) =>
        state != null ? BattleData.StateLabels[state.Type] : abnormalState.GetDescription();

    /// <summary>Opens a window for the state, unless one is open for it already.</summary>
    public static void AddDetails(UnitStateInputData state, UnitAbnormalStateChangeData abnormalState)
    {
        // Returns early when a window already holds this same pair, so a second click opens no
        // second window.
        if (PsImGuiOverlay.m_stateDetails.Keys.Any(w => w.m_state == state && w.m_abnormalState == abnormalState)) return;
        PsImGuiOverlay.m_stateDetails[new StateDetails(state, abnormalState)] = true;
    }

    public override void Show()
    {
        base.Show();
        // The entry of a closed window is kept with false instead of being removed.
        if (!m_isOpened)
            PsImGuiOverlay.m_stateDetails[this] = false;
    }

    protected override void FillInsideWindow()
    {
        int startRender = m_state?.StartRenderFrameCount ?? m_abnormalState.StartRenderFrameCount;
        int startLogical = m_state?.StartLogicalFrameCount ?? m_abnormalState.StartLogicalFrameCount;
        int endRender = m_state?.EndRenderFrameCount ?? m_abnormalState.EndRenderFrameCount;
        int endLogical = m_state?.EndLogicalFrameCount ?? m_abnormalState.EndLogicalFrameCount;
        ImGui.Text($"{StringEx.GetLocalizedValue("current_state")}：{Label(m_state, m_abnormalState)}");
        ImGui.Text($"{StringEx.GetLocalizedValue("start_time")}：{startRender}/{startLogical}  {StringEx.GetLocalizedValue("end_time")}：{endRender}/{endLogical}");

        // Abnormal-state windows have no skill data, so they stop after the two lines above.
        var skill = m_state?.SkillData;
        if (skill == null) return;
        ImGui.Text($"{StringEx.GetLocalizedValue("skill_name")}：{skill.SkillName}  {StringEx.GetLocalizedValue("skill_id")}：{skill.SkillID}");
        foreach (var action in skill.ActionExecDatas)
        {
            ImGui.Separator();
            // Only the last two digits of the action id are shown; for example, id 100102 is shown
            // as 2.
            ImGui.Text($"[{StringEx.GetLocalizedValue("action")}{action.ActionID % 100}] {action.ActionType} {action.ExecLogicalFrame}/{action.ExecRenderFrameCount}");
            ImGui.Text($"{StringEx.GetLocalizedValue("target")}：{action.GetTarget()}  {action.GetDescribe()}");
            // Critical hits are drawn yellow and others red (RGBA).
            foreach (var damage in action.PlayerDamages)
                ImGui.TextColored(damage.IsCritical ? new(1, 1, 0, 1) : new(1, 0, 0, 1),
                    $"{damage.DealtDamage} ({StringEx.GetLocalizedValue("critical_ratio")} {damage.CriticalRate})");
        }
    }
}
