/*
 * Shows an ImGui window with one C-style highlighted text editor, under a status line giving the
 * cursor and selection positions. The editor is static, so the save command on the menu bar reads
 * its text, and each new window replaces it.
 */
using PrincessStudio.Overlay.Base;

using PrincessStudioDefinition.Models.Overlay.Enum;

using ImGuiColorTextEditNet;

using ImGuiNET;

namespace PrincessStudio.Overlay;

internal class AutoUB_CLI : Window
{
    public static TextEditor Editor { get; set; }
    public AutoUB_CLI(PsImGuiWindows identifier) : base(identifier.ToString(), null)
    {
        menuBar = new AutoUB_CLIMenubar(identifier.ToString());
        Editor = new TextEditor()
        {
            AllText = "",
            SyntaxHighlighter = new CStyleHighlighter()
        };
    }

    protected override void FillInsideWindow()
    {
        if (Editor is not null)
        {
            ImGui.Text($"Cur:{Editor.CursorPosition} SEL: {Editor.Selection.Start} - {Editor.Selection.End}");
            Editor.Render("EditWindow");
        }
    }
}
