/*
 * Drives the overlay as a user would: each test scripts mouse moves, clicks, keys, typed text,
 * dialog answers and frames through the shared host, then checks window state, shared
 * configuration and what the host's server received. Most tests open with the same click, which
 * the first test shows docks the panels into the default layout, so later coordinates land on
 * known controls. Windows and menu bars are reached through PsImGuiOverlay's static tables. Many
 * tests put back the filters, configuration or message boxes they changed, in finally blocks or at
 * their end, because every test sees the same host.
 */
using System.Reflection;
using System.Text;
using Elements;
using Elements.Battle;
using DearImGuiInjection.Backends;
using ImGuiNET;
using PrincessStudio.Overlay;
using PrincessStudioDefinition;
using PrincessStudioDefinition.Config;
using PrincessStudioDefinition.Controllers;
using PrincessStudioDefinition.Models.Battle;
using PrincessStudioDefinition.Models.Battle.UnitCtrl;
using PrincessStudioDefinition.Models.Overlay.Enum;
using PrincessStudioDefinition.Utility;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace PrincessStudio.Tests;

/// <summary>The jobs as a user runs them: clicks at the places the default layout puts things (1600x900).</summary>
[Collection("host")]
public class OverlayTests(HostFixture fixture)
{
    /// <summary>
    /// m_windows stores windows under one common type; the cast through object lets any window
    /// class be requested.
    /// </summary>
    private static T Window<T>(PsImGuiWindows window) => (T)(object)PsImGuiOverlay.m_windows[window];
    /// <summary>
    /// A main-menu-bar button is keyed by its kind and its id, and state tells whether it is
    /// pressed.
    /// </summary>
    private static bool MainButton(BuffParamKind kind, string key) => PsImGuiOverlay.m_menuBar.buttons[(kind, key)].state;

    [Fact]
    public void ResetLayoutDocksThePanelsAndClearsItsPress()
    {
        // After the layout reset, three frames let docking settle before any dock id is read.
        fixture.Run("click 49 9", "frames 3");

        // Reads the dock id from inside the named window during the next frame; 0 would mean the
        // window is not docked.
        uint Dock(string window) => fixture.InWindow(window, ImGui.GetWindowDockID);
        Assert.NotEqual(0u, Dock("Output"));
        // Output, the party buff panel and AutoUBCLI share one dock node, and the visualizer and
        // AutoUBGUI each sit in another.
        Assert.Equal(Dock("Output"), Dock("PartyBuffStatusPanel"));
        Assert.Equal(Dock("Output"), Dock("AutoUBCLI"));
        Assert.NotEqual(Dock("Output"), Dock("BattleVisualizer"));
        Assert.NotEqual(Dock("BattleVisualizer"), Dock("AutoUBGUI"));
        Assert.NotEqual(0u, Dock("Unit_1###Unit_1PartyBuffStatusPanel"));
        // After the button has acted, its press is cleared so that it does not fire again on the
        // next frame.
        Assert.False(MainButton(BuffParamKind.Label, "ResetLayout"));
    }

