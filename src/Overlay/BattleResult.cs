/*
 * Draws a quarter-width side window listing battle results kept in BattleDataProcessor.Instances,
 * each as an always-expanded table entry showing its damage figures and random seed.
 * Right-clicking any row opens a context menu that can save the run's union-burst times as a guild
 * timeline, open a battle visualizer, send assembly text to the AutoUB_CLI editor, or export a
 * spreadsheet. Saving goes through one of two modal popups that share selected_instance and
 * timeline_name; confirming builds a GuildTimelineData, appends it to the configured timeline
 * list, selects it and writes the list back. Export results come back as a message string that a
 * third modal shows until the user dismisses it.
 */
using ImGuiNET;
using PrincessStudioDefinition;
using PrincessStudioDefinition.Config;
using PrincessStudioDefinition.Models.Battle;
using PrincessStudioDefinition.Models.Battle.UnitCtrl;
using UnityEngine;
using PrincessStudioDefinition.Models.Overlay;
using PrincessStudioDefinition.Models.Overlay.Enum;
using PrincessStudioDefinition.Utility;
using System.Numerics;
using PcrBase = Elements.Battle.Core;
using PrincessStudioDefinition.Models.Db;

namespace PrincessStudio.Overlay
{
    //#EditorWindow BattleResult
    internal class BattleResult : Base.Window
    {
        /// <summary>
        /// Set by the context menu and cleared by OK, Cancel or the popup's close button; while
        /// true the matching popup is reopened on every frame.
        /// </summary>
        private bool open_tl_modal = false;
        private bool open_tl_csv_modal = false;
        /// <summary>
        /// Text returned by the spreadsheet export; once set it stays non-null, so m_open alone
        /// decides whether the message popup keeps showing.
        /// </summary>
        private string messages;
        /// <summary>
        /// Result picked from the context menu for a pending save; both modals clear it on OK or
        /// Cancel.
        /// </summary>
        private BattleDataProcessor selected_instance;
        /// <summary>
        /// Checkbox state in the logic-frame save popup; it is not reset on close, so the last
        /// choice carries over to the next save.
        /// </summary>
        private bool is_logic = true;
        /// <summary>
        /// Bound by ref to the message popup, which sets it false when the user closes that popup.
        /// </summary>
        private bool m_open = true;
        /// <summary>
        /// Name typed into the save popups; it is reset to this default whenever a popup closes or
        /// a new save is started.
        /// </summary>
        private string timeline_name = "Unamed Solution";

        public BattleResult(string name, Base.Window parent = null) : base(name, parent)
        {
        }

        private static List<GuildTimelineData> TimeLineData
        {
            // The setter passes a new value built from the list to the configuration store, which
            // is how SaveTimeLines persists changes made to the list in place.
            get => BattleConfigurations.TimeLineDataValues.Get();
            set => BattleConfigurations.TimeLineDataValues.Set(new(value));
        }

        /// <summary>
        /// Stores the index that the AutoUB GUI treats as its selected timeline; both SetUbTimes
        /// overloads pass the index of the entry they just appended.
        /// </summary>
        private static void SetSelectedTimeLine(int value) => BattleConfigurations.AutoUB_GUISelectedIndexValue.Set(value);

        /// <summary>
        /// 戰鬥結果顯示對話盒
        /// </summary>
        public override void Show()
        {
            // With no menu bar, the null-conditional gives null, the lifted ! keeps it null and ??
            // turns it into false, so the window still draws; it returns only when the button
            // exists and is off.
            if (!PsImGuiOverlay.m_menuBar?.buttons[(BuffParamKind.Tendency, $"{PsImGuiWindows.BattleResult}")].state ?? false)
                return;

            // Pinned just below the menu bar at a fixed y of 23, a quarter of the viewport wide
            // and as tall as the viewport, with resizing disabled.
            ImGui.SetNextWindowPos(new(0, 23));
            ImGui.SetNextWindowSize(new(ImGui.GetMainViewport().Size.X * 0.25f, ImGui.GetMainViewport().Size.Y));
            ImGui.Begin(m_name, ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoCollapse);

            FillInsideWindow();
            ImGui.End();
        }

