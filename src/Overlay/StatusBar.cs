/*
 * Draws the debug panel text each frame: the API session id, the count of BattleDataProcessor
 * instances minus one, whether the current battle is running, and the frames of its last received
 * log. With no battle or no logs, the frame and log counts read 0.
 */
using ImGuiNET;
using PrincessStudio.Overlay.Base;
using PrincessStudioDefinition;
using PrincessStudioDefinition.Controllers;

namespace PrincessStudio.Overlay;

/// <summary>The DebugPanel: the session and the current battle's frames.</summary>
internal class StatusBar : Window
{
    public StatusBar(string name, Window parent = null) : base(name, parent) { }

    protected override void FillInsideWindow()
    {
        var battle = BattleDataProcessor.Instance;
        var last = battle?.ReceivedLogList.LastOrDefault();
        ImGui.Text($"Session: {ApiController.Session.SessionId}");
        ImGui.Text($"Battles: {BattleDataProcessor.Instances.Count - 1}  In battle: {battle?.InBattle}");
        ImGui.Text($"Frames: {last?.LogicalFrameCount ?? 0} logical / {last?.RenderFrameCount ?? 0} render, {battle?.ReceivedLogList.Count ?? 0} logs");
    }
}