    [Fact]
    public void TheVisualizerOpensDetailsZoomsPansMeasuresAndFolds()
    {
        var visualizer = Window<BattleVisualizer>(PsImGuiWindows.BattleVisualizer);
        BattleDataProcessor.Instance = fixture.SampleBattle;
        fixture.Run("click 49 9", "frames 3");
        // At scale 1 with no offset, a bar's screen x equals its logical start frame, which the
        // coordinates below rely on.
        visualizer.TimelineScale = 1;
        visualizer.TimelineOffset = default;
        // Details windows are counted before the click because earlier tests may have left some
        // open.
        int details = PsImGuiOverlay.m_stateDetails.Count;

        // Hiyori's first attack bar: hovering shows its tooltip, a click opens its details.
        fixture.Run("mouse 40 87");
        // IsHoveredDict maps each drawn state to whether the mouse is over it; x 40 falls inside
        // the attack spanning frames 20 to 60.
        Assert.Contains(visualizer.IsHoveredDict, h => h.Value && h.Key is UnitStateInputData { UnitId: 100101, StartLogicalFrameCount: 20 });
        fixture.Run("click 40 87");
        Assert.Equal(details + 1, PsImGuiOverlay.m_stateDetails.Count);
        // Yui's first UB, a bar of one pixel under its label: hovering the bar shows its tooltip too.
        var ub = fixture.SampleBattle.AllUnitStateInputDic[100201].First(s => BattleData.StateLabels[s.Type] == "UB");
        // x is the UB's start frame itself, following the scale set above, and y 147 is its
        // one-pixel bar under the label.
        fixture.Run($"mouse {ub.StartLogicalFrameCount} 147");
        Assert.True(visualizer.IsHoveredDict[ub]);

        // Clicking the unit's header opens its fold, which IsOpenDict records under "name [id]".
        fixture.Run("click 5 65");
        Assert.True(visualizer.IsOpenDict["Hiyori [100101]"]);

        // One ctrl-wheel notch multiplies the scale by e^0.2, taking it from 1 to about 1.221.
        fixture.Run("click 700 450", "wheel 1 ctrl");
        Assert.Equal(MathF.Exp(0.2f), visualizer.TimelineScale, 3);
        // A right-button drag to the left pans the timeline and makes the offset negative.
        fixture.Run("drag 700 450 600 450 right");
        Assert.True(visualizer.TimelineOffset.X < 0);
        // A left drag selects a range starting at its starting x; once the button is released, the
        // selection is no longer in progress.
        fixture.Run("drag 650 450 800 450");
        Assert.Equal(650, visualizer.RangeSelectionStart);
        Assert.False(visualizer.IsSelectingRange);

        // Once every details window is marked closed, the overlay drops them all within two
        // frames.
        foreach (var window in PsImGuiOverlay.m_stateDetails.Keys.ToList()) window.m_isOpened = false;
        fixture.Run("frames 2");
        Assert.Empty(PsImGuiOverlay.m_stateDetails);
    }

    [Fact]
    public void TheStatusPanelsShowEachUnitAndFilterByKind()
    {
        BattleDataProcessor.Instance = fixture.SampleBattle;
        // The second click brings the party buff panel into view, and its rows are read
        // afterwards.
        fixture.Run("click 49 9", "frames 3", "click 187 601", "frames 2");
        var party = BattleData.BuffBattleStatusX.Instance.UnitCtrls;
        // Rows follow the sample's party, with HP shown as current/max and TP as a single number.
        Assert.Equal(new[] { "Hiyori", "Yui", "Rei", "Misogi", "Matsuri" }, party.Values.Select(u => u.Name.Text));
        Assert.Equal("HP 89130/100000", party[100101].Hp.Text);
        Assert.Equal("TP 1000", party[100101].Tp.Text);

        // The first kind button in Hiyori's row adds ATK to its Filter, and a second click removes
        // it, leaving the filter empty.
        fixture.Run("click 19 621", "frames 1");
        Assert.Equal(new[] { BuffParamKind.ATK }, party[100101].Filter);
        fixture.Run("click 19 621", "frames 1");
        Assert.Empty(party[100101].Filter);
    }

    [Fact]
    public void OutputFiltersByUnit()
    {
        // Opens Output and its unit list, then picks the entry below "All Units": unit 100101 at
        // index 1.
        fixture.Run("click 49 9", "frames 3", "click 1221 601", "frames 2", "click 99 621", "frames 2", "click 60 661", "frames 2");
        var menu = (OutputMenubar)Window<Output>(PsImGuiWindows.Output).menuBar;
        Assert.Equal((1, "100101"), (menu.filter_unit_index, menu.filter_unit_id));
        // Picking the top entry resets the filter to "All Units".
        fixture.Run("click 99 621", "frames 2", "click 60 644", "frames 2");
        Assert.Equal("All Units", menu.filter_unit_id);
    }

