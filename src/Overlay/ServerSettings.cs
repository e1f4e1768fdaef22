/*
 * Draws an ImGui side panel for editing the session's server configuration and pushes some of
 * those edits into the running game's user data. Show draws only when the menu-bar toggle is on
 * and pins the window to the right quarter of the viewport. FillInsideWindow lays out a two-column
 * table in which each section method adds a header row plus one row per setting, with the label in
 * column 0 and the editor in column 1. Each editor compares the value before and after its widget
 * in the same frame, and on a change it writes back to ApiController.Session.Config or
 * BattleConfigurations and calls RpcManager.SaveConfig. Talent and team-skill edits also rebuild
 * lists handed to PrincessKnightInfo, while static arrays act as the ref targets the combo boxes
 * write into.
 */
using Elements;
using ImGuiNET;
using PrincessStudio.Overlay.Base;
using PrincessStudioDefinition;
using PrincessStudioDefinition.Config;
using PrincessStudioDefinition.Controllers;
using PrincessStudioDefinition.Models;
using PrincessStudioDefinition.Models.Db;
using PrincessStudioDefinition.Models.Overlay.Enum;
using PrincessStudioDefinition.Utility;
using System.Numerics;

namespace PrincessStudio.Overlay
{
    /// <summary>
    /// Window subclass drawn once per frame through Show. All section helpers are static and read
    /// their state from ApiController.Session, BattleConfigurations and MasterDataContext rather
    /// than from the instance.
    /// </summary>
    internal class ServerSettings : Window
    {
        /// <summary>
        /// Backing field for Instance, created on first access.
        /// </summary>
        private static ServerSettings instance;

        public static ServerSettings Instance
        {
            get
            {
                // The ServerConfigurations enum name becomes the window name, which Show later
                // passes to ImGui.Begin as the window id.
                if (instance == null)
                    instance = new ServerSettings(PsImGuiWindows.ServerConfigurations.ToString());

                return instance;
            }
        }

        /// <summary>
        /// Copy of the stored minion ids. TreeMinion reloads it on every row, writes an accepted
        /// edit into it and then stores the whole array back.
        /// </summary>
        private static int[] minionValuesCache = BattleConfigurations.MinionValues.Get().ToArray();

        /// <summary>
        /// Parallel arrays in which index i holds the node id and enhance level of entry i of
        /// TalentSkillLastEnhancedPageNodeList. They are the ref targets for the talent combo
        /// boxes. Static initializers run on first use of the class, so they read the session
        /// config at that moment.
        /// </summary>
        private static int[] _talentNodeIds = ApiController.Session.Config.TalentSkillLastEnhancedPageNodeList.Select(x => (int)x.NodeId).ToArray();
        private static int[] _talentEnhanceLevels = ApiController.Session.Config.TalentSkillLastEnhancedPageNodeList.Select(x => x.EnhanceLevel).ToArray();

        /// <summary>
        /// Same idea for the single team skill node: these two fields are the ref targets for the
        /// team node combos.
        /// </summary>
        private static int _teamNodeId = (int)ApiController.Session.Config.TeamSkillLatestNode.NodeId;
        private static int _teamEnhanceLevel = ApiController.Session.Config.TeamSkillLatestNode.EnhanceLevel;

        public ServerSettings(string name, Window parent = null) : base(name, parent)
        {
        }

        /// <summary>
        /// Called every frame. It returns early until the menu bar exists and this window's toggle
        /// is on.
        /// </summary>
        public override void Show()
        {
            if (PsImGuiOverlay.m_menuBar == null)
                return;

            // The toggle is looked up by a tuple key made of that enum value and the window's enum
            // name, and its state decides whether the panel draws this frame.
            if (!PsImGuiOverlay.m_menuBar.buttons[(PrincessStudioDefinition.Models.Battle.UnitCtrl.BuffParamKind.IGNORE_UNIT_CHECK_FLAG, $"{PsImGuiWindows.ServerConfigurations}")].state)
                return;

            // Position and size are reapplied every frame. On a 1920x1080 viewport the window
            // starts at x = 1920 * .75 = 1440, y = 23, and is 480 wide and 1080 tall.
            ImGui.SetNextWindowPos(new Vector2(ImGui.GetMainViewport().Size.X * .75f, 23));
            ImGui.SetNextWindowSize(new Vector2(ImGui.GetMainViewport().Size.X * .25f, ImGui.GetMainViewport().Size.Y));
            // NoMove and NoResize stop the user from changing the geometry set above.
            ImGui.Begin(m_name, ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoResize);
            FillInsideWindow();
            ImGui.End();
        }

