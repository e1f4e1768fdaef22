/*
 * Builds a menu bar with one toggle button per BuffParamKind member, leaving out NUM, NONE and any
 * name with no localized string; Show adds nothing to the base menu bar.
 */
using System;
using ImGuiNET;
using PrincessStudio.Overlay.Base;
using System.Linq;
using PrincessStudioDefinition.Models.Battle.UnitCtrl;

namespace PrincessStudio.Overlay
{
    public class BattleStatusMenubar : MenuBar
    {
        public BattleStatusMenubar(string identifier)
        {
            this.identifier = identifier;
			foreach (string text in Enum.GetNames(typeof(BuffParamKind)))
			{
				if (text != "NUM" && text != "NONE")
				{
					var (success, localized) = Plugin.LocalizationManager.GetLocalizedString(text);
					if (success)
					{
						// ImGui hides the text after "##" but uses it in the ID, so equal
						// localized labels on different panels stay distinct.
						buttons.Add((Enum.Parse<BuffParamKind>(text), localized + "##" + identifier), (true, false, false, null, null));
					}
				}
			}
		}

        public override void Show()
        {
            base.Show();
        }
    }
}