    [Fact]
    public void OutputKeepsItsFilterThroughABattleWhoseLogLacksIt()
    {
        BattleDataProcessor.Instance = fixture.SampleBattle;
        var menu = (OutputMenubar)Window<Output>(PsImGuiWindows.Output).menuBar;
        // Matsuri, the fifth unit to log in the sample battle.
        fixture.Run("click 49 9", "frames 3", "click 1221 601", "frames 2", "click 99 621", "frames 2", "click 60 729", "frames 2");
        // Index 5 is Matsuri's place in the sample's list, counting "All Units" as 0.
        Assert.Equal((5, "100501"), (menu.filter_unit_index, menu.filter_unit_id));
        // In the running battle the list is rebuilt: the chosen unit keeps its id and moves to
        // index 3, after All Units, Hiyori and the boss. The finally resets the filter to All
        // Units for later tests.
        try
        {
            // Its log names Hiyori and the boss only: Matsuri is listed after them, still chosen.
            fixture.InRunningBattle("running-battle.txt", () => Assert.Equal((3, "100501"), (menu.filter_unit_index, menu.filter_unit_id)));
        }
        finally
        {
            (menu.filter_unit_index, menu.filter_unit_id) = (0, "All Units");
        }
    }

    [Fact]
    public void AutoUBGuiAddsTimelinesAndTimesAndStartsAndRuns()
    {
        fixture.Run("click 49 9", "frames 3");
        var menu = (AutoUB_GUIMenubar)Window<AutoUB_GUI>(PsImGuiWindows.AutoUBGUI).menuBar;
        // With the first of two timelines or more selected, New adds one and selects it.
        fixture.Run("click 1381 47", "frames 2");
        int count = BattleConfigurations.TimeLineDataValues.Get().Count;
        // With index 0 selected, New puts the new timeline last, at index count, and selects it.
        BattleConfigurations.AutoUB_GUISelectedIndexValue.Set(0);

        fixture.Run("click 1381 47", "frames 2");
        Assert.Equal(count + 1, BattleConfigurations.TimeLineDataValues.Get().Count);
        Assert.Equal(count, BattleConfigurations.AutoUB_GUISelectedIndexValue.Get());

        // Opens the first UB column's input, types 120 and confirms it, which adds one time to
        // column 0 of the new timeline.
        fixture.Run("click 1521 91", "frames 3", "text 120", "key Enter", "frames 2");
        Assert.Equal(new List<float> { 120 }, BattleConfigurations.TimeLineDataValues.Get()[count].PlayerGroupData.UBExecTimeData[0]);

        // Start toggles the shared UseAutoUB setting on, and the second click turns it off.
        fixture.Run("click 1279 47");
        Assert.True(BattleConfigurations.UseAutoUBValue.Get());
        Assert.Equal("Start", menu.buttons[(BuffParamKind.Gauge, "Start")].text);
        fixture.Run("click 1279 47");
        Assert.False(BattleConfigurations.UseAutoUBValue.Get());
        // The UBType button changes its text to Render, and the second click changes it back.
        fixture.Run("click 1229 47");
        Assert.Equal("Render", menu.buttons[(BuffParamKind.Gauge, "UBType")].text);
        fixture.Run("click 1229 47");

        // A cancelled import leaves the blank timeline it added, and no message.
        fixture.Run("dialog cancel", "click 1429 47", "frames 2");
        Assert.Equal(count + 2, BattleConfigurations.TimeLineDataValues.Get().Count);
        Assert.Null(menu.messages);
        fixture.Run("click 1334 47", "frames 1", "click 1334 47", "frames 1", "click 1334 47", "frames 1");
        // The dialog was answered with Cancel before it opened. Three Delete clicks then take
        // count + 2 down to count − 1: both timelines this test added and one more are removed.
        Assert.Equal(count - 1, BattleConfigurations.TimeLineDataValues.Get().Count);

        // From the clan battle top, Run goes back to the battle map and starts two frames later.
        int starts = ClanBattleUtil.BattleStartRequests;
        // The view is set to the clan battle top with the battle map as its target; Run asks for
        // one battle start, which shows in the counter and in the host output.
        fixture.Run("view CLAN_BATTLE_TOP CLAN_BATTLE_BATTLE_MAP", "click 1477 47", "frames 3");
        Assert.Equal(starts + 1, ClanBattleUtil.BattleStartRequests);
        Assert.Equal("game: clan battle start", fixture.Host.Output[^1]);
        Assert.Equal(eViewId.CLAN_BATTLE_BATTLE_MAP, ManagerSingleton<ViewManager>.Instance.CurrentViewId);
        Assert.Equal(1, ManagerSingleton<SaveDataManager>.Instance.MultiTargetConfirm);
        // Returning to MYPAGE means later tests do not start in a clan battle view.
        fixture.Run("view MYPAGE");

        var battle = BattleResourceManager.Instance.BattleManager;
        // Retire is pressed with the battle's state set to a wave in progress, and it marks the
        // battle Retired.
        battle.GameState = eBattleGameState.WAVE_IN_PROGRESS;
        fixture.Run("click 1524 47", "frames 2");
        Assert.True(battle.Retired);
    }

