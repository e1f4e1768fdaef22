/*
 * Checks the data layer the overlay reads: master tables from the sample database, fallbacks for
 * names and localized texts, the Excel export and import of timelines, and the reading of cell
 * ranges. WriteWorkbook builds the xlsx inputs with EPPlus, and ExcelDataReader reads them back as
 * the plug-in does. OverlayTests uses WriteWorkbook as well.
 */
using System.Drawing;
using System.Text;
using ExcelDataReader;
using OfficeOpenXml;
using PrincessStudio.Overlay;
using PrincessStudio.Utility;
using PrincessStudioDefinition.Models.Battle;
using PrincessStudioDefinition.Models.Db;
using PrincessStudioDefinition.Utility;
using Xunit;

namespace PrincessStudio.Tests;

[Collection("host")]
public class DataTests(HostFixture fixture)
{
    [Fact]
    public void MasterDataAnswersFromTheSampleDatabase()
    {
        var db = MasterDataContext.Instance;
        // The sample database holds six units, and the counts and limits below come from it.
        Assert.Equal(6, db.UnitData.Count);
        Assert.Equal("Wyvern", db.EnemyParameters.Single(e => e.EnemyId == 401010401).Name);
        Assert.Equal("Tail Swing", db.SkillData.Single(s => s.SkillId == 4010102).Name);
        // A talent node's prerequisites sit in three columns; for node 2001 they are 1002, 1003
        // and 0.
        Assert.Equal(new long[] { 1002, 1003, 0 }, new[] { db.talentSkillNodes.Single(n => n.NodeId == 2001) }.SelectMany(n => new[] { n.PreNode1, n.PreNode2, n.PreNode3 }));
        Assert.Equal(45, db.talentSkillNodes.Single(n => n.NodeId == 2001).EnhanceLevelId5);
        Assert.All(new object[] { db.experienceTeams, db.UnitPromotions, db.UniqueEquipmentEnhanceData, db.UniqueEquipmentRankups, db.UnitRarities,
            db.UnitUniqueEquipment, db.experienceTalentLevels, db.teamSkillNodes }, table => Assert.NotEmpty((System.Collections.IEnumerable)table));

        // CharaEditor's batch limits come from these tables.
        Assert.Equal(new[] { "249", "6", "12", "25", "555555", "249", "249", "249", "249", "300", "5" }, CharaEditor.BatchEditorMaxParameter());
        // One column has no minimum and shows dashes instead of a number.
        Assert.Equal(new[] { "1", "1", "1", "1", "------", "1", "1", "1", "1", "0", "0" }, CharaEditor.BatchEditorMinParameter());
    }

    [Fact]
    public void NamesAndLocalizedTextsFallBack()
    {
        Assert.Equal("Hiyori", Utils.CacheSearchName(100101));
        Assert.Equal("Wyvern", Utils.CacheSearchName(401010401));
        // An id found among neither the units nor the enemies gives "???".
        Assert.Equal("???", Utils.CacheSearchName(123));

        Assert.Equal("总伤害", "dealt_damage".GetLocalizedValue());
        // A key with no translation comes back unchanged.
        Assert.Equal("no_such_key", "no_such_key".GetLocalizedValue());

        Assert.Equal((true, "物攻"), Plugin.LocalizationManager.GetLocalizedString("ATK"));
        // GetLocalizedString reports whether a translation exists; when none does, it returns
        // false with the key itself as the text.
        Assert.Equal((false, "Label"), Plugin.LocalizationManager.GetLocalizedString("Label"));
        // The status panels get a filter button for each localized buff kind, and no others.
        var panel = new BattleStatusMenubar("probe");
        // Twelve buttons, one per localized buff kind. Their keys pair the kind with
        // "label##panel", the ImGui id suffix that keeps the same label distinct in each panel.
        Assert.Equal(12, panel.buttons.Count);
        Assert.Contains((PrincessStudioDefinition.Models.Battle.UnitCtrl.BuffParamKind.ATK, "物攻##probe"), panel.buttons.Keys);
    }