        protected override void FillInsideWindow()
        {
            // Tighter frame padding for every row. It is popped after the if, so push and pop stay
            // balanced whether or not the table began.
            ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(2f, 2f));
            // BeginTable returns false when nothing needs drawing. EndTable may only follow a true
            // result, which is why it sits inside the if.
            if (ImGui.BeginTable(PsImGuiWindows.ServerConfigurations.ToString(),
                2,
                ImGuiTableFlags.ContextMenuInBody |
                ImGuiTableFlags.RowBg |
                ImGuiTableFlags.BordersInnerH |
                ImGuiTableFlags.BordersOuterH |
                ImGuiTableFlags.BordersInnerV |
                ImGuiTableFlags.BordersOuterV))
            {
                // The order of these calls fixes the order of the sections in the table, because
                // each one appends its own rows.
                TreeGeneral();

                TreeEnemyHPRatios();

                TreeMinion();

                TreeTalentLevelInfo();

                TreeTalentSkillLastEnhancedPageNodeList();

                TeamSkillLatestNode();

                ImGui.EndTable();
            }
            ImGui.PopStyleVar();
        }

        /// <summary>
        /// Shows four rows: clan battle id, lap and seed, all read from Session.Config, plus the
        /// limit time kept in BattleConfigurations.
        /// </summary>
        private static void TreeGeneral()
        {
            // The index order of these labels must match the switch cases below.
            var items = new List<string>
            {
                "clan_battle_id".GetLocalizedValue(),
                "current_lap".GetLocalizedValue(),
                "current_seed".GetLocalizedValue(),
                "limit_time".GetLocalizedValue(),
            };

            ImGui.PushID("General");
            {
                ImGui.TableNextRow();
                ImGui.TableSetColumnIndex(0);

                ImGui.AlignTextToFramePadding();

                // Forcing the header open every frame means it cannot stay collapsed.
                ImGui.SetNextItemOpen(true);

                // When TreeNode returns true it pushes onto the tree stack; the TreePop at the end
                // of the if balances it.
                var isOpen = ImGui.TreeNode("General");

                ImGui.TableSetColumnIndex(1);

                if (isOpen)
                {
                    // The bound of 4 matches the four labels in items.
                    for (int i = 0; i < 4; i++)
                    {
                        var item = items[i];
                        // A per-row ID keeps the empty-labelled InputInt widgets from sharing one
                        // ImGui id.
                        ImGui.PushID($"{item}{i}");

                        ImGui.TableNextRow();
                        ImGui.TableSetColumnIndex(0);

                        // Leaf with NoTreePushOnOpen draws a bulleted label that pushes nothing,
                        // so these rows need no TreePop.
                        var treeNodeFlags = ImGuiTreeNodeFlags.Leaf |
                            ImGuiTreeNodeFlags.Bullet |
                            ImGuiTreeNodeFlags.SpanFullWidth |
                            ImGuiTreeNodeFlags.NoTreePushOnOpen;

                        ImGui.AlignTextToFramePadding();

                        // True means the value did not change. A case sets it to false only when
                        // its widget changed the value this frame.
                        var refFlagCondition = true;

                        if (ApiController.Session.Config == null) return;

                        // Cases 0 to 2 copy the config value into a local, let InputInt edit it,
                        // and write it back whether or not it changed. The before/after comparison
                        // then decides whether to save.
                        switch (i)
                        {
                            case 0:
                                {
                                    ImGui.TreeNodeEx(item,
                                        treeNodeFlags);

                                    ImGui.TableSetColumnIndex(1);
                                    ImGui.SetNextItemWidth(150f);

                                    var value = ApiController.Session.Config.ClanBattleId;
                                    var before = value;

                                    // The empty label relies on the pushed row ID for uniqueness.
                                    // The step buttons change the value by 1.
                                    ImGui.InputInt("", ref value);

                                    ApiController.Session.Config.ClanBattleId = value;

                                    refFlagCondition = before == value;
                                }
                                break;
                            case 1:
                                {

                                    ImGui.TreeNodeEx(item,
                                        treeNodeFlags);

                                    ImGui.TableSetColumnIndex(1);
                                    ImGui.SetNextItemWidth(150f);

                                    var value = ApiController.Session.Config.Lap;
                                    var before = value;

                                    ImGui.InputInt("", ref value);

                                    ApiController.Session.Config.Lap = value;

                                    refFlagCondition = before == value;
                                }
                                break;
                            case 2:
                                {
                                    ImGui.TreeNodeEx(item,
                                        treeNodeFlags);

                                    ImGui.TableSetColumnIndex(1);
                                    ImGui.SetNextItemWidth(150f);

                                    var value = ApiController.Session.Config.Seed;
                                    var before = value;

                                    ImGui.InputInt("", ref value);

                                    ApiController.Session.Config.Seed = value;

                                    refFlagCondition = before == value;
                                }
                                break;
                            case 3:
                                {
                                    ImGui.TreeNodeEx(item,
                                        treeNodeFlags);

                                    ImGui.TableSetColumnIndex(1);
                                    ImGui.SetNextItemWidth(150f);

                                    // The limit time is stored through BattleConfigurations.Set.
                                    // refFlagCondition stays true for this row, so no SaveConfig
                                    // call follows it.
                                    var value = BattleConfigurations.LimitTimeValue.Get();

                                    ImGui.InputInt("", ref value);

                                    BattleConfigurations.LimitTimeValue.Set(value);
                                }
                                break;
                        }

                        // Saving happens in the same frame as the edit, so each frame that changes
                        // a value triggers one save.
                        if (!refFlagCondition)
                        {
                            RpcManager.SaveConfig();
                        }

                        ImGui.NextColumn();

                        ImGui.PopID();
                    }
                    // Balances the TreeNode that returned true above.
                    ImGui.TreePop();
                }

                ImGui.PopID();
            }
        }