    [Fact]
    public void AutoUBGuiImportsATimelineFromExcel()
    {
        fixture.Run("click 49 9", "frames 3");
        var menu = (AutoUB_GUIMenubar)Window<AutoUB_GUI>(PsImGuiWindows.AutoUBGUI).menuBar;
        var path = Path.Combine(fixture.Host.WorkDir, "import.xlsx");
        // Column 0 holds 80.5 and column 1 holds 1500, under unit ids 100101 and 100201.
        DataTests.WriteWorkbook(path, EXCELHelper.TimelineSheet, new object[,]
            { { "Name", "imported", "FrameType", 0 }, { "Unit_1", "Unit_2", "", "" }, { 100101, 100201, "", "" }, { 80.5, 1500, "", "" } });

        fixture.Run($"dialog {path}", "click 1429 47");
        // Parsed on a pool thread, the timeline and its message wait for a frame of Unity's main thread.
        Thread.Sleep(500);
        // After the wait the parse has had time to finish, yet no message shows, because the
        // result is held until the main thread runs a frame.
        Assert.Null(menu.messages);
        // Frames are run, up to 200 of them, until the message appears.
        for (int i = 0; i < 200 && menu.messages == null; i++) fixture.Run("frames 1");
        Assert.Equal("Success!", menu.messages);
        // 80.5 seconds left becomes (90 − 80.5) × 60 = 570 logical frames, while 1500, which is
        // not under 90, stays as it is.
        var imported = BattleConfigurations.TimeLineDataValues.Get()[BattleConfigurations.AutoUB_GUISelectedIndexValue.Get()];
        // Times under 90 are seconds left and become logical frames.
        Assert.Equal(("imported", 570f, 1500f, 6), (imported.TimeLineName, imported.PlayerGroupData.UBExecTimeData[0][0], imported.PlayerGroupData.UBExecTimeData[1][0], imported.PlayerGroupData.UBExecTimeData.Count));
        // Closing the box, clearing the message and deleting the imported timeline leave the
        // shared state as the test found it.
        menu.m_open = false;
        menu.messages = null;
        fixture.Run("click 1334 47", "frames 2");
    }

