/*
 * Draws the battle log as a nine-column table with one row per filtered log entry, each row
 * coloured by its log type. Each frame it reads the processor's received log list and narrows it
 * with the unit and log type strings held by its OutputMenubar. It then emits the cells row by
 * row. A pending scroll request from the processor is carried out after the last row and then
 * cleared.
 */
using System.Numerics;
using Elements;
using ImGuiNET;
using PrincessStudio.Overlay.Base;
using PrincessStudioDefinition;
using PrincessStudioDefinition.Controllers;
using PrincessStudioDefinition.Models.Battle;
using PrincessStudioDefinition.Models.Db;
using PrincessStudioDefinition.Models.Overlay.Enum;

namespace PrincessStudio.Overlay
{
    /// <summary>
    /// Front-end class based on the logic from <see cref="BattleDataProcessor"/>.
    /// </summary>
    internal class Output : Window
    {
        /// <summary>
        /// The enum name is both the window title passed to the base class and the identifier of
        /// the attached OutputMenubar, whose filter fields FillInsideWindow reads back every frame.
        /// </summary>
        public Output(PsImGuiWindows identifier) : base(identifier.ToString())
        {
            this.menuBar = new OutputMenubar(identifier.ToString());
        }

        /// <summary>
        /// Fills the contents of the window that contains the table with all the data available.
        /// </summary>
        protected override void FillInsideWindow()
        {
            List<LogData> generate_log = BattleDataProcessor.Instance.ReceivedLogList;
            // Two text lines' height with spacing is taken off the free area, so the table stops
            // that far short of the window bottom.
            float child_height = ImGui.GetContentRegionAvail().Y - 2 * ImGui.GetTextLineHeightWithSpacing();
            Vector2 child_size = new Vector2(ImGui.GetContentRegionAvail().X, child_height);
            if (ImGui.BeginTable("OutputLayout", 9, ImGuiTableFlags.SizingStretchProp | ImGuiTableFlags.NoHostExtendX | ImGuiTableFlags.NoPadInnerX, child_size))
            {
                ImGui.TableSetupColumn("Separator", ImGuiTableColumnFlags.WidthFixed, 3);
                // Frame count columns are sized to the width of five digits, and the three-pixel
                // columns hold only the bracket, slash and bar glyphs.
                ImGui.TableSetupColumn("Render Frames", ImGuiTableColumnFlags.WidthFixed, ImGui.CalcTextSize("99999").X);
                ImGui.TableSetupColumn("Separator", ImGuiTableColumnFlags.WidthFixed, 3);
                ImGui.TableSetupColumn("Logic Frames", ImGuiTableColumnFlags.WidthFixed, ImGui.CalcTextSize("99999").X);
                ImGui.TableSetupColumn("Separator", ImGuiTableColumnFlags.WidthFixed, 3);
                ImGui.TableSetupColumn("Separator", ImGuiTableColumnFlags.WidthFixed, 3);
                ImGui.TableSetupColumn("Log Type", ImGuiTableColumnFlags.WidthFixed, ImGui.CalcTextSize("UB_DAMAGE_AND_RECOVERY").X);
                ImGui.TableSetupColumn("Separator", ImGuiTableColumnFlags.WidthFixed, 3);
                ImGui.TableSetupColumn("Descriptions", ImGuiTableColumnFlags.WidthStretch);

                var Menubar = (menuBar as OutputMenubar);
                // The filters are compared against the sentinel strings the menubar keeps at index
                // 0. Any other unit value is a SourceUnitID written as decimal text, so it is
                // converted back to an int for the match.
                if (Menubar?.filter_unit_id != "All Units")
                {
                    generate_log = generate_log.Where(x => x.SourceUnitID == Convert.ToInt32(Menubar?.filter_unit_id)).ToList();
                }
                if (Menubar?.filter_log_type != "All Log Types")
                {
                    // The filter string is an eBattleLogType name; if it does not parse, the
                    // comparison value becomes -1.
                    generate_log = generate_log.Where(x => x.LogType == (Enum.TryParse<eBattleLogType>(Menubar?.filter_log_type, out eBattleLogType result) ? (int)result : -1)).ToList();
                }

                foreach (LogData log in generate_log)
                {
                    // The colour sequence is indexed by the raw LogType number, so it needs an
                    // element at every LogType value that reaches here; ElementAt throws past its
                    // end.
                    var color = Log.Vector4.ElementAt(log.LogType);

                    // Each row takes exactly nine TableNextColumn calls, one per declared column,
                    // which keeps rows aligned. An entry with render frame 120 and logic frame 60
                    // reads [120/60] | then the type name | then the description.
                    for (int i = 0; i < 9; i++)
                    {
                        ImGui.TableNextColumn();

                        switch (i)
                        {
                            case 0:
                                {
                                    ImGui.TextColored(color, "[");
                                    break;
                                }
                            case 1:
                                {
                                    ImGui.TextColored(color, $"{log.RenderFrameCount}");
                                    break;
                                }
                            case 2:
                                {
                                    ImGui.TextColored(color, "/");
                                    break;
                                }
                            case 3:
                                {
                                    ImGui.TextColored(color, $"{log.LogicalFrameCount}");
                                    break;
                                }
                            case 4:
                                {
                                    ImGui.TextColored(color, "]");
                                    break;
                                }
                            case 5:
                                {
                                    ImGui.TextColored(color, "|");
                                    break;
                                }
                            case 6:
                                {
                                    ImGui.TextColored(color, $"{(eBattleLogType)log.LogType}");
                                    break;
                                }
                            case 7:
                                {
                                    ImGui.TextColored(color, "|");
                                    break;
                                }
                            case 8:
                                {
                                    ImGui.TextColored(color, log.Description ?? "");
                                    break;
                                }
                        }
                    }
                }

                // The scroll runs after all rows are emitted, so it targets the position just past
                // the last row. Clearing the flag makes it a one-shot request.
                if (BattleDataProcessor.Instance.ScrollToBottom)
                {
                    ImGui.SetScrollHereY();
                    BattleDataProcessor.Instance.ScrollToBottom = false;
                }
                ImGui.EndTable();
            }
        }
    }
}
