/*
 * Draws a window for editing timelines of UB execution times kept in BattleConfigurations. A combo
 * picks the timeline, and a six-column table lists the float times of five units and a boss. A +
 * button or a double-click opens a centred modal that adds or replaces a time, and a right-click
 * removes one. Each change is pushed back through the TimeLineData setter.
 */
using PrincessStudio.Overlay.Base;

using PrincessStudioDefinition.Config;
using PrincessStudioDefinition.Models.Battle;
using PrincessStudioDefinition.Models.Overlay.Enum;

using ImGuiNET;

using System.Numerics;

namespace PrincessStudio.Overlay;

internal class AutoUB_GUI : Window
{
    static public List<GuildTimelineData> TimeLineData
    {
        get => BattleConfigurations.TimeLineDataValues.Get();
        // Stores the list wrapped by new(value); SaveTimeLines relies on this setter to push
        // in-place edits back into the configuration value.
        set => BattleConfigurations.TimeLineDataValues.Set(new(value));
    }
    static int SelectedTimeLine
    {
        get => BattleConfigurations.AutoUB_GUISelectedIndexValue.Get();
        set => BattleConfigurations.AutoUB_GUISelectedIndexValue.Set(value);
    }

    /// <summary>
    /// True while the add/edit modal should be open; OK, Enter, Escape or the modal's close button
    /// clear it.
    /// </summary>
    bool p_open = false;
    int unit_index;
    /// <summary>
    /// Null means the modal appends a new time to column unit_index; otherwise it holds the index
    /// of the time being replaced.
    /// </summary>
    int? edit_index;
    float input_float;

    public AutoUB_GUI(PsImGuiWindows identifier) : base(identifier.ToString(), null)
    {
        menuBar = new AutoUB_GUIMenubar(identifier.ToString());
    }

    protected override void FillInsideWindow()
    {
        // The table takes the full width and the available height minus two text lines
        var regionSizeY = ImGui.GetContentRegionAvail().Y - 2 * ImGui.GetTextLineHeightWithSpacing();
        var tableSize = new Vector2(ImGui.GetContentRegionAvail().X, regionSizeY);

        ImGui.AlignTextToFramePadding();

        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X);
        // SelectedTimeLine must be a valid index into TimeLineData, or this lookup throws.
        if (ImGui.BeginCombo("##TimeLineComboBox", TimeLineData[SelectedTimeLine].TimeLineName))
        {
            for (int i = 0; i < TimeLineData.Count; ++i)
            {
                // The ###index suffix gives each entry its own ImGui ID, so timelines with equal
                // names stay distinct.
                bool is_selected = $"{TimeLineData[i].TimeLineName}###{i}" == $"{TimeLineData[SelectedTimeLine].TimeLineName}###{SelectedTimeLine}";
                if (ImGui.Selectable($"{TimeLineData[i].TimeLineName}###{i}", is_selected))
                    SelectedTimeLine = i;
                SaveTimeLines();
                
                if (is_selected)
                    ImGui.SetItemDefaultFocus();
            }
            ImGui.EndCombo();
        }
        