    [Fact]
    public void AnExportedTimelineImportsBackToTheSameUbTimes()
    {
        var sample = fixture.SampleBattle;
        // The timeline is built from the sample battle's UB times and its per-unit records, then
        // named for the export.
        var data = new GuildTimelineData(new(sample.UbTimes), sample.RandomSeed, sample.AllUnitStateChangeDic, sample.AllUnitAbnormalStateDic,
            sample.AllUnitHPDic, sample.AllUnitTPDic, sample.AllUnitSkillExecDic, sample.PlayerUnitDamageDic, sample.BossDefChangeDic,
            sample.BossMgcDefChangeDic, sample.ClanBattleDamageList, new()) { TimeLineName = "round trip" };
        // The export is written as "round trip.xlsx" in the work folder, where the reader below
        // opens it.
        var message = EXCELHelper.OutputGuildTimeLine(data, sample, "round trip");
        Assert.StartsWith("Excel Save Path Is：", message);

        using var reader = ExcelReaderFactory.CreateOpenXmlReader(File.OpenRead(Path.Combine(fixture.Host.WorkDir, "round trip.xlsx")));
        var errors = new List<string>();
        // ReadExcel adds any problems to errors and returns null when the sheet yields no
        // timeline.
        var back = EXCELHelper.ReadExcel(reader, "round trip", errors);
        Assert.Empty(errors);
        // The round trip keeps every column's times, the name and the random seed.
        Assert.Equal(sample.UbTimes, back.PlayerGroupData.UBExecTimeData);
        Assert.Equal(("round trip", sample.RandomSeed), (back.TimeLineName, back.RandomSeed));
    }

    [Fact]
    public void ASheetThatIsNoTimelineGivesErrorsAndNoTimeline()
    {
        var path = Path.Combine(fixture.Host.WorkDir, "not-a-timeline.xlsx");
        // A workbook without the timeline sheet gives exactly one error.
        WriteWorkbook(path, "Sheet1", new object[,] { { "hello" } });
        using (var reader = ExcelReaderFactory.CreateOpenXmlReader(File.OpenRead(path)))
        {
            var errors = new List<string>();
            Assert.Null(EXCELHelper.ReadExcel(reader, "not-a-timeline", errors));
            Assert.Single(errors);
        }

        // Timeline sheet layout: row 1 holds the name and FrameType, row 2 the unit labels, row 3
        // the unit ids, and the rows below the times. "soon" in a time row is rejected with one
        // error that names it.
        WriteWorkbook(path, EXCELHelper.TimelineSheet, new object[,] { { "Name", "bad", "FrameType", 0 }, { "Unit_1", "", "", "" }, { 100101, "", "", "" }, { "soon", "", "", "" } });
        using (var reader = ExcelReaderFactory.CreateOpenXmlReader(File.OpenRead(path)))
        {
            var errors = new List<string>();
            Assert.Null(EXCELHelper.ReadExcel(reader, "bad", errors));
            Assert.Contains("'soon' is no time", Assert.Single(errors));
        }
    }

    [Fact]
    public void ARangeOfANamedSheetComesBackAsRowsOfStrings()
    {
        var path = Path.Combine(fixture.Host.WorkDir, "range.xlsx");
        // Each cell holds row × 100 + column, so a value shows where it was read from.
        var cells = new object[7, 20];
        for (int r = 0; r < 7; r++)
            for (int c = 0; c < 20; c++)
                cells[r, c] = r * 100 + c;
        WriteWorkbook(path, "基础数据", cells);

        // Rectangle(x 0, y 2, width 19, height 5) selects rows 2–6 and columns 0–18, zero-based;
        // rows[0][0] is 200, rows[0][18] is 218 and rows[4][18] is 618, all as strings.
        var rows = EXCELHelper.ReadExcelRange(ExcelReaderFactory.CreateOpenXmlReader(File.OpenRead(path)), "基础数据", new Rectangle(0, 2, 19, 5));
        Assert.Equal(5, rows.Count);
        Assert.All(rows, row => Assert.Equal(19, row.Length));
        Assert.Equal(("200", "218", "618"), (rows[0][0], rows[0][18], rows[4][18]));
        // A sheet name that is not in the workbook gives null.
        Assert.Null(EXCELHelper.ReadExcelRange(ExcelReaderFactory.CreateOpenXmlReader(File.OpenRead(path)), "other", new Rectangle(0, 0, 1, 1)));
    }

    internal static void WriteWorkbook(string path, string sheet, object[,] cells)
    {
        // EPPlus would open an existing file, and adding a sheet it already holds would then
        // clash, so any old file is deleted first.
        if (File.Exists(path)) File.Delete(path);
        using var package = new ExcelPackage(new FileInfo(path));
        var worksheet = package.Workbook.Worksheets.Add(sheet);
        // EPPlus cells are 1-based and the array is 0-based, hence the + 1 on both indices.
        for (int r = 0; r < cells.GetLength(0); r++)
            for (int c = 0; c < cells.GetLength(1); c++)
                worksheet.Cells[r + 1, c + 1].Value = cells[r, c];
        package.Save();
    }
}
