using ImGuiNET;

namespace PrincessStudio.Overlay.Base;

/// <summary>
/// An overlay window: its menu bar, its own dock space for child windows, its content, then its
/// children, each a window of its own.
/// </summary>
public abstract class Window
{
    public string m_name;
    public Window m_parent;
    public MenuBar menuBar;
    public List<Window> m_children = new();
    public DockSpace m_dockSpace;
    public bool m_isOpened = true;
    private int m_layoutResetFrame = -1;

    /// <summary>A child window's ImGui id is scoped by its parent's name, so its shown name may change.</summary>
    protected Window(string name, Window parent = null)
    {
        m_name = parent == null ? name : $"{name}###{name}{parent.m_name}";
        m_parent = parent;
    }

    public virtual void Show()
    {
        if (!m_isOpened) return;

        var flags = menuBar != null ? ImGuiWindowFlags.MenuBar : ImGuiWindowFlags.None;
        bool visible = ImGui.Begin(m_name, ref m_isOpened, flags);
        if (visible) menuBar?.Show();
        m_dockSpace?.Show(visible ? ImGuiDockNodeFlags.None : ImGuiDockNodeFlags.KeepAliveOnly);
        // The layout is set a frame after the reset, once the docking has been applied, and also
        // while the window is a hidden tab, so that its children dock.
        if (m_layoutResetFrame >= 0 && ImGui.GetFrameCount() > m_layoutResetFrame)
        {
            m_layoutResetFrame = -1;
            SetDefaultLayout();
        }
        if (visible) FillInsideWindow();
        ImGui.End();

        foreach (var child in m_children)
            child.Show();
    }

    protected virtual void FillInsideWindow() { }

    protected virtual void SetDefaultLayout() { }

    /// <summary>Reopens the window and its children, and sets their default layout on the next frame.</summary>
    public void ResetToDefaultLayout()
    {
        m_isOpened = true;
        m_layoutResetFrame = ImGui.GetFrameCount();
        foreach (var child in m_children)
            child.ResetToDefaultLayout();
    }

    protected static string InputText(string label, string value, uint maxLength = 256)
    {
        value ??= "";
        ImGui.InputText(label, ref value, Math.Max(maxLength, (uint)value.Length + 1));
        return value;
    }
}