        if (ImGui.BeginTable($"AutoUBLayoutTable", 6,
            ImGuiTableFlags.Borders | ImGuiTableFlags.SizingStretchProp | ImGuiTableFlags.NoHostExtendX,
            tableSize))
        {   
            //获取每列宽度
            float _avail_width = ImGui.GetContentRegionAvail().X / 6 - 8f;

            var refTimeLine = TimeLineData;
            // UBExecTimeData and SelectedUb are indexed by column, 0 to 4 for units and 5 for the
            // boss, so each needs six entries.
            var unitTimeData = refTimeLine[SelectedTimeLine].PlayerGroupData.UBExecTimeData;
            // Units from the last to the first, then the boss
            foreach (int column in new[] { 4, 3, 2, 1, 0, 5 })
            {   
                ImGui.TableNextColumn();
                ImGui.AlignTextToFramePadding();

                ImGui.Text(column == 5 ? "Boss   " : $"Unit_{column + 1}");
                ImGui.SameLine();

                if (ImGui.Button($"+##{column}")) // 使用唯一的ID，以确保每个按钮都不会互相干扰
                {
                    p_open = true;
                    unit_index = column;
                    edit_index = null;
                    input_float = 0;
                }

                ImGui.AlignTextToFramePadding();

                if (ImGui.BeginListBox($"###{column}", new Vector2(_avail_width, ImGui.GetContentRegionAvail().Y - 3)))
                {
                    var uBExecTimes = unitTimeData[column];
                    for (int i = 0; i < uBExecTimes.Count; i++)
                    {
                        // SelectedUb[column] only marks which time is highlighted; a single click
                        // moves the mark and saves.
                        int default_index = refTimeLine[SelectedTimeLine].PlayerGroupData.SelectedUb[column];
                        bool is_selected = i == default_index;
                        if (ImGui.Selectable($"{uBExecTimes[i]}", is_selected, ImGuiSelectableFlags.AllowDoubleClick))
                        {
                            refTimeLine[SelectedTimeLine].PlayerGroupData.SelectedUb[column] = i;
                            SaveTimeLines();

                            // A double-click also opens the modal in edit mode, preloaded with the
                            // clicked time.
                            if (ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
                            {
                                p_open = true;
                                unit_index = column;
                                edit_index = i;
                                input_float = uBExecTimes[i];
                            }
                        }

                        // Releasing the right button over a time deletes it and saves at once,
                        // with no confirmation.
                        if (ImGui.IsItemHovered() && ImGui.IsMouseReleased(ImGuiMouseButton.Right))
                        {
                            uBExecTimes.RemoveAt(i);
                            BattleConfigurations.TimeLineDataValues.Set(TimeLineData);
                            SaveTimeLines();
                        }
                    }                    
                    ImGui.EndListBox();
                }
            }
            ImGui.EndTable();
        }

        // This is requested every frame while p_open is true; the modal itself is drawn in
        // InputOrEditUB.
        if(p_open)
            ImGui.OpenPopup($"{PsImGuiWindows.AutoUB_InputWindow}");

        // This runs every frame but draws only while the modal is open, using the column and index
        // set by the button or double-click.
        InputOrEditUB(unit_index, edit_index);

        // Shows the message box that the menu bars fill, for example with the save path.
        if((menuBar as AutoUB_GUIMenubar).messages is not null && (menuBar as AutoUB_GUIMenubar).m_open)
            (menuBar as AutoUB_GUIMenubar).MessageBox();
    }

    void InputOrEditUB(int unit_index, int? edit_index = null)
    {
        // Position is half the display size and pivot (0.5,0.5) puts the window's middle there,
        // e.g. 1920x1080 gives (960,540).
        var center = new Vector2(ImGui.GetIO().DisplaySize.X * .5f, ImGui.GetIO().DisplaySize.Y * .5f);
        ImGui.SetNextWindowPos(center, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        
        var refTimeLine = TimeLineData[SelectedTimeLine];
        if (ImGui.BeginPopupModal($"{PsImGuiWindows.AutoUB_InputWindow}", ref p_open,
            ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoDocking))
        {
            // Escape drops the typed value; with p_open false, BeginPopupModal closes the modal.
            if (ImGui.IsKeyPressed(ImGuiKey.Escape))
            {
                p_open = false;
                input_float = 0;
            }

            ImGui.SetCursorPosX((ImGui.GetWindowSize().X - ImGui.CalcTextSize("Input UB Execution Time").X) / 2);
            ImGui.Text("Input UB Execution Time");

            // Keeps keyboard focus on the input while nothing is active and no click is happening,
            // so typing goes straight into the field.
            if (!ImGui.IsAnyItemActive() && !ImGui.IsMouseClicked(ImGuiMouseButton.Left))
                ImGui.SetKeyboardFocusHere(0);
            ImGui.AlignTextToFramePadding();

            ImGui.InputFloat("##InputOrEditUB", ref input_float);

            ImGui.SetCursorPosX((ImGui.GetWindowSize().X - 2 * ImGui.CalcTextSize("OK").X) / 2);
            if (ImGui.Button("OK") || ImGui.IsKeyPressed(ImGuiKey.Enter))
            {
                // Edit replaces the value at edit_index and add appends one; both then call
                // SortUbTimes, save, close the modal and reset the buffer.
                if(edit_index.HasValue)
                {
                    refTimeLine.PlayerGroupData.UBExecTimeData[unit_index][edit_index.Value] = input_float;
                    refTimeLine.PlayerGroupData.SortUbTimes();
                    SaveTimeLines();
                    p_open = false;
                    input_float = 0;
                }
                else
                {
                    refTimeLine.PlayerGroupData.UBExecTimeData[unit_index].Add(input_float);
                    refTimeLine.PlayerGroupData.SortUbTimes();
                    SaveTimeLines();
                    p_open = false;
                    input_float = 0;
                }                
            }
            ImGui.EndPopup();
        }
    }

    /// <summary>
    /// Reassigns the property to itself, so its setter stores the in-place edited list back into
    /// BattleConfigurations.
    /// </summary>
    static void SaveTimeLines()
    {
        TimeLineData = TimeLineData;
    }
}
