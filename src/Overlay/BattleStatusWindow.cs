/*
 * Hosts five BattleUnitWindow children in a dock space under a buff-kind menu bar, and by default
 * lays them out side by side at equal widths.
 */
using System.Linq;
using ImGuiNET;
using PrincessStudio.Overlay.Base;
using PrincessStudioDefinition.Models.Overlay.Enum;


namespace PrincessStudio.Overlay
{
    public class BattleStatusWindow : Window
    {
        public BattleStatusWindow(PsImGuiWindows identifier) : base(identifier.ToString(), null)
        {
            this.menuBar = new BattleStatusMenubar(identifier.ToString());
            m_dockSpace = new DockSpace(m_name + "_DockSpace");
            // Children are numbered 1 to 5 because BattleUnitWindow treats its index as 1-based.
            for (int i = 0; i < 5; i++)
            {
                m_children.Add(new BattleUnitWindow(i + 1, this, identifier));
            }
        }

        protected override void SetDefaultLayout()
        {
            if (m_dockSpace != null)
            {
                m_dockSpace.StartLayout();
                float ratio = 1.0f / m_children.Count;
                DockSpace node = m_dockSpace;
                for (int i = 0; i < m_children.Count - 1; i++)
                {
                    // Each split takes ratio of the whole out of what is left, so the fraction
                    // grows. For example, with 5 children it takes 0.2, then 0.25, then 0.33 and
                    // then 0.5, and each child ends up with a fifth of the width.
                    var split = node.SplitNode(ImGuiDir.Left, ratio / (1 - ratio * i));
                    split.Item1.DockWindow(m_children[i]);
                    node = split.Item2;
                }
                // The last child takes whatever the final split left over.
                node.DockWindow(m_children.Last());
                m_dockSpace.EndLayout();
            }
        }
    }
}