    [Fact]
    public void AutoUBCliSavesTheEncodedAssemblyFile()
    {
        // Opens AutoUBCLI, clicks into its editor, selects all the text and types the script over
        // it.
        fixture.Run("click 49 9", "frames 3", "click 57 601", "frames 2", "click 300 750", "key A ctrl", "text ub(1, 300)", "frames 1");
        Assert.Equal("ub(1, 300)", AutoUB_CLI.Editor.AllText);
        // The cursor is shown as line:column, zero-based, at the end of the script's 10
        // characters.
        Assert.Equal("0:10", AutoUB_CLI.Editor.CursorPosition.ToString());

        var path = Path.Combine(fixture.Host.WorkDir, "cli.asm");
        File.WriteAllText(path, "chosen");
        fixture.Run($"dialog {path}", "click 25 621", "frames 1");
        // Save writes to the chosen path plus "_autoubs.asm", with bytes equal to the UTF-8 script
        // passed through EXCELHelper.Encrypt with the key shown; afterwards the chosen file itself
        // no longer exists.
        Assert.Equal(EXCELHelper.Encrypt(Encoding.UTF8.GetBytes("ub(1, 300)"), "PrincessStudio"), File.ReadAllBytes(path + "_autoubs.asm"));
        Assert.False(File.Exists(path));
        var menu = (AutoUB_GUIMenubar)Window<AutoUB_GUI>(PsImGuiWindows.AutoUBGUI).menuBar;
        // The save's message goes to AutoUB_GUI's menu bar, which shows it in its message box.
        Assert.Equal($"Asm Save Path Is：{path}_autoubs.asm\nPlease check it out!", menu.messages);
        // Closed with its button, at the right of the centred box as wide as its text once it has
        // settled, the box shows again at the next Save.
        float width = fixture.InWindow("DebugPanel", () => ImGui.CalcTextSize(menu.messages).X);
        // Ten frames let the box settle. Its close button sits 12 pixels inside the right edge of
        // a box centred at x 800 and extending half the text width to each side.
        fixture.Run("frames 10", $"click {800 + (int)width / 2 - 12} 409", "frames 1");
        Assert.False(menu.m_open);
        fixture.Run($"dialog {path}", "click 25 621", "frames 1");
        Assert.True(menu.m_open);
        // The box is closed and the message cleared for later tests.
        menu.m_open = false;
        menu.messages = null;
    }

    [Fact]
    public void BattleResultSavesViewsEditsAndExportsABattle()
    {
        // Moving the sample to the end of Instances puts it where the BattleResult clicks below
        // find it.
        BattleDataProcessor.Instances.Remove(fixture.SampleBattle);
        BattleDataProcessor.Instances.Add(fixture.SampleBattle);
        fixture.Run("click 49 9", "frames 3", "click 553 9", "frames 2");
        try
        {
            int count = BattleConfigurations.TimeLineDataValues.Get().Count;
            // Right-clicks the battle row, chooses Save, and accepts the default name with Enter.
            fixture.Run("click 40 52 right", "frames 2", "click 60 58", "frames 3", "key Enter", "frames 2");
            var saved = BattleConfigurations.TimeLineDataValues.Get()[count];
            Assert.Equal((0, "Unamed Solution"), (saved.FrameType, saved.TimeLineName));
            // Hiyori's and Rei's UBs at logical frame 1320 are ranked by their render frames.
            Assert.Equal(new List<float> { 300, 1320 }, saved.PlayerGroupData.UBExecTimeData[0]);
            // Equal logical times get +0.01 for the later render frame, so Rei's 1320 sorts after
            // Hiyori's.
            Assert.Equal(new List<float> { 420, 1320.01f }, saved.PlayerGroupData.UBExecTimeData[2]);

            // Saved in real frames, then a UB removed from it in AutoUB_GUI: the battle keeps its own.
            fixture.Run("click 40 52 right", "frames 2", "click 60 58", "frames 3", "click 655 449", "frames 1", "key Enter", "frames 2", "click 1495 114 right", "frames 2");
            // Saved again with the real-frames option checked at 655 449, after which a
            // right-click in AutoUB_GUI removes column 0's first UB: only 1770 is left of 300 and
            // 1770.
            Assert.Equal(new List<float> { 1770 }, BattleConfigurations.TimeLineDataValues.Get()[count + 1].PlayerGroupData.UBExecTimeData[0]);

            int visualizers = PsImGuiOverlay.m_battleVisualizers.Count;
            fixture.Run("click 40 52 right", "frames 2", "click 60 75", "frames 2");
            Assert.Equal(visualizers + 1, PsImGuiOverlay.m_battleVisualizers.Count);
            // The visualize entry opens a visualizer on the same processor object, not a copy.
            Assert.Same(fixture.SampleBattle, PsImGuiOverlay.m_battleVisualizers.Keys.Last().instance);
            // Marked closed so that the check at the end sees it dropped.
            PsImGuiOverlay.m_battleVisualizers.Keys.Last().m_isOpened = false;

            fixture.Run("click 40 52 right", "frames 2", "click 60 110", "frames 2");
            // The CLI export starts with the boss and the seed, then gives one ub() line per UB
            // with the unit's name and render frame, and carries a JSON unit map after "//".
            Assert.StartsWith("-- Wyvern seed 20261213\nub(1, 300) -- Hiyori, render frame 300\n", AutoUB_CLI.Editor.AllText);
            Assert.Contains("//[{\"column\":1,\"unit_id\":100101,\"name\":\"Hiyori\"}", AutoUB_CLI.Editor.AllText);

            fixture.Run("click 40 52 right", "frames 2", "click 60 126", "frames 2");
            // The xlsx is named from the boss, the five unit names, 607 and the critical total
            // divided by 10000, followed by "w".
            Assert.True(File.Exists(Path.Combine(fixture.Host.WorkDir, "Wyvern-HiyoriYuiReiMisogiMatsuri-607(" + fixture.SampleBattle.TotalCriticalDamage / 10000 + ")w.xlsx")));
            // m_open is private, so BattleResult is closed through reflection.
            typeof(BattleResult).GetField("m_open", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Window<BattleResult>(PsImGuiWindows.BattleResult), false);
            fixture.Run("frames 2");
            // Once BattleResult is closed, no visualizer entry with a false value remains.
            Assert.DoesNotContain(PsImGuiOverlay.m_battleVisualizers, v => !v.Value);
        }
        finally
        {
            // The same click toggles BattleResult, so it closes the window whatever happened
            // above.
            fixture.Run("click 553 9", "frames 2");
        }
    }

