/*
 * Draws one unit's panel: a title from the unit's name, a status line, a list of buffs filtered by
 * the parent's menu bar, and TP and HP text along the bottom. Each frame it first recomputes the
 * elapsed battle time and updates the three BuffBattleStatus sources, then reads the unit's data.
 * A unit is chosen by the panel identifier plus a 1-based index into one of six BattleData lists.
 * The X and Z lists are read in reverse. Lookups outside a list give a fallback name or null, so
 * the window shows placeholder text instead.
 */
using System;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using PrincessStudio.Overlay.Base;
using PrincessStudioDefinition;
using UnityEngine;
using Elements.Battle;
using PrincessStudioDefinition.Models.Battle;
using PrincessStudioDefinition.Models.Overlay.Enum;

namespace PrincessStudio.Overlay
{
    public class BattleUnitWindow : Window
    {
        #region Properties
        /// <summary>
        /// 1-based position of this unit, used in the title and in every list lookup.
        /// </summary>
        private int Index { get; set; }

        private Window Parent { get; set; }

        private PsImGuiWindows Identifier { get; set; }

        /// <summary>
        /// Row of the highlighted buff. It starts at 0, so the first row is highlighted, and it is
        /// not reset when the list changes.
        /// </summary>
        private int SelectedItem { get; set; }
        public BattleUnitWindow(int index, Window parent, PsImGuiWindows identifier) : base($"Unit_{index}", parent) 
        {
            Index = index;
            Parent = parent;
            Identifier = identifier;
        }
        #endregion

        protected override void FillInsideWindow()
        {
            // The text after "###" is the ImGui ID, so the visible title can change to the unit's
            // name while the window keeps one identity.
            string extension = Parent == null ? "" : "###" + $"Unit_{Index}" + Parent.m_name;
            m_name = GetUnit(Parent.m_name, Index) + extension;

            if (BattleResourceManager.Instance != null)
            {
                // Elapsed time is the parsed "time_limit" entry minus the remaining TimeLimit,
                // times 60, rounded. For example, a limit of 90 with 85.5 remaining gives 270. The
                // entry must parse as an int.
                int time = Mathf.RoundToInt((int.Parse(Localization.dictionary["time_limit"][0]) - BattleResourceManager.Instance.BattleManager.TimeLimit) * 60);
                BattleData.BuffBattleStatusX.Instance.Update(time);
                BattleData.BuffBattleStatusY.Instance.Update(time);
                BattleData.BuffBattleStatusZ.Instance.Update(time);
            }
            // The buff list shows the kinds whose buttons are on in the panel's menu bar.
            if (GetCtrlsValues(Identifier) is { } shown)
                shown.Filter = Parent.menuBar.buttons.Where(b => b.Value.state).Select(b => b.Key.Kind).ToHashSet();
            // Every GetCtrlsValues call rebuilds a list from UnitCtrls, so each call here repeats
            // the lookup.
            ImGui.Text(GetCtrlsValues(Identifier)?.Status.Text ?? "Status");
            // One text line of height is held back below the list for the TP and HP row.
            float height = ImGui.GetContentRegionAvail().Y - 1.0f * ImGui.GetTextLineHeightWithSpacing();
            var v2 = new System.Numerics.Vector2(ImGui.GetContentRegionAvail().X, height);
            // EndListBox is called only when BeginListBox returned true, as ImGui requires.
            if (ImGui.BeginListBox("", v2))
            {
                // With no unit, or no filtered buffs, the list is drawn empty.
                string[] buffs = GetCtrlsValues(Identifier)?.BuffListFiltered?.Select(x => x.ToString()).ToArray() ?? Array.Empty<string>();
                for (int i = 0; i < buffs.Length; i++)
                {
                    bool is_selected = (i == this.SelectedItem);
                    if (ImGui.Selectable(buffs[i], is_selected))
                    {
                        this.SelectedItem = i;
                    }
                    if (ImGui.IsItemHovered())
                    {
                        // The tooltip repeats the hovered entry in yellow, and EndTooltip runs
                        // only if the tooltip opened.
                        if (Utility.Extensions.ImGuiExtensions.BeginTooltip())
                        {
                            ImGui.TextColored(new System.Numerics.Vector4(252f / 255f, 212f / 255f, 0, 1), buffs[i]);
                            ImGui.EndTooltip();
                        }
                    }
                }
                ImGui.EndListBox();
            }
            ImGui.Text(GetCtrlsValues(Identifier)?.Tp?.Text ?? "TP_Ratio");
            // Moves the cursor to the content edge minus the HP text width, which right-aligns HP
            // on the TP line.
            ImGui.SameLine(ImGui.GetWindowContentRegionMax().X - ImGui.CalcTextSize(GetCtrlsValues(Identifier)?.Hp?.Text ?? "HP_Ratio").X);
            ImGui.Text(GetCtrlsValues(Identifier)?.Hp?.Text ?? "HP_Ratio");
        }