        protected override void FillInsideWindow()
        {
            ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(2, 2));
            if (ImGui.BeginTable(PsImGuiWindows.BattleResult.ToString(), 2, ImGuiTableFlags.ContextMenuInBody | ImGuiTableFlags.RowBg | ImGuiTableFlags.Borders))
            {
                // Walks the list from its last element down to index 1, so later entries are drawn
                // higher in the table.
                if (BattleDataProcessor.Instances != null)
                    for (int i = BattleDataProcessor.Instances.Count - 1; i > 0; i--)
                        ShowResult(BattleDataProcessor.Instances[i]);
                ImGui.EndTable();
            }
            ImGui.PopStyleVar();

            // Popups must be opened by ID outside the table's scope; repeating OpenPopup while the
            // flag is set is harmless once the popup is already open.
            if (selected_instance != null && open_tl_modal)
                ImGui.OpenPopup($"{PsImGuiWindows.PopupTimeline}");

            if (selected_instance != null && open_tl_csv_modal)
                ImGui.OpenPopup($"{PsImGuiWindows.CsvLogPopup}");

            ImGui.SetNextWindowPos(ImGui.GetMainViewport().GetCenter(), ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));
            // Passing the flag by ref lets the title-bar close button clear open_tl_csv_modal,
            // which stops the reopen call above.
            if (ImGui.BeginPopupModal($"{PsImGuiWindows.CsvLogPopup}", ref open_tl_csv_modal, ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoDocking))
            {
                // Title
                ImGui.SetCursorPosX((ImGui.GetWindowSize().X - 1.0f * ImGui.CalcTextSize("Save timeline.").X) / 2.0f);
                ImGui.Text("Save timeline.");
                ImGui.Separator();

                ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(0, 0));
                // Keeps keyboard focus on the name field every frame unless some widget is active
                // or the mouse was just clicked, so typing goes straight into it without stealing
                // focus from a click.
                if (!ImGui.IsAnyItemActive() && !ImGui.IsMouseClicked(0))
                    ImGui.SetKeyboardFocusHere(0);
                timeline_name = InputText($"{PsImGuiWindows.PopupTimeline}", timeline_name, 500);
                ImGui.PopStyleVar();

                // Width of two 120-pixel buttons plus spacing, used to center the OK/Cancel pair;
                // with 8-pixel item spacing that is 120 + 8 + 8 + 120 = 256.
                var style = ImGui.GetStyle();
                var width = 0.0f;
                width += 120.0f;
                width += style.ItemSpacing.X;
                width += style.ItemSpacing.X;
                width += 120.0f;
                AlignForWidth(width);
                if (ImGui.Button("OK", new Vector2(120.0f, 0.0f)))
                {
                    // This popup builds the timeline from the CSV log; unlike the logic popup
                    // below, Enter does not confirm here.
                    if (selected_instance != null)
                        SetUbTimes(selected_instance, timeline_name);

                    selected_instance = null;
                    open_tl_csv_modal = false;
                    timeline_name = "Unamed Solution";
                    ImGui.CloseCurrentPopup();
                }

                ImGui.SetItemDefaultFocus();

                ImGui.SameLine();
                if (ImGui.Button("Cancel", new Vector2(120.0f, 0.0f)))
                {
                    selected_instance = null;
                    open_tl_csv_modal = false;
                    timeline_name = "Unamed Solution";
                    ImGui.CloseCurrentPopup();
                }