        /// <summary>
        /// Shows five rows that edit EnemyHpRatios[0] through [4] in place in the session config.
        /// </summary>
        private static void TreeEnemyHPRatios()
        {
            ImGui.PushID("Enemy HP Ratios");
            {
                ImGui.TableNextRow();
                ImGui.TableSetColumnIndex(0);

                ImGui.AlignTextToFramePadding();

                ImGui.SetNextItemOpen(true);

                var isOpen = ImGui.TreeNode("Enemy HP Ratios");

                ImGui.TableSetColumnIndex(1);

                if (isOpen)
                {
                    // Five rows means EnemyHpRatios is read at indexes 0 to 4.
                    for (int i = 0; i < 5; i++)
                    {
                        var item = $"Enemy_{i}";
                        ImGui.PushID($"{item}{i}");

                        ImGui.TableNextRow();
                        ImGui.TableSetColumnIndex(0);

                        var treeNodeFlags = ImGuiTreeNodeFlags.Leaf |
                            ImGuiTreeNodeFlags.Bullet |
                            ImGuiTreeNodeFlags.SpanFullWidth |
                            ImGuiTreeNodeFlags.NoTreePushOnOpen;

                        ImGui.AlignTextToFramePadding();

                        var refFlagCondition = true;

                        if (ApiController.Session.Config == null) return;

                        switch (i)
                        {
                            case 0:
                                {
                                    ImGui.TreeNodeEx(item,
                                        treeNodeFlags);

                                    ImGui.TableSetColumnIndex(1);
                                    ImGui.SetNextItemWidth(150f);

                                    // Snapshot of the element taken before the widget runs.
                                    var val = ApiController.Session.Config.EnemyHpRatios[i];

                                    // A ref to the array element is passed, so InputInt writes
                                    // straight into the config. Unlike TreeGeneral, there is no
                                    // separate write-back step.
                                    ImGui.InputInt("", ref ApiController.Session.Config.EnemyHpRatios[i]);

                                    // A mismatch between the snapshot and the element after the
                                    // widget marks the row as changed.
                                    refFlagCondition = val == ApiController.Session.Config.EnemyHpRatios[i];
                                }
                                break;
                            case 1:
                                {
                                    ImGui.TreeNodeEx(item,
                                        treeNodeFlags);

                                    ImGui.TableSetColumnIndex(1);
                                    ImGui.SetNextItemWidth(150f);

                                    var val = ApiController.Session.Config.EnemyHpRatios[i];

                                    ImGui.InputInt("", ref ApiController.Session.Config.EnemyHpRatios[i]);

                                    refFlagCondition = val == ApiController.Session.Config.EnemyHpRatios[i];
                                }
                                break;
                            case 2:
                                {
                                    ImGui.TreeNodeEx(item,
                                        treeNodeFlags);

                                    ImGui.TableSetColumnIndex(1);
                                    ImGui.SetNextItemWidth(150f);

                                    var val = ApiController.Session.Config.EnemyHpRatios[i];

                                    ImGui.InputInt("", ref ApiController.Session.Config.EnemyHpRatios[i]);

                                    refFlagCondition = val == ApiController.Session.Config.EnemyHpRatios[i];
                                }
                                break;
                            case 3:
                                {
                                    ImGui.TreeNodeEx(item,
                                        treeNodeFlags);

                                    ImGui.TableSetColumnIndex(1);
                                    ImGui.SetNextItemWidth(150f);

                                    var val = ApiController.Session.Config.EnemyHpRatios[i];

                                    ImGui.InputInt("", ref ApiController.Session.Config.EnemyHpRatios[i]);

                                    refFlagCondition = val == ApiController.Session.Config.EnemyHpRatios[i];
                                }
                                break;
                            case 4:
                                {
                                    ImGui.TreeNodeEx(item,
                                        treeNodeFlags);

                                    ImGui.TableSetColumnIndex(1);
                                    ImGui.SetNextItemWidth(150f);

                                    var val = ApiController.Session.Config.EnemyHpRatios[i];

                                    ImGui.InputInt("", ref ApiController.Session.Config.EnemyHpRatios[i]);

                                    refFlagCondition = val == ApiController.Session.Config.EnemyHpRatios[i];
                                }
                                break;
                        }

                        if (!refFlagCondition)
                        {
                            RpcManager.SaveConfig();
                        }

                        ImGui.NextColumn();

                        ImGui.PopID();
                    }
                    ImGui.TreePop();
                }

                ImGui.PopID();
            }
        }

