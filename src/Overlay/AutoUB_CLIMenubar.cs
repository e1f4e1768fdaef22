using PrincessStudio.Overlay.Base;

using ImGuiNET;
using System.Windows.Forms;
using PrincessStudioDefinition.Models.Battle.UnitCtrl;
using PrincessStudioDefinition.Utility;
using System.Text;
using System.IO;
using PrincessStudioDefinition;
using PrincessStudioDefinition.Models.Overlay.Enum;

namespace PrincessStudio.Overlay;

internal class AutoUB_CLIMenubar : MenuBar
{
    public static BattleDataProcessor Instance { get; set; }
    public static string DefaultFileName { get; set; } = string.Empty;

    public AutoUB_CLIMenubar(string identifier)
    {
        this.identifier = identifier;

        // Registers the Save button with OnClickSave as its handler.
        buttons.Add((BuffParamKind.CrashPower, "Save"),
            (false, false, false, OnClickSave, null));
    }

    public override void Show()
    {
        base.Show();
    }

    void OnClickSave()
    {
        // The result text shows in the GUI window's message box, reopened as Import does; the
        // lookup and casts throw if that window is missing or of another type.
        var menu = (AutoUB_GUIMenubar)((AutoUB_GUI)PsImGuiOverlay.m_windows[PsImGuiWindows.AutoUBGUI]).menuBar;
        if (menu != null)
            (menu.messages, menu.m_open) = (SaveAsm(), true);
    }

    static string SaveAsm()
    {
        SaveFileDialog sfd = new();
        sfd.Filter = "Princess Studio Assembly Files(*.asm)|*.asm";
        sfd.FileName = AutoUB_CLIMenubar.DefaultFileName;
        sfd.Title = "Choose a path to save file.";
        sfd.DefaultExt = "asm";
        sfd.InitialDirectory = ".";

        bool result = sfd.ShowDialog() == DialogResult.OK;
        // Backslashes become forward slashes before the path is used and shown.
        string path = sfd.FileName.Replace("\\", "/");

        if (result)
        {
            // With no editor, empty text is saved.
            string text = AutoUB_CLI.Editor is null ? string.Empty : AutoUB_CLI.Editor.AllText;
            var bytes = Encoding.UTF8.GetBytes(text);
            var encrypted = EXCELHelper.Encrypt(bytes, "PrincessStudio");
            // Bytes from EXCELHelper.Encrypt with the string PrincessStudio go beside the
            // chosen name, e.g. a.asm is written as a.asm_autoubs.asm.
            File.WriteAllBytes(path + "_autoubs.asm", encrypted);

            FileInfo sfi = new(path);
            try
            {
                // The file at the chosen path itself is then removed if present; if that fails,
                // the message omits the path, though the suffixed file is already written.
                if (sfi.Exists)
                {
                    sfi.Delete();
                    sfi = new(path);
                }
            }
            catch
            {
                return "File may be in used.";
            }
        }

        // A cancelled dialog writes nothing and gives no message; else the message names the written file.
        return result ? "Asm Save Path Is：" + path + "_autoubs.asm\nPlease check it out!" : null;
    }
}