    [Fact]
    public void ServerSettingsSaveToTheServerCheckMinionsAndPushTalents()
    {
        // Opens the server settings window; the finally closes it with the same click.
        fixture.Run("click 49 9", "frames 3", "click 678 9", "frames 2");
        try
        {
            // Minions start cleared so that the checks below read slot 0 alone.
            BattleConfigurations.MinionValues.Set(new int[5]);
            int lap = ApiController.Session.Config.Lap;
            fixture.Run("click 1544 94", "frames 1");
            // The click sends the session's Config with Lap raised by one to the server, which the
            // test reads back as JSON.
            Assert.Equal(lap + 1, (int)fixture.Host.Server.Config["Lap"]);

            // A minion id out of range is dropped; one in range is kept.
            fixture.Run("click 1450 304", "key A ctrl", "text 123", "key Enter", "frames 1");
            // 123 is out of range and leaves slot 0 at 0, while 400500 is accepted.
            Assert.Equal(0, BattleConfigurations.MinionValues.Get()[0]);
            fixture.Run("click 1450 304", "key A ctrl", "text 400500", "key Enter", "frames 1");
            Assert.Equal(400500, BattleConfigurations.MinionValues.Get()[0]);

            // Two clicks raise the first talent to level 3 and push it, which shows as 250 total
            // points in the game's user data.
            fixture.Run("click 1473 431", "frames 2", "click 1473 472", "frames 2");
            Assert.Equal(3, ApiController.Session.Config.TalentLevels[0]);
            Assert.Equal(250, Singleton<UserData>.Instance.PrincessKnightInfo.TalentLevelInfoList[0].total_point);
        }
        finally
        {
            BattleConfigurations.MinionValues.Set(new int[5]);
            fixture.Run("click 678 9", "frames 2");
        }
    }