        /// <summary>
        /// Shows five minion id rows backed by BattleConfigurations.MinionValues, with a range
        /// check on each edit.
        /// </summary>
        private static void TreeMinion()
        {
            ImGui.PushID("Minions IDs");
            {
                ImGui.TableNextRow();
                ImGui.TableSetColumnIndex(0);

                ImGui.AlignTextToFramePadding();

                ImGui.SetNextItemOpen(true);

                var isOpen = ImGui.TreeNode("Minions IDs");

                ImGui.TableSetColumnIndex(1);

                if (isOpen)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        var item = $"Minion_{i}";
                        ImGui.PushID($"{item}{i}");

                        ImGui.TableNextRow();
                        ImGui.TableSetColumnIndex(0);

                        var treeNodeFlags = ImGuiTreeNodeFlags.Leaf |
                            ImGuiTreeNodeFlags.Bullet |
                            ImGuiTreeNodeFlags.SpanFullWidth |
                            ImGuiTreeNodeFlags.NoTreePushOnOpen;

                        ImGui.AlignTextToFramePadding();

                        var refFlagCondition = true;

                        // The cache is reloaded from the stored values at the start of each row.
                        // It only keeps an edit for the row that made it, and the Set below is
                        // what persists that edit.
                        minionValuesCache = BattleConfigurations.MinionValues.Get().ToArray();

                        switch (i)
                        {
                            case 0:
                                {
                                    ImGui.TreeNodeEx(item,
                                        treeNodeFlags);

                                    ImGui.TableSetColumnIndex(1);
                                    ImGui.SetNextItemWidth(150f);

                                    var value = minionValuesCache[i];

                                    ImGui.InputInt("", ref value);

                                    // Accepts 0 or a value in Enumerable.Range(400000, 500000),
                                    // whose start and count cover 400000 through 899999. For
                                    // example, 450001 is kept and 900000 is dropped. A dropped
                                    // value never reaches the cache, so the field shows the stored
                                    // value again next frame.
                                    if (value == 0 || Enumerable.Range(400000, 500000).Contains(value))
                                    {
                                        minionValuesCache[i] = value;
                                    }

                                    // Compares against a fresh Get. A rejected input leaves this
                                    // true, so nothing is stored.
                                    refFlagCondition = minionValuesCache[i] == BattleConfigurations.MinionValues.Get()[i];
                                }
                                break;
                            case 1:
                                {
                                    ImGui.TreeNodeEx(item,
                                        treeNodeFlags);

                                    ImGui.TableSetColumnIndex(1);
                                    ImGui.SetNextItemWidth(150f);

                                    var value = minionValuesCache[i];

                                    ImGui.InputInt("", ref value);

                                    if (value == 0 || Enumerable.Range(400000, 500000).Contains(value))
                                    {
                                        minionValuesCache[i] = value;
                                    }

                                    refFlagCondition = minionValuesCache[i] == BattleConfigurations.MinionValues.Get()[i];
                                }
                                break;
                            case 2:
                                {
                                    ImGui.TreeNodeEx(item,
                                        treeNodeFlags);

                                    ImGui.TableSetColumnIndex(1);
                                    ImGui.SetNextItemWidth(150f);

                                    var value = minionValuesCache[i];

                                    ImGui.InputInt("", ref value);

                                    if (value == 0 || Enumerable.Range(400000, 500000).Contains(value))
                                    {
                                        minionValuesCache[i] = value;
                                    }

                                    refFlagCondition = minionValuesCache[i] == BattleConfigurations.MinionValues.Get()[i];
                                }
                                break;
                            case 3:
                                {
                                    ImGui.TreeNodeEx(item,
                                        treeNodeFlags);

                                    ImGui.TableSetColumnIndex(1);
                                    ImGui.SetNextItemWidth(150f);

                                    var value = minionValuesCache[i];

                                    ImGui.InputInt("", ref value);

                                    if (value == 0 || Enumerable.Range(400000, 500000).Contains(value))
                                    {
                                        minionValuesCache[i] = value;
                                    }

                                    refFlagCondition = minionValuesCache[i] == BattleConfigurations.MinionValues.Get()[i];
                                }
                                break;
                            case 4:
                                {
                                    ImGui.TreeNodeEx(item,
                                        treeNodeFlags);

                                    ImGui.TableSetColumnIndex(1);
                                    ImGui.SetNextItemWidth(150f);

                                    var value = minionValuesCache[i];

                                    ImGui.InputInt("", ref value);

                                    if (value == 0 || Enumerable.Range(400000, 500000).Contains(value))
                                    {
                                        minionValuesCache[i] = value;
                                    }

                                    refFlagCondition = minionValuesCache[i] == BattleConfigurations.MinionValues.Get()[i];
                                }
                                break;
                        }

                        if (!refFlagCondition)
                        {
                            // Stores a copy of the whole cache, not just element i.
                            BattleConfigurations.MinionValues.Set(minionValuesCache.ToArray());
                        }

                        ImGui.NextColumn();

                        ImGui.PopID();
                    }
                    ImGui.TreePop();
                }