                ImGui.EndPopup();
            }

            if (ImGui.BeginPopupModal($"{PsImGuiWindows.PopupTimeline}", ref open_tl_modal, ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoDocking))
            {
                // Title
                ImGui.SetCursorPosX((ImGui.GetWindowSize().X - 1.0f * ImGui.CalcTextSize("Save timeline.").X) / 2.0f);
                ImGui.Text("Save timeline.");
                ImGui.Separator();

                ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(0, 0));
                // Chooses between the logic-frame times (FrameType 0) and the real-frame times
                // (FrameType 1) passed to the three-argument SetUbTimes.
                ImGui.Checkbox("Check this to save as logic frame.", ref is_logic);

                if (!ImGui.IsAnyItemActive() && !ImGui.IsMouseClicked(0))
                    ImGui.SetKeyboardFocusHere(0);
                timeline_name = InputText($"{PsImGuiWindows.PopupTimeline}", timeline_name, 500);
                ImGui.PopStyleVar();

                var style = ImGui.GetStyle();
                var width = 0.0f;
                width += 120.0f;
                width += style.ItemSpacing.X;
                width += style.ItemSpacing.X;
                width += 120.0f;
                AlignForWidth(width);
                // Enter also confirms here, so pressing Enter in the name field saves immediately
                // with the current name.
                if (ImGui.Button("OK", new Vector2(120.0f, 0.0f)) || ImGui.IsKeyPressed(ImGuiKey.Enter))
                {
                    if (selected_instance != null)
                        SetUbTimes(selected_instance, timeline_name, is_logic);

                    selected_instance = null;
                    open_tl_modal = false;
                    timeline_name = "Unamed Solution";
                    ImGui.CloseCurrentPopup();
                }

                ImGui.SetItemDefaultFocus();

                ImGui.SameLine();
                if (ImGui.Button("Cancel", new Vector2(120.0f, 0.0f)))
                {
                    selected_instance = null;
                    open_tl_modal = false;
                    timeline_name = "Unamed Solution";
                    ImGui.CloseCurrentPopup();
                }

                ImGui.EndPopup();
            }

            // Shows the export result once CallExcelHelper has produced a message and until the
            // user closes that popup.
            if (messages is not null && m_open)
                MessageBox();
        }
        /// <summary>
        /// 顯示UB時間軸
        /// </summary>
        /// <param name="instance"></param>
        private void ShowResult(BattleDataProcessor instance)
        {
            // The timestamp string is used both as the ID scope and as the tree label, keeping
            // widget IDs distinct between results with different timestamps.
            var id = $"{instance.Timestamp}";
            var random_seed = $"{instance.RandomSeed}";
            ImGui.PushID(id);
            ImGui.TableNextRow();
            ImGui.TableSetColumnIndex(0);
            ImGui.AlignTextToFramePadding();
            // Forcing the node open each frame means the user cannot collapse it, so the six
            // detail rows always render.
            ImGui.SetNextItemOpen(true);
            var node_open = ImGui.TreeNode(id);

            // A null ID attaches the context menu to the tree node just drawn; the seed selectable
            // below gets an explicit ID built from the seed text.
            ContextMenuTargetItem(null, instance);

            ImGui.TableSetColumnIndex(1);
            ImGui.SetNextItemWidth(float.MaxValue);
            ImGui.Selectable(random_seed);

            ContextMenuTargetItem(random_seed + "root", instance);

            if (node_open)
            {
                // Six fixed detail rows, each in its own ID scope so identical labels or values in
                // different rows do not clash.
                for (int i = 0; i < 6; i++)
                {
                    ImGui.PushID(id + (i).ToString());
                    ImGui.TableNextRow();
                    ImGui.TableSetColumnIndex(0);

                    // Tree View
                    ImGuiTreeNodeFlags flags = ImGuiTreeNodeFlags.Leaf | ImGuiTreeNodeFlags.Bullet | ImGuiTreeNodeFlags.NoTreePushOnOpen | ImGuiTreeNodeFlags.SpanFullWidth;
                    ImGui.AlignTextToFramePadding();
                    switch (i)
                    {
                        case 0:
                            ImGui.TreeNodeEx("Unix Epoch Time", flags);

                            ContextMenuTargetItem(null, instance);

                            ImGui.TableSetColumnIndex(1);
                            ImGui.SetNextItemWidth(float.MaxValue);
                            ImGui.Selectable($"{instance.Timestamp}");

                            ContextMenuTargetItem($"{instance.Timestamp}", instance);
                            break;

                        case 1:
                            ImGui.TreeNodeEx("dealt_damage".GetLocalizedValue(), flags);

                            ContextMenuTargetItem(null, instance);

                            ImGui.TableSetColumnIndex(1);
                            ImGui.SetNextItemWidth(float.MaxValue);
                            ImGui.Selectable($"{instance.TotalDealtDamage}");

                            ContextMenuTargetItem($"{instance.TotalDealtDamage}", instance);
                            break;

                        case 2: //Base Damage
                            ImGui.TreeNodeEx("base_damage".GetLocalizedValue(), flags);

                            ContextMenuTargetItem(null, instance);

                            ImGui.TableSetColumnIndex(1);
                            ImGui.SetNextItemWidth(float.MaxValue);
                            // Base damage is dealt minus critical; for example 1,200,000 dealt
                            // with 300,000 critical shows 900,000.
                            ImGui.Selectable($"{instance.TotalDealtDamage - instance.TotalCriticalDamage}");

                            ContextMenuTargetItem($"{instance.TotalDealtDamage - instance.TotalCriticalDamage}", instance);
                            break;

                        case 3:
                            ImGui.TreeNodeEx("critical_damage".GetLocalizedValue(), flags);

                            ContextMenuTargetItem(null, instance);

                            ImGui.TableSetColumnIndex(1);
                            ImGui.SetNextItemWidth(float.MaxValue);
                            ImGui.Selectable($"{instance.TotalCriticalDamage}");

                            ContextMenuTargetItem($"{instance.TotalCriticalDamage}", instance);
                            break;

                        case 4:
                            ImGui.TreeNodeEx("expected_damage".GetLocalizedValue(), flags);

                            ContextMenuTargetItem(null, instance);

                            ImGui.TableSetColumnIndex(1);
                            ImGui.SetNextItemWidth(float.MaxValue);
                            ImGui.Selectable($"{instance.TotalExpectedDamage}");

                            ContextMenuTargetItem($"{instance.TotalExpectedDamage}", instance);
                            break;

                        case 5:
                            ImGui.TreeNodeEx("random_seed".GetLocalizedValue(), flags);

                            ContextMenuTargetItem(null, instance);

                            ImGui.TableSetColumnIndex(1);
                            ImGui.SetNextItemWidth(float.MaxValue);
                            ImGui.Selectable($"{instance.RandomSeed}");

                            ContextMenuTargetItem($"{instance.RandomSeed}", instance);
                            break;
                    }
                    ImGui.NextColumn();
                    ImGui.PopID();
                }
                ImGui.TreePop();
            }
            ImGui.PopID();
        }
        /// <summary>
        /// Each non-empty line of CsvLog must be comma-separated integers, since long.Parse throws
        /// on anything else; column 0 is read as the log type, column 2 as the unit ID and column 7
        /// as the frame value.
        /// </summary>
        private static void SetUbTimes(BattleDataProcessor instance, string name)
        {
            var timeline = new GuildTimelineData(1);

            var csv_logs = instance.CsvLog.Split('\n')
                                          .Where(s => !string.IsNullOrEmpty(s))
                                          .Select(l => l.Split(',').Select(long.Parse).ToArray())
                                          .ToArray();

            // Unit IDs up to 999999 are kept, and each distinct one must match exactly one row in
            // the master unit data, because Single throws on no match or on several.
            var characters = csv_logs.Where(i => i[2] <= 999999)
                                     .Select(i => i[2])
                                     .ToHashSet()
                                     .Select(i => MasterDataContext.Instance.UnitData.Single(d => d.UnitId == i))
                                     .Select(d => d.UnitId)
                                     .ToArray();

            // Only button-tap rows count; their frame values are grouped by unit into float lists,
            // keeping the rows' order within each unit.
            var frames = csv_logs.Where(i => i[0] == (long)Elements.eBattleLogType.BUTTON_TAP)
                                 .Select(l => (l[2], l[7]))
                                 .GroupBy(l => l.Item1)
                                 .ToDictionary(g => g.Key, g => g.Select(t => (float)t.Item2).ToList());

            // A unit with no matching rows gets an empty list, so slots stay aligned with
            // characters. Empty slots follow up to six, the boss's last, as AutoUB_GUI reads them.
            timeline.PlayerGroupData.UBExecTimeData = characters.Select(c => frames.TryGetValue(c, out var frame) ? frame : new()).ToList();
            do timeline.PlayerGroupData.UBExecTimeData.Add(new()); while (timeline.PlayerGroupData.UBExecTimeData.Count < 6);
            // CSV-built timelines are always marked FrameType 1, the same value the other overload
            // uses for real-frame times.
            timeline.FrameType = 1;
            timeline.TimeLineName = name;
            TimeLineData.Add(timeline);

            // The new entry is last in the list, so its index is Count - 1; saving afterwards
            // writes both the new entry and the selection.
            SetSelectedTimeLine(TimeLineData.Count - 1);
            SaveTimeLines();
        }
        /// <summary>
        /// Starts from logic-frame or real-frame times depending on isLogic; only the logic path is
        /// rebuilt so that ties on a logic frame get a defined order.
        /// </summary>
        private static void SetUbTimes(BattleDataProcessor instance, string name, bool isLogic)
        {
            var timeline = new GuildTimelineData(1);
            timeline.PlayerGroupData.UBExecTimeData = isLogic ? instance.UbTimes : instance.UbTimesReal;
            if (isLogic)
            {
                // Each logic time is paired with the real time at the same position for that unit
                // and tagged with the unit's slot index, then all pairs are grouped by logic frame
                // across units.
                timeline.PlayerGroupData.UBExecTimeData = timeline.PlayerGroupData.UBExecTimeData.Zip(instance.UbTimesReal).Select((pair) =>
                               {
                                   return pair.Item1.Zip(pair.Item2);
                               })
                               .Select((a, i) => a.Select(pair =>
                               {
                                   return (pair, i);
                               }))
                               .SelectMany(pair => pair)
                               .GroupBy(pair => pair.pair.Item1)
                               .Select(g => g.OrderBy(p => p.pair.Item2)
                                             .Select((p, i) => (p.pair.Item1 + (i * 0.01f), p.i)))
                               .SelectMany(pair => pair)
                               .GroupBy(g => g.i)
                               .OrderBy(g => g.Key)
                               .Aggregate(new List<List<float>>() {
                                          new(), new(), new(), new(), new(), new()
                               }, (result, g) =>
                               {
                                   result[g.Key] = g.Select(p => p.Item1).ToList();
                                   return result;
                               });
            }
            timeline.PlayerGroupData.SortUbTimes();
            // Logic-frame timelines are stored as FrameType 0 and real-frame ones as 1.
            timeline.FrameType = isLogic ? 0 : 1;
            timeline.TimeLineName = name;
            TimeLineData.Add(timeline);

            SetSelectedTimeLine(TimeLineData.Count - 1);
            SaveTimeLines();
        }
        private static void SaveTimeLines()
        {
            // Just trigger the setter
            TimeLineData = TimeLineData;
        }
        /// <summary>
        /// Moves the cursor right by a share of the leftover width; with 400 available, width 256
        /// and alignment 0.5, the offset is 72. Nothing moves when the content is wider than the
        /// space.
        /// </summary>
        private static void AlignForWidth(float width, float alignment = 0.5f)
        {
            float avail = ImGui.GetContentRegionAvail().X;

            float off = (avail - width) * alignment;
            if (off > 0.0f)
                ImGui.SetCursorPosX(ImGui.GetCursorPosX() + off);
        }
        private static string CreateExcelName(BattleDataProcessor instance)
        {
            // Builds "enemy-names-damage(critical)w" from up to five player names, with damage in
            // units of 10,000; for example 12,340,000 dealt and 2,000,000 critical end in
            // "-1234(200)w".
            var name = instance.EnemyDes + "-";
            for (int i = 0; i < 5; i++)
            {
                if (instance.PlayerIds.Count > i)
                {
                    int unitid = instance.PlayerIds[i];
                    name += Utils.CacheSearchName(unitid);
                }
            }
            return name + "-" + Mathf.RoundToInt(instance.TotalDealtDamage / 10000).ToString() + "(" + (instance.TotalCriticalDamage / 10000).ToString() + ")w";
        }
        private static List<UnionBurstDetail> CreateUBDetailList(BattleDataProcessor instance)
        {
            var details = new List<UnionBurstDetail>();
            // Only the first five player slots are read, and slots beyond PlayerIds.Count are
            // skipped.
            for (var i = 0; i < 5; i++)
            {
                if (i >= instance.PlayerIds.Count)
                    continue;

                var count = 0;
                // UbTimesReal[i] is indexed in step with UbTimes[i], so it must have at least as
                // many entries for the same slot.
                foreach (var output in instance.UbTimes[i])
                {
                    // The logic frame is truncated to an int, and that same int is used to find
                    // the matching damage record.
                    int output_int = (int)output;

                    var detail = new UnionBurstDetail
                    {
                        Unitid = instance.PlayerIds[i],
                        UnionBurstTime = output_int,
                        Sorting = instance.UbTimesReal[i][count]
                    };
                    count++;

                    List<PrincessStudioDefinition.Models.Battle.PlayerDamageData> player_damage_data;
                    if (instance.PlayerUnitDamageDic.TryGetValue(instance.PlayerIds[i], out player_damage_data))
                    {
                        // Takes the first damage record at this exact logical frame with this unit
                        // as its source; when none matches, Damage and Critical keep their default
                        // values.
                        var data = player_damage_data.Find(a => a.LogicalFrameCount == output_int && a.Source == instance.PlayerIds[i]);
                        if (data != null)
                        {
                            detail.Damage = (int)data.DealtDamage;
                            detail.Critical = data.IsCritical;
                        }
                    }
                    else
                    {
                        detail.Damage = 0;
                    }
                    details.Add(detail);
                }
            }
            // Each change of the boss into the union-burst state adds a boss entry, using the
            // logical frame as its time and the render frame as its sort key.
            var boss_state_changes = instance.AllUnitStateChangeDic[instance.EnemyUnitid];
            foreach (var boss_state_change in boss_state_changes)
            {
                if (boss_state_change.ChangStateTo == PcrBase.ActionState.UnionBurst)
                {
                    var detail = new UnionBurstDetail
                    {
                        IsBossUnionBurst = true,
                        UnionBurstTime = boss_state_change.CurrentLogicalFrameCount,
                        Sorting = boss_state_change.CurrentRenderFrameCount
                    };
                    details.Add(detail);
                }
            }
            return details;
        }
        private void CallExcelHelper(BattleDataProcessor instance)
        {
            var excelName = CreateExcelName(instance);
            // UnionBurstExecTime gets a nested copy of the per-unit lists, and the expected and
            // base damage are stored rounded in units of 10,000.
            var ubExecTime = new GuildTimelineData(new(instance.UbTimes), instance.RandomSeed,
                                                   instance.AllUnitStateChangeDic, instance.AllUnitAbnormalStateDic,
                                                   instance.AllUnitHPDic, instance.AllUnitTPDic,
                                                   instance.AllUnitSkillExecDic, instance.PlayerUnitDamageDic,
                                                   instance.BossDefChangeDic, instance.BossMgcDefChangeDic,
                                                   instance.ClanBattleDamageList, new())
            {
                UnionBurstExecTime = instance.UbTimes.Select(l => l.Select(a => a).ToList()).ToList(),
                ExpectedDamage = Mathf.RoundToInt(instance.TotalExpectedDamage / 10000),
                BaseDamage = Mathf.RoundToInt((instance.TotalDealtDamage - instance.TotalCriticalDamage) / 10000),
                TimeLineName = excelName,
                UnionBurstDetails = CreateUBDetailList(instance)
            };

            // The export returns a message string; setting m_open makes FillInsideWindow show it
            // in the message popup on the next frames.
            messages = EXCELHelper.OutputGuildTimeLine(ubExecTime, instance, excelName);
            m_open = true;
        }
        public void MessageBox()
        {
            // The minimum size is 200 by 100 and the maximum is the message's text size; the popup
            // is re-centered and reopened on every call.
            ImGui.SetNextWindowSizeConstraints(new(200, 100), new(ImGui.CalcTextSize(messages).X, ImGui.CalcTextSize(messages).Y));
            ImGui.SetNextWindowPos(new Vector2(ImGui.GetIO().DisplaySize.X * 0.5f, ImGui.GetIO().DisplaySize.Y * 0.5f),
                ImGuiCond.Always, new Vector2(0.5f, 0.5f));
            ImGui.OpenPopup($"{PsImGuiWindows.ExcelTimeLine}");

            if (ImGui.BeginPopupModal($"{PsImGuiWindows.ExcelTimeLine}", ref m_open, ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoDocking))
            {
                // Centers the text inside the popup from the window size and the measured text
                // size.
                ImGui.SetCursorPosX((ImGui.GetWindowSize().X - 1.0f * ImGui.CalcTextSize(messages).X) / 2.0f);
                ImGui.SetCursorPosY((ImGui.GetWindowSize().Y - 1.0f * ImGui.CalcTextSize(messages).Y) / 2.0f);
                ImGui.Text(messages);
                ImGui.EndPopup();
            }
        }

        private void show_context_menu(BattleDataProcessor instance)
        {
            // The menu item is always clickable, but the action runs only when the result is not
            // in battle; in battle the click just closes the menu.
            if (ImGui.MenuItem("Save Timeline") && !instance.InBattle)
            {
                selected_instance = instance;
                open_tl_modal = true;
                timeline_name = "Unamed Solution";
            }

            if (ImGui.MenuItem("View In Battle Visualizer") && !instance.InBattle)
            {
                // Each visualizer is registered in the overlay's collection and docked into the
                // document split when that split exists.
                var battleVisualized = new BattleVisualizer(instance);
                PsImGuiOverlay.m_battleVisualizers.TryAdd(battleVisualized, true);
                PsImGuiOverlay.document_split?.DockWindow(battleVisualized);
            }

            if (ImGui.MenuItem("Save Timeline Using Csv Log") && !instance.InBattle)
            {
                selected_instance = instance;
                open_tl_csv_modal = true;
                timeline_name = "Unamed Solution";
            }

            if (ImGui.MenuItem("Edit Timeline Using Assembly File") && AutoUB_CLI.Editor != null)
            {
                // The editor receives the assembly text and the unit-info JSON joined by "//";
                // this item needs a present editor instead of a finished battle.
                var asm_text = EXCELHelper.GenerateLua2AsmString(instance);
                var json_text = EXCELHelper.CreateUnitInfos(instance);
                var format = asm_text + "//" + json_text;
                AutoUB_CLI.Editor.AllText = format;
            }

            if (ImGui.MenuItem("Export Timeline") && !instance.InBattle)
                CallExcelHelper(instance);

            // Closes the popup opened by ContextMenuTargetItem, so this method may run only after
            // BeginPopupContextItem has returned true.
            ImGui.EndPopup();
        }

        private void ContextMenuTargetItem(string item_id, BattleDataProcessor instance)
        {
            // With an ID, the menu is keyed to that string; without one, BeginPopupContextItem
            // uses the ID of the item drawn just before.
            if (item_id != null)
            {
                if (ImGui.BeginPopupContextItem(item_id))
                {
                    show_context_menu(instance);
                }
            }
            else
            {
                if (ImGui.BeginPopupContextItem())
                {
                    show_context_menu(instance);
                }
            }
        }
    }

}