    [Fact]
    public void CharaEditorBatchEditsSelfOrOpponentAndImportsExcel()
    {
        var menu = Window<CharaEditor>(PsImGuiWindows.EditCharacter).menuBar;
        // Opens the character editor, which starts in batch edit mode.
        fixture.Run("click 49 9", "frames 3", "click 400 200", "frames 2");
        Assert.True(menu.buttons[(BuffParamKind.Label, "BatchEdit")].state);

        // Batch Max applies to Self: every unit except 170101 gets level 249, and 170101 gets 200.
        fixture.Run("click 86 88", "frames 1");
        var self = fixture.Host.Server.Config["Characters"].AsArray();
        Assert.All(self.Where(c => (int)c["unit_id"] != 170101), c => Assert.Equal(249, (long)c["level"]));
        Assert.Equal(200, (long)self.Single(c => (int)c["unit_id"] == 170101)["level"]);
        Assert.Equal(new long[] { 6, 6, 5, 5, 5 }, self.Take(5).Select(c => (long)c["rarity"]));

        try
        {
            // Min for the opponent alone.
            fixture.Run("click 204 88", "click 397 88", "click 338 88", "click 86 88", "frames 1");
            // Switched to Opponent alone and to Min, then applied.
            Assert.Equal("Min", menu.buttons[(BuffParamKind.Label, "BatchEditorParameterType")].text);
            // Every opponent unit except 170101 drops to level 1 on the server.
            Assert.All(fixture.Host.Server.OpponentConfig["Characters"].AsArray().Where(c => (int)c["unit_id"] != 170101), c => Assert.Equal(1, (long)c["level"]));

            var path = Path.Combine(fixture.Host.WorkDir, "characters.xlsx");
            var cells = new object[3, 19];
            // Zero-based row 2 fills its 19 columns with 1–19, then puts unit id 100101 in the
            // first column and a love map for 100201 in column 17.
            for (int c = 0; c < 19; c++) cells[2, c] = c + 1;
            cells[2, 0] = 100101;
            cells[2, 17] = "{\"100201\": 7}";
            DataTests.WriteWorkbook(path, "基础数据", cells);
            // The import edits OpponentConfig and uploads it: level 3 and equip "789111" come from
            // the row, and love 7 for 100201 comes from the JSON column.
            fixture.Run($"dialog {path}", "click 270 88", "frames 1");
            var hiyori = ApiController.Session.OpponentConfig.Characters.Single(c => c.unit_id == 100101);
            Assert.Equal((3L, "789111"), (hiyori.level, hiyori.equip));
            Assert.Equal(7, ApiController.Session.OpponentConfig.Characters.Single(c => c.unit_id == 100201).love);
            Assert.Equal(3, (long)fixture.Host.Server.OpponentConfig["Characters"][0]["level"]);
        }
        finally
        {
            // Reverses the three toggles so that Self is on and Opponent off again, as the line
            // after checks.
            fixture.Run("click 204 88", "click 338 88", "click 397 88", "frames 1");
        }
        Assert.Equal((true, false), (menu.buttons[(BuffParamKind.Character, "Self")].state, menu.buttons[(BuffParamKind.Character, "Opponent")].state));
    }

    [Fact]
    public void CharaEditorEditsTheClickedUnitAndSavesIt()
    {
        var menu = Window<CharaEditor>(PsImGuiWindows.EditCharacter).menuBar;
        fixture.Run("click 49 9", "frames 3", "click 400 200", "frames 2");
        try
        {
            // The second icon is Yui's: its rows replace the batch parameters.
            fixture.Run("click 115 114", "frames 1");
            // Clicking the second icon leaves batch mode and shows that unit's rows.
            Assert.False(menu.buttons[(BuffParamKind.Label, "BatchEdit")].state);
            // The level field gets 123 and Apply sends it; exactly one character on the server
            // then has level 123, and it is 100201.
            fixture.Run("click 200 143", "key A ctrl", "text 123", "key Enter", "click 86 88", "frames 1");
            var level = Assert.Single(fixture.Host.Server.Config["Characters"].AsArray(), c => (long)c["level"] == 123);
            Assert.Equal(100201, (int)level["unit_id"]);
        }
        finally
        {
            // Returns to batch mode if the editor is not already in it.
            if (!menu.buttons[(BuffParamKind.Label, "BatchEdit")].state) fixture.Run("click 146 88", "frames 1");
        }
    }