        /// <summary>
        /// Switches on the parent's name string and not on the identifier enum. A name with no
        /// case, a "???" name or an index outside the list all give "Unit_" plus the index. On a
        /// reversed list of five units, index 1 reads the last entry.
        /// </summary>
        private static string GetUnit(string m_name, int index)
        {
            string unit = "Unit_" + index;
            try 
            {
                switch (m_name)
                {
                    case "PartyBuffStatusPanel":
                        unit = BattleData.BuffBattleStatusX.Instance.UnitCtrls.Reverse().ToList()[index - 1].Value.Name.Text;
                        break;
                    case "EnemyBuffStatusPanel":
                        unit = BattleData.LogBattleStatusX.Instance.UnitCtrls.Reverse().ToList()[index - 1].Value.Name.Text;
                        break;
                    case "PartyDebuffStatusPanel":
                        unit = BattleData.BuffBattleStatusY.Instance.UnitCtrls.ToList()[index - 1].Value.Name.Text;
                        break;
                    case "EnemyDebuffStatusPanel":
                        unit = BattleData.LogBattleStatusY.Instance.UnitCtrls.ToList()[index - 1].Value.Name.Text;
                        break;
                    case "PartyAttackPatternPanel":
                        unit = BattleData.BuffBattleStatusZ.Instance.UnitCtrls.Reverse().ToList()[index - 1].Value.Name.Text;
                        break;
                    case "EnemyAttackPatternPanel":
                        unit = BattleData.LogBattleStatusZ.Instance.UnitCtrls.Reverse().ToList()[index - 1].Value.Name.Text;
                        break;
                }
                // "???" is treated as an unknown name.
                return unit != "???" ? unit : "Unit_" + index;
            }
            catch (IndexOutOfRangeException)
            {
                return unit;
            }
            catch (ArgumentOutOfRangeException)
            {
                return unit;
            }
        }

        /// <summary>
        /// Returns null when the identifier is not matched or Index is outside the list. Index is
        /// 1-based. X and Z lists are read reversed, as in GetUnit.
        /// </summary>
        private UnitStatus? GetCtrlsValues(PsImGuiWindows identifier)
        {
            try
            {
                // Each arm maps the identifier to the same list GetUnit uses for the matching
                // parent name, so the title and the data come from the same unit.
                return identifier switch
                {
                    PsImGuiWindows.PartyBuffStatusPanel => BattleData.BuffBattleStatusX.Instance.UnitCtrls.Reverse().ToList()[this.Index - 1].Value,
                    PsImGuiWindows.EnemyBuffStatusPanel => BattleData.LogBattleStatusX.Instance.UnitCtrls.Reverse().ToList()[this.Index - 1].Value,
                    PsImGuiWindows.PartyDebuffStatusPanel => BattleData.BuffBattleStatusY.Instance.UnitCtrls.ToList()[this.Index - 1].Value,
                    PsImGuiWindows.EnemyDebuffStatusPanel => BattleData.LogBattleStatusY.Instance.UnitCtrls.ToList()[this.Index - 1].Value,
                    PsImGuiWindows.PartyAttackPatternPanel => BattleData.BuffBattleStatusZ.Instance.UnitCtrls.Reverse().ToList()[this.Index - 1].Value,
                    PsImGuiWindows.EnemyAttackPatternPanel => BattleData.LogBattleStatusZ.Instance.UnitCtrls.Reverse().ToList()[this.Index - 1].Value,
                    _ => null,
                };
            }
            catch (IndexOutOfRangeException)
            {
                // Returning null lets callers fall back to their default labels.
                return null;
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }
    }
}
