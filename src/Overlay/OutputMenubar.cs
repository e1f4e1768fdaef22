/*
 * Draws the output window's menu bar with two combo boxes that choose which unit and which log
 * type the battle log table shows. Each frame it rebuilds both option lists from the processor's
 * received log, in first-seen order after an "All" sentinel. It then re-derives each selected
 * index from the stored filter string. The strings, not the indices, are the lasting state, and
 * Output reads them to filter its rows.
 */
using Elements;
using ImGuiNET;
using PrincessStudio.Overlay.Base;
using PrincessStudioDefinition;
using PrincessStudioDefinition.Controllers;
using PrincessStudioDefinition.Models.Db;

namespace PrincessStudio.Overlay
{
    internal class OutputMenubar : MenuBar
    {
        /// <summary>
        /// The indices are overwritten every frame from the strings below, so writing them from
        /// outside has no lasting effect.
        /// </summary>
        public int filter_unit_index = 0;
        public string filter_unit_id = "All Units";

        public int filter_log_type_index = 0;
        public string filter_log_type = "All Log Types";

        public OutputMenubar(string identifier)
        {
            this.identifier = identifier;
        }

        public override void Show()
        {
            // Nothing runs unless BeginMenuBar succeeds, including the list rebuild, and
            // EndMenuBar is called only in that case.
            if (ImGui.BeginMenuBar())
            {
                // Get data list
                var get_log_list = BattleDataProcessor.Instance.ReceivedLogList;

                // Generate unit list
                var unit_list = new List<string>() { "All Units" };
                var log_type_list = new List<string>() { "All Log Types" };
                foreach (var log in get_log_list)
                {
                    if (!unit_list.Contains(log.SourceUnitID.ToString()))
                    {
                        unit_list.Add(log.SourceUnitID.ToString());
                    }
                    if (!log_type_list.Contains(((eBattleLogType)log.LogType).ToString()))
                    {
                        log_type_list.Add(((eBattleLogType)log.LogType).ToString());
                    }
                }
                // A filter chosen in another battle stays chosen, and listed, where this log lacks it.
                if (!unit_list.Contains(filter_unit_id)) unit_list.Add(filter_unit_id);
                if (!log_type_list.Contains(filter_log_type)) log_type_list.Add(filter_log_type);
                // IndexOf cannot return -1 here, because the lines above add each stored filter to
                // its list if it is absent.
                filter_unit_index = unit_list.IndexOf(filter_unit_id);
                filter_log_type_index = log_type_list.IndexOf(filter_log_type);

                ImGui.SetNextItemWidth(3 * ImGui.CalcTextSize("All Units").X);
                // Preview item
                var preview_name = ApiController.Session.SessionId != null && filter_unit_index != 0
                    ? Convert.ToInt32(unit_list[filter_unit_index]) >= 200000
                        ? MasterDataContext.Instance.EnemyParameters.Where(x => x.EnemyId == Convert.ToInt32(unit_list[filter_unit_index])).FirstOrDefault()?.Name
                        : MasterDataContext.Instance.UnitData.Where(x => x.UnitId == Convert.ToInt32(unit_list[filter_unit_index])).FirstOrDefault()?.UnitName
                    : "All Units";

                // Filter by unit
                if (ImGui.BeginCombo("Unit Filter", preview_name))
                {
                    for (int i = 0; i < unit_list.Count; i++)
                    {
                        var is_selected = i == filter_unit_index;
                        // Unit ids of 200000 or more are looked up as enemies and lower ones as
                        // player units, but only while a session id exists. An id missing from the
                        // master data yields a null name.
                        string unit_name = ApiController.Session.SessionId != null && unit_list[i] != "All Units"
                            ? Convert.ToInt32(unit_list[i]) >= 200000
                                ? MasterDataContext.Instance.EnemyParameters.Where(x => x.EnemyId == Convert.ToInt32(unit_list[i])).FirstOrDefault()?.Name
                                : MasterDataContext.Instance.UnitData.Where(x => x.UnitId == Convert.ToInt32(unit_list[i])).FirstOrDefault()?.UnitName
                            : unit_list[i];

                        // The text after ### is the ImGui ID, so each entry is identified by its
                        // index and entries with equal or null names stay distinct.
                        if (ImGui.Selectable($"{unit_name}###{i}", is_selected))
                        {
                            filter_unit_index = i;
                            // Saving the id string is what keeps the choice across frames, since
                            // the index is recomputed from it.
                            filter_unit_id = unit_list[i];
                        }

                        if (is_selected)
                        {
                            ImGui.SetItemDefaultFocus();
                        }
                    }
                    ImGui.EndCombo();
                }
                ImGui.SameLine();
                ImGui.Text("|");
                ImGui.SameLine();
                // Filter by log type
                ImGui.SetNextItemWidth(ImGui.CalcTextSize("UB_DAMAGE_AND_RECOVERY").X);
                // The preview is the stored log type name itself, and its index is always valid
                // after the earlier IndexOf.
                if (ImGui.BeginCombo("Log Type Filter", log_type_list[filter_log_type_index]))
                {
                    for (int i = 0; i < log_type_list.Count; i++)
                    {
                        var is_selected = i == filter_log_type_index;

                        if (ImGui.Selectable($"{log_type_list[i]}###{i}", is_selected))
                        {
                            filter_log_type_index = i;
                            filter_log_type = log_type_list[i];
                        }

                        if (is_selected)
                        {
                            ImGui.SetItemDefaultFocus();
                        }
                    }
                    ImGui.EndCombo();
                }

                ImGui.EndMenuBar();
            }
        }
    }
}