    [Fact]
    public void TheDebugPanelAndTheBackgroundImageDraw()
    {
        // The debug panel's cursor has moved past three text lines, so the panel has drawn
        // content.
        float y = fixture.InWindow("DebugPanel", ImGui.GetCursorPosY);
        Assert.True(y > 3 * ImGui.GetTextLineHeight());

        var errors = new List<object>();
        BepInEx.Logging.ManualLogSource log = fixture.Host.LogSource;
        // Only error-level log events are collected while two frames are drawn.
        void OnLog(BepInEx.Logging.LogLevel level, object data) { if (level == BepInEx.Logging.LogLevel.Error) errors.Add(data); }
        log.LogEvent += OnLog;
        try { fixture.Run("frames 2"); }
        finally { log.LogEvent -= OnLog; }
        Assert.Empty(errors);

        // The shipped placeholder is 160x90: as high as the work area, as wide as its ratio keeps it.
        var image = PrincessStudio.Utility.BackgroundLoader.bgImageView.NativePointer;
        // The background image is found in the draw data by its texture id.
        var drawData = ImGui.GetDrawData();
        var corners = new List<System.Numerics.Vector2>();
        for (int n = 0; n < drawData.CmdListsCount; n++)
        {
            // Each index of a draw command that uses the image points, through the command's
            // offsets, to a vertex whose position is kept.
            var list = drawData.CmdListsRange[n];
            for (int c = 0; c < list.CmdBuffer.Size; c++)
                if (list.CmdBuffer[c].TextureId == image)
                    for (uint i = 0; i < list.CmdBuffer[c].ElemCount; i++)
                        corners.Add(list.VtxBuffer[(int)(list.CmdBuffer[c].VtxOffset + list.IdxBuffer[(int)(list.CmdBuffer[c].IdxOffset + i)])].pos);
        }
        Assert.NotEmpty(corners);
        var work = ImGui.GetMainViewport().WorkSize;
        // Height fills the work area, and width is height × 160 / 90.
        Assert.Equal(work.Y, corners.Max(p => p.Y) - corners.Min(p => p.Y), 2);
        Assert.Equal(work.Y * 160 / 90, corners.Max(p => p.X) - corners.Min(p => p.X), 2);

        // Art of 1920x1080, more than one ImageSharp buffer holds by default, reaches the texture
        // whole: its bottom row differs from the rest.
        using (var art = new Image<Rgba32>(1920, 1080, new Rgba32(200, 0, 0)))
        {
            for (int x = 0; x < 1920; x++) art[x, 1079] = new Rgba32(0, 0, 200);
            art.SaveAsPng(Path.Combine(DearImGuiInjection.DearImGuiInjection.AssetsFolderPath, "PrincessStudio.png"));
        }
        // The PNG has replaced the background file in the assets folder, and clearing isBgLoaded
        // makes the loader read it again.
        PrincessStudio.Utility.BackgroundLoader.isBgLoaded = false;
        fixture.Run("frames 2");
        Assert.True(Direct3D11Device.TryGetPixels(PrincessStudio.Utility.BackgroundLoader.bgImageView.NativePointer, out int width, out int height, out byte[] pixels));
        Assert.Equal((1920, 1080), (width, height));
        // Pixels are RGBA bytes in rows, and the last two pixels come from the blue bottom row.
        Assert.Equal(new byte[] { 0, 0, 200, 255, 0, 0, 200, 255 }, pixels[^8..]);
        // The four bytes just before the bottom row, the last pixel of row 1078, are red.
        Assert.Equal(new byte[] { 200, 0, 0, 255 }, pixels[^(1920 * 4 + 4)..^(1920 * 4)]);
    }
}