                ImGui.PopID();
            }
        }

        /// <summary>
        /// Shows one combo per talent area type except NONE and ALL_OUT. Each combo edits
        /// Session.Config.TalentLevels.
        /// </summary>
        private static void TreeTalentLevelInfo()
        {
            ImGui.PushID("Princess Knight Talent Level Info");
            {
                ImGui.TableNextRow();
                ImGui.TableSetColumnIndex(0);

                ImGui.AlignTextToFramePadding();

                var isOpen = true;

                if (ApiController.Session.Config == null) return;

                ImGui.SetNextItemOpen(isOpen);

                isOpen = ImGui.TreeNode("Princess Knight Talent Level Info");

                ImGui.TableSetColumnIndex(1);

                if (isOpen)
                {
                    // Enum.GetValues yields the members in order of their underlying values.
                    foreach (Elements.TalentQuestDefine.eTalentAreaType talentType in Enum.GetValues(typeof(Elements.TalentQuestDefine.eTalentAreaType)))
                    {
                        switch (talentType)
                        {
                            case Elements.TalentQuestDefine.eTalentAreaType.NONE:
                                break;
                            case Elements.TalentQuestDefine.eTalentAreaType.ALL_OUT:
                                break;
                            default:
                                var item = talentType.ToString();
                                var label = "TalentType" + item;
                                // Area type value n maps to TalentLevels[n - 1]; for example,
                                // value 1 reads index 0. cache is the level before the combo runs.
                                var cache = ApiController.Session.Config.TalentLevels[(int)talentType - 1];

                                // The choices are the TalentLevel of every experienceTalentLevels
                                // row. The ref points at the config array element, so a selection
                                // lands in the config directly, and flagCondition then saves and
                                // rebuilds the game-side list.
                                CreatePropertyComboBox(item, label, cache, ref ApiController.Session.Config.TalentLevels[(int)talentType - 1], [.. MasterDataContext.Instance.experienceTalentLevels.Select(x => (int)x.TalentLevel)], flagCondition);
                            
                                break;
                        }
                    }

                    ImGui.TreePop();
                }

                // Runs every frame from CreatePropertyComboBox, so it has to act only when the
                // level actually changed.
                void flagCondition(int cache, int value)
                {
                    // cache is the level read before the combo; value is the array element after
                    // it.
                    if (cache != value)
                    {
                        RpcManager.SaveConfig();

                        // Pushes the updated levels into PrincessKnightInfo so the game sees the
                        // new totals.
                        SetTalentLevelInfoList();
                    }
                }

                ImGui.PopID();
            }
        }

        /// <summary>
        /// Shows five pairs of combos, node id and enhance level, for the first five entries of
        /// TalentSkillLastEnhancedPageNodeList.
        /// </summary>
        private static void TreeTalentSkillLastEnhancedPageNodeList()
        {
            ImGui.PushID("Talent Skill Last Enhanced Page Node List");
            {
                ImGui.TableNextRow();
                ImGui.TableSetColumnIndex(0);

                ImGui.AlignTextToFramePadding();

                var isOpen = true;

                if (ApiController.Session.Config == null) return;

                ImGui.SetNextItemOpen(isOpen);

                isOpen = ImGui.TreeNode("Talent Skill Last Enhanced Page Node List");

                ImGui.TableSetColumnIndex(1);

                if (isOpen)
                {
                    // The ref targets are refreshed from the config on every open frame, so each
                    // combo starts from the stored value. A selection then only survives through
                    // the handler writing it back to the config.
                    _talentNodeIds = [.. ApiController.Session.Config.TalentSkillLastEnhancedPageNodeList.Select(x => (int)x.NodeId)];
                    _talentEnhanceLevels = [.. ApiController.Session.Config.TalentSkillLastEnhancedPageNodeList.Select(x => x.EnhanceLevel)];

                    // Indexes 0 to 4 of TalentSkillLastEnhancedPageNodeList are read, so that list
                    // is expected to hold five entries.
                    for (int i = 0; i < 5; i++)
                    {
                        string propertyName = $"Talent Node {i + 1} Id";
                        string idString = $"{propertyName}{i}";
                        var cache = (int)ApiController.Session.Config.TalentSkillLastEnhancedPageNodeList[i].NodeId;
                        // The node id choices are every NodeId in talentSkillNodes, rebuilt for
                        // each row on each frame.
                        var indexedList = MasterDataContext.Instance.talentSkillNodes.Select(x => (int)x.NodeId).ToList();

                        string e_propertyName = $"Talent Node {i + 1} Enhance Level";
                        string e_idString = $"{propertyName}{i}";
                        var e_cache = ApiController.Session.Config.TalentSkillLastEnhancedPageNodeList[i].EnhanceLevel;
                        // Enhance level choices are 0 through 5, that is, Range(0, 6).
                        var e_indexedList = Enumerable.Range(0, 6).ToList();

                        // The callback runs synchronously inside CreatePropertyComboBox, so the
                        // captured i is still this iteration's index when it runs.
                        CreatePropertyComboBox(propertyName, idString, cache, ref _talentNodeIds[i], indexedList,
                            (int cache, int value) =>
                            {
                                if (cache != value)
                                {
                                    // Writes the chosen id into the config entry, saves, then
                                    // rebuilds the game's node list from the updated config.
                                    ApiController.Session.Config.TalentSkillLastEnhancedPageNodeList[i].NodeId = value;
                                    RpcManager.SaveConfig();

                                    SetTalentSkillLastEnhancedPageNodeList();
                                }
                            }
                        );

                        // The enhance-level combo follows the same pattern, targeting entry i's
                        // EnhanceLevel.
                        CreatePropertyComboBox(e_propertyName, e_idString, e_cache, ref _talentEnhanceLevels[i], e_indexedList,
                            (int cache, int value) =>
                            {
                                if (cache != value)
                                {
                                    ApiController.Session.Config.TalentSkillLastEnhancedPageNodeList[i].EnhanceLevel = value;
                                    RpcManager.SaveConfig();

                                    SetTalentSkillLastEnhancedPageNodeList();
                                }
                            }
                        );
                    }
                    ImGui.TreePop();
                }

                ImGui.PopID();
            }
        }

        /// <summary>
        /// Shows two combos for the single team skill node, its id and enhance level.
        /// </summary>
        private static void TeamSkillLatestNode()
        {
            ImGui.PushID("Talent Skill Latest Node");
            {
                ImGui.TableNextRow();
                ImGui.TableSetColumnIndex(0);

                ImGui.AlignTextToFramePadding();

                var isOpen = true;

                if (ApiController.Session.Config == null) return;

                ImGui.SetNextItemOpen(isOpen);

                isOpen = ImGui.TreeNode("Talent Skill Latest Node");

                ImGui.TableSetColumnIndex(1);

                if (isOpen)
                {
                    // Refreshed from the config each open frame, as in the talent node section.
                    _teamNodeId = (int)ApiController.Session.Config.TeamSkillLatestNode.NodeId;
                    _teamEnhanceLevel = ApiController.Session.Config.TeamSkillLatestNode.EnhanceLevel;

                    string propertyName = "Team Node Id";
                    var cache = (int)ApiController.Session.Config.TeamSkillLatestNode.NodeId;
                    // The node id choices are every NodeId in teamSkillNodes.
                    var indexedList = MasterDataContext.Instance.teamSkillNodes.Select(x => (int)x.NodeId).ToList();

                    string e_propertyName = "Team Node Enhance Level";
                    var e_cache = ApiController.Session.Config.TeamSkillLatestNode.EnhanceLevel;
                    var e_indexedList = Enumerable.Range(0, 6).ToList();

                    // A node id change is saved to the config. SetTeamSkillLatestNode runs only
                    // from the enhance-level handler.
                    CreatePropertyComboBox(propertyName, propertyName, cache, ref _teamNodeId, indexedList, flagConditionNodeId);

                    CreatePropertyComboBox(e_propertyName, e_propertyName, e_cache, ref _teamEnhanceLevel, e_indexedList, flagConditionEnhanceLevel);

                    ImGui.TreePop();
                }

                void flagConditionNodeId(int cache, int value)
                {
                    if (cache != value)
                    {
                        ApiController.Session.Config.TeamSkillLatestNode.NodeId = value;
                        RpcManager.SaveConfig();
                    }
                }

                void flagConditionEnhanceLevel(int cache, int value)
                {
                    if (cache != value)
                    {
                        ApiController.Session.Config.TeamSkillLatestNode.EnhanceLevel = value;
                        RpcManager.SaveConfig();

                        // Pushes the team node to PrincessKnightInfo after the level is saved.
                        SetTeamSkillLatestNode();
                    }
                }

                ImGui.PopID();
            }
        }

        /// <summary>
        /// Draws a label row and a combo previewing cache; picking an entry writes it to value.
        /// saveAction then runs every frame with (cache, value), so each caller's handler must
        /// compare the two itself.
        /// </summary>
        private static void CreatePropertyComboBox(string propertyName, string idString, int cache, ref int value, List<int> indexedList, Action<int, int> saveAction)
        {
            ImGui.PushID(idString);
            {
                ImGui.TableNextRow();
                ImGui.TableSetColumnIndex(0);

                var treeNodeFlags = ImGuiTreeNodeFlags.Leaf |
                    ImGuiTreeNodeFlags.Bullet |
                    ImGuiTreeNodeFlags.SpanFullWidth |
                    ImGuiTreeNodeFlags.NoTreePushOnOpen;

                ImGui.AlignTextToFramePadding();

                ImGui.TreeNodeEx(propertyName,
                    treeNodeFlags);

                ImGui.TableSetColumnIndex(1);

                ImGui.SetNextItemWidth(150f);

                // The "##" prefix hides the label text while keeping it part of the widget id.
                if (ImGui.BeginCombo("##" + propertyName, $"{cache}"))
                {
                    for (int i = 0; i < indexedList.Count; i++)
                    {
                        // Both strings share idString, so this is true only when indexedList[i]
                        // equals cache and i is the first index of cache. With list [5, 7, 5] and
                        // cache 5, IndexOf returns 0 and only row 0 is marked.
                        bool isSelected = $"{indexedList[i]}###{idString}_{i}" == $"{cache}###{idString}_{indexedList.IndexOf(cache)}";
                        // Text after "###" forms the id, so it depends on idString and i rather
                        // than on the shown number.
                        if (ImGui.Selectable($"{indexedList[i]}###{idString}_{i}", isSelected))
                        {
                            value = indexedList[i];
                        }
                        if (isSelected)
                        {
                            // Focuses the current entry when the popup opens.
                            ImGui.SetItemDefaultFocus();
                        }
                    }

                    ImGui.EndCombo();
                }

                // Saves when the selection differs from the value before the combo. Each caller's
                // saveAction also saves on the same difference.
                if (cache != value)
                {
                    RpcManager.SaveConfig();
                }

                // Runs on every call, changed or not.
                saveAction(cache, value);

                ImGui.NextColumn();

                ImGui.PopID();
            }
        }

        /// <summary>
        /// Rebuilds the game's talent level list from TalentLevels. Each level becomes talent_id =
        /// index + 1 and total_point from the experience row with that level, or 0 if there is
        /// none.
        /// </summary>
        private static void SetTalentLevelInfoList()
        {
            // Needs the session config; without it this throws instead of pushing a partial list.
            if (ApiController.Session.Config == null) throw new NullReferenceException();

            // Example: TalentLevels[2] = 10 gives talent_id 3 and the TotalPoint of the row whose
            // TalentLevel is 10. SingleOrDefault throws if two rows share a level.
            var list = ApiController.Session.Config.TalentLevels
                        .Select((talentLevel, index) => new PrincessStudioDefinition.Models.TalentLevelInfo
                        {
                            TalentId = index + 1,
                            TotalPoint = MasterDataContext.Instance.experienceTalentLevels.SingleOrDefault(x => x.TalentLevel == talentLevel)?.TotalPoint ?? 0
                        })
                        .ToList();

            // The game method takes the runtime's Il2Cpp list type, so the managed list is copied
            // into one.
            var il2cppList = new Il2CppSystem.Collections.Generic.List<Elements.TalentLevelInfo>();

            foreach (var item in list)
            {
                il2cppList.Add(new Elements.TalentLevelInfo
                {
                    talent_id = item.TalentId,
                    total_point = item.TotalPoint
                });
            }

            // Hands the full rebuilt list to PrincessKnightInfo in one call.
            Singleton<UserData>.Instance.PrincessKnightInfo.SetTalentLevelInfoList(il2cppList);
        }

        /// <summary>
        /// Rebuilds the game's enhanced node list from the configured entries on the highest page,
        /// plus all of their prerequisite nodes.
        /// </summary>
        private static void SetTalentSkillLastEnhancedPageNodeList()
        {
            // For each non-zero PreNode* property of type long, AddPreNodes records the
            // prerequisite with a computed level and then recurses into its own prerequisites.
            // TryAdd keeps the first value, so a node already present keeps its level.
            void AddPreNodes(TalentSkillNode talentSkillNode, Dictionary<long, int> talentSkillLastEnhancedPageNodeDictionary)
            {
                foreach (var prop in typeof(TalentSkillNode).GetProperties().Where(prop => prop.Name.StartsWith("PreNode") && prop.PropertyType == typeof(long)))
                {
                    long preNodeId = (long)(prop.GetValue(talentSkillNode) ?? throw new NullReferenceException());

                    if (preNodeId != 0)
                    {
                        TalentSkillNode skillNode = MasterDataContext.Instance.talentSkillNodes.SingleOrDefault(x => x.NodeId == preNodeId);

                        int enhanceLevel = 0;

                        // The level is the count of EnhanceLevelId* properties on the prerequisite
                        // that are non-zero. A node with three non-zero ids gets 3, and an id
                        // missing from master data gets 0.
                        if (skillNode != null)  enhanceLevel = typeof(TalentSkillNode).GetProperties().Where(prop => prop.Name.StartsWith("EnhanceLevelId") && (long)(prop.GetValue(skillNode) ?? throw new NullReferenceException()) != 0).Count();

                        talentSkillLastEnhancedPageNodeDictionary.TryAdd(preNodeId, enhanceLevel);

                        if (skillNode != null) AddPreNodes(skillNode, talentSkillLastEnhancedPageNodeDictionary);
                    }
                }
            }

            if (ApiController.Session.Config == null) throw new NullReferenceException();

            // Entries with level 0 are skipped. A NodeId absent from talentSkillNodes throws
            // rather than being filtered out.
            var currentTalentSkillLastEnhancedPageNodeList = ApiController.Session.Config.TalentSkillLastEnhancedPageNodeList
                .Where(info => info.EnhanceLevel != 0)
                .Select(info => ((
                    MasterDataContext.Instance.talentSkillNodes.SingleOrDefault(x => x.NodeId == info.NodeId)
                    ?? throw new NullReferenceException()),
                        info.EnhanceLevel))
                .Where(tuple => tuple.Item1 != null)
                .ToList();

            var availableTalentSkillLastEnhancedPageNodeDictionary = new Dictionary<long, int>();

            // With no non-zero entries the dictionary stays empty, and an empty list is handed to
            // the game.
            if (currentTalentSkillLastEnhancedPageNodeList.Count != 0)
            {
                // Only entries on the highest PageNum seed the result. Given entries on pages 1, 2
                // and 2, only the two page-2 nodes are seeded, and page-1 nodes appear only if
                // they are prerequisites.
                foreach (var (talentSkillNode, enhanceLevel) in currentTalentSkillLastEnhancedPageNodeList
                    .GroupBy(node => node.Item1.PageNum)
                    .OrderByDescending(group => group.Key)
                    .FirstOrDefault() ?? throw new NullReferenceException())
                {
                    // Configured nodes are added before their prerequisites are walked, so their
                    // chosen levels win over computed ones.
                    availableTalentSkillLastEnhancedPageNodeDictionary.TryAdd(
                        talentSkillNode.NodeId, enhanceLevel);

                    AddPreNodes(talentSkillNode, availableTalentSkillLastEnhancedPageNodeDictionary);
                }
            }

            var il2cppList = new Il2CppSystem.Collections.Generic.List<Elements.TalentSkillNodeInfo>();

            if (availableTalentSkillLastEnhancedPageNodeDictionary.Any())
            {
                foreach (var kvp in availableTalentSkillLastEnhancedPageNodeDictionary)
                {
                    il2cppList.Add(new Elements.TalentSkillNodeInfo
                    {
                        node_id = Convert.ToInt32(kvp.Key),
                        enhance_level = kvp.Value
                    });
                }
            }

            // Replaces the game's list with the rebuilt one.
            Singleton<UserData>.Instance.PrincessKnightInfo.SetTalentSkillLastEnhancedPageNodeList(il2cppList);
        }

        /// <summary>
        /// Pushes the configured team node to the game only if its id exists in teamSkillNodes.
        /// enhance_level is sent as 1 regardless of the configured level.
        /// </summary>
        private static void SetTeamSkillLatestNode()
        {
            if (ApiController.Session.Config == null) throw new NullReferenceException();

            var ses = ApiController.Session;

            // With an unknown id nothing is pushed, but the config still holds the value saved
            // earlier.
            if (MasterDataContext.Instance.teamSkillNodes.Any(x => x.NodeId == ses.Config.TeamSkillLatestNode.NodeId))
            {
                Singleton<UserData>.Instance.PrincessKnightInfo.
                    SetTeamSkillLatestNode(new Elements.TeamSkillNodeInfo
                    {
                        node_id = Convert.ToInt32(ses.Config.TeamSkillLatestNode.NodeId),
                        enhance_level = 1
                    });
            }
        }
    }
}
