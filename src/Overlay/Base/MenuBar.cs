using ImGuiNET;
using PrincessStudioDefinition.Models.Battle.UnitCtrl;

namespace PrincessStudio.Overlay.Base;

/// <summary>
/// A menu bar of buttons keyed by (kind, key). A click flips the button's state and runs its
/// OnClick: a toggle (effect) stays lit while on, a press is read and cleared by its caller. A
/// hide button shows as a check item rather than a button. The text, when set, replaces the key
/// as the label.
/// </summary>
public abstract class MenuBar
{
    public string identifier;

    public Dictionary<(BuffParamKind Kind, string Key), (bool effect, bool state, bool hide, Action OnClick, string text)> buttons = new();

    public virtual void Show() => Show(false);

    /// <summary>Draws the buttons in the window's menu bar, or in the main menu bar.</summary>
    public void Show(bool mainMenuBar)
    {
        if (!(mainMenuBar ? ImGui.BeginMainMenuBar() : ImGui.BeginMenuBar())) return;

        foreach (var (key, value) in buttons.ToList())
        {
            string label = $"{value.text ?? key.Key}##{key.Kind}{key.Key}";
            bool clicked;
            if (value.hide)
            {
                clicked = ImGui.MenuItem(label, null, value.state);
            }
            else if (value.effect && value.state)
            {
                ImGui.PushStyleColor(ImGuiCol.Button, ImGui.GetStyle().Colors[(int)ImGuiCol.ButtonActive]);
                clicked = ImGui.Button(label);
                ImGui.PopStyleColor();
            }
            else
            {
                clicked = ImGui.Button(label);
            }

            if (clicked)
            {
                var current = buttons[key];
                buttons[key] = (current.effect, !current.state, current.hide, current.OnClick, current.text);
                current.OnClick?.Invoke();
            }
        }

        if (mainMenuBar) ImGui.EndMainMenuBar();
        else ImGui.EndMenuBar();
    }
}
