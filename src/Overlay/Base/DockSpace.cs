using System.Numerics;
using ImGuiNET;

namespace PrincessStudio.Overlay.Base;

/// <summary>A dock node: the main viewport's, a window's own, or one made by a split.</summary>
public class DockSpace
{
    // imgui_internal.h's ImGuiDockNodeFlags_DockSpace.
    private const ImGuiDockNodeFlags DockSpaceFlag = (ImGuiDockNodeFlags)(1 << 10);

    private readonly string m_name;
    private uint m_id;
    private bool m_isMain;

    public DockSpace(string name)
    {
        m_name = name;
    }

    private DockSpace(uint id)
    {
        m_id = id;
    }

    public uint Id => m_id;

    /// <summary>Submits the dock space over the main viewport; call it once a frame.</summary>
    public static DockSpace GetMainDockSpace() =>
        new(ImGui.DockSpaceOverViewport(ImGui.GetMainViewport(), ImGuiDockNodeFlags.PassthruCentralNode)) { m_isMain = true };

    /// <summary>Submits a window's own dock space; call it inside the window once a frame.</summary>
    public void Show(ImGuiDockNodeFlags flags = ImGuiDockNodeFlags.None)
    {
        m_id = ImGui.GetID(m_name);
        ImGui.DockSpace(m_id, Vector2.Zero, flags);
    }

    /// <summary>Clears the node, to split and dock into it until EndLayout.</summary>
    public void StartLayout()
    {
        var size = m_isMain ? ImGui.GetMainViewport().WorkSize : ImGui.GetContentRegionAvail();
        ImGui.DockBuilderRemoveNode(m_id);
        ImGui.DockBuilderAddNode(m_id, DockSpaceFlag);
        ImGui.DockBuilderSetNodeSize(m_id, size);
    }

    /// <summary>Splits the node: the part towards direction, of ratio's share, and the rest.</summary>
    public (DockSpace, DockSpace) SplitNode(ImGuiDir direction, float ratio)
    {
        ImGui.DockBuilderSplitNode(m_id, direction, ratio, out uint atDirection, out uint opposite);
        return (new DockSpace(atDirection), new DockSpace(opposite));
    }

    public void DockWindow(Window window) => ImGui.DockBuilderDockWindow(window.m_name, m_id);

    public void EndLayout() => ImGui.DockBuilderFinish(m_id);
}
